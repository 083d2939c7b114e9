/*
 * Runs the built program under mono and checks its exit code and its run log. Each test gets its
 * own temp folder, and StartProgram redirects Mono's registry and the XDG data folder into it, so
 * registry values and the client log written there are where the program finds them. Tests that
 * need a running client first call StartStandIn, which writes the registry log path and starts an
 * Origin process. They then append rows to the client log, before or while the program runs, and
 * finally read the run log through Messages. The `program` and `standIn` fields carry the
 * processes from the start helpers to the assertion helpers and Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace OriginGracefulExit.Tests
{
    /// <summary>
    /// Runs the built program under mono as a separate process, each test in its own temp folder
    /// that holds the registry, the client's log and the run log. All tests are in one class, so
    /// they never run in parallel: the program kills every process named Origin.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// AppContext.BaseDirectory ends with a separator. Trimming it makes GetDirectoryName and
        /// GetFileName below work on the output folder itself.
        /// </summary>
        private static readonly string Output = AppContext.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// The name of the output folder's parent, for example "Debug" for
        /// bin/Debug/&lt;framework&gt;. It picks the same build configuration of the program and of
        /// the Origin build.
        /// </summary>
        private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Output));
        /// <summary>
        /// Four levels up from bin/&lt;configuration&gt;/&lt;framework&gt; in the tests folder is
        /// the folder that holds src and stubs.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", ".."));
        /// <summary>
        /// Client-log rows that AppendClientLog prefixes with a bracketed stamp. The program quotes
        /// that stamp in its sync messages.
        /// </summary>
        private const string SyncStarted = "Event Origin::Engine::CloudSaves::RemoteSync::start 4242 Cloud Save: Remote sync started";
        private const string SyncFinished = "Event Origin::Engine::CloudSaves::RemoteSyncManager::onRemoteSyncFinished 4242 Finished: ok";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("origin-exit-").FullName;
        private Process program;
        private Process standIn;

        private string LogDir => Path.Combine(dir, "logs");
        private string RunLog => Path.Combine(LogDir, "automated_exit.log");
        private string ClientLog => Path.Combine(dir, "data", "Origin", "Logs", "Client_Log.txt");

        public void Dispose()
        {
            // Processes still running are killed before the folder is deleted, so no Origin
            // process is left for the next test's program to find.
            foreach (var process in new[] { program, standIn })
            {
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
            }
            Directory.Delete(dir, true);
        }

        private void SetLogPath(string value)
        {
            // The key folder sits under the folder that StartProgram passes as MONO_REGISTRY_PATH,
            // and the value goes into that folder's values.xml.
            string key = Path.Combine(dir, "registry", "LocalMachine", "software", "nvidia corporation", "global", "nimbus");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"OnboardingLogPath\" type=\"string\">" + value + "</value></values>");
        }

        private void StartProgram(bool iomap = true)
        {
            var info = new ProcessStartInfo("mono", Path.Combine(Root, "src", "bin", Configuration, "net48", "OriginGracefulExit.exe"));
            info.WorkingDirectory = dir;
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            info.Environment["XDG_DATA_HOME"] = Path.Combine(dir, "data");
            // Any inherited MONO_IOMAP is removed first, so with iomap false the program really
            // runs without it.
            info.Environment.Remove("MONO_IOMAP");
            if (iomap)
            {
                // With "all", Mono matches paths case-insensitively and maps backslashes, so
                // Windows-style paths resolve inside the temp folder.
                info.Environment["MONO_IOMAP"] = "all";
            }
            program = Process.Start(info);
        }

        private void StartStandIn()
        {
            // The log path is written before the program starts, so the run log lands in LogDir.
            // The client log folder exists so that appends can create the file.
            SetLogPath(LogDir);
            Directory.CreateDirectory(Path.GetDirectoryName(ClientLog));
            standIn = Process.Start(Path.Combine(Root, "stubs", "Origin", "bin", Configuration, "net10.0", "Origin"));
        }

        private void AppendClientLog(string stamp, string row)
        {
            // AppendAllText creates the file on first use. Each row reads "[stamp] row" and ends
            // with "\n".
            File.AppendAllText(ClientLog, "[" + stamp + "] " + row + "\n");
        }

        private int ExitCode(int seconds)
        {
            // WaitForExit takes milliseconds. The assert fails the test on a timeout, before
            // ExitCode is read on a still-running process.
            bool exited = program.WaitForExit(seconds * 1000);
            Assert.True(exited, "the program still runs after " + seconds + " s");
            return program.ExitCode;
        }

        /// <summary>Polls the run log until it holds the message, for at most ten seconds.</summary>
        private bool Logged(string message)
        {
            // Rereads the whole file every 100 ms, because the program may still be writing. After
            // ten seconds it returns false, which the callers' Assert.True reports.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 10; Thread.Sleep(100))
            {
                if (File.Exists(RunLog) && File.ReadAllText(RunLog).Contains(message))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The messages of the run log, each line checked to be "date (time) - message".</summary>
        private static string[] Messages(string logFile)
        {
            string[] lines = File.ReadAllLines(logFile);
            // The date has no spaces and the time no ")", so the first ") - " always ends the
            // prefix.
            Assert.All(lines, line => Assert.Matches(@"^\S+ \([^)]+\) - ", line));
            // Skips the four characters of ") - ", so "d (t) - Complete!" gives "Complete!".
            return lines.Select(line => line.Substring(line.IndexOf(") - ") + 4)).ToArray();
        }

        private string[] AssertCompletedWithStandInGone(int seconds = 10)
        {
            Assert.Equal(0, ExitCode(seconds));
            // The program is expected to have killed the Origin process, so it must be gone within
            // five seconds.
            Assert.True(standIn.WaitForExit(5000), "the stand-in still runs");
            string[] messages = Messages(RunLog);
            Assert.Contains("Successfully terminated Origin process!", messages);
            Assert.Equal("Complete!", messages.Last());
            return messages;
        }

        [Fact]
        public void NoClientRunningAppendsToTheRegistryFolder()
        {
            // No Origin process is started. Two runs into the same file show that the run log is
            // appended to rather than overwritten: each message appears exactly twice.
            SetLogPath(LogDir);
            for (int run = 1; run <= 2; run++)
            {
                StartProgram();
                Assert.Equal(0, ExitCode(30));
            }

            string[] messages = Messages(RunLog);
            Assert.Equal(2, messages.Count(message => message == "LOG_PATH: " + LogDir));
            Assert.Equal(2, messages.Count(message => message == "Origin process is not running."));
            Assert.Equal(2, messages.Count(message => message == "Complete!"));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        public void MissingOrEmptyValueLogsToTheDefaultFolder(string value)
        {
            // Null leaves no registry key at all, while "" writes an empty value. Both must fall
            // back to the default folder.
            if (value != null)
            {
                SetLogPath(value);
            }
            // Without MONO_IOMAP, Mono takes the drive-letter folder as one name in the working
            // directory.
            StartProgram(iomap: false);
            Assert.Equal(0, ExitCode(30));

            string defaultFolder = @"C:\ProgramData\NVIDIA Corporation\Onboarding";
            // The backslashes are part of the name, so the whole log path is one file directly in
            // dir.
            string[] messages = Messages(Path.Combine(dir, defaultFolder + @"\automated_exit.log"));
            Assert.Contains("LOG_PATH: " + defaultFolder, messages);
        }

        [Fact]
        public void ExitsAfterThePostGameSyncFinishes()
        {
            StartStandIn();
            // The first start and finish pair counts as the pre-launch sync. With only that pair,
            // the program waits for a second start, then for its finish.
            AppendClientLog("2026-12-13 10:00:01.100", SyncStarted);
            AppendClientLog("2026-12-13 10:00:04.200", SyncFinished);
            StartProgram();
            Assert.True(Logged("Waiting for post game exit cloud sync to start..."));
            // Confirms the program is still waiting rather than having given up.
            Assert.False(program.HasExited);

            AppendClientLog("2026-12-13 11:30:00.300", SyncStarted);
            Assert.True(Logged("Waiting for post game exit cloud sync to finish..."));
            Assert.False(program.HasExited);

            AppendClientLog("2026-12-13 11:30:05.400", SyncFinished);
            string[] messages = AssertCompletedWithStandInGone();
            Assert.Contains("Pre game launch cloud sync started at [2026-12-13 10:00:01.100]", messages);
            Assert.Contains("Pre game launch cloud sync finished at [2026-12-13 10:00:04.200]", messages);
            Assert.Contains("Post game exit cloud sync started at [2026-12-13 11:30:00.300]", messages);
            Assert.Contains("Post game exit cloud sync finished at [2026-12-13 11:30:05.400]", messages);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExitsWhenThePreLaunchSyncLoggedNoFinish(bool finishedBeforeTheProgram)
        {
            StartStandIn();
            // The first sync has no finish, so the one finish row belongs to the post-game sync.
            // It is written either before the program starts or while it waits, and both ways must
            // end the same.
            AppendClientLog("2026-12-13 10:00:01.100", SyncStarted);
            AppendClientLog("2026-12-13 11:30:00.300", SyncStarted);
            if (finishedBeforeTheProgram)
            {
                AppendClientLog("2026-12-13 11:30:05.400", SyncFinished);
            }
            StartProgram();
            if (!finishedBeforeTheProgram)
            {
                Assert.True(Logged("Waiting for post game exit cloud sync to finish..."));
                AppendClientLog("2026-12-13 11:30:05.400", SyncFinished);
            }

            string[] messages = AssertCompletedWithStandInGone();
            Assert.Contains("Post game exit cloud sync finished at [2026-12-13 11:30:05.400]", messages);
            Assert.DoesNotContain(messages, message => message.StartsWith("Pre game launch cloud sync finished"));
        }

        [Fact]
        public void KillsTheClientWhenItsLogIsMissing()
        {
            StartStandIn();
            // No client log file exists, yet the client must still be killed and the run
            // completed.
            StartProgram();
            string[] messages = AssertCompletedWithStandInGone();
            Assert.Contains(messages, message => message.StartsWith("Origin logs not found at "));
        }

        [Fact]
        public void KillsTheClientWhenTheLogHasNoSync()
        {
            StartStandIn();
            // The file exists but holds no sync rows.
            File.WriteAllText(ClientLog, "");
            StartProgram();
            string[] messages = AssertCompletedWithStandInGone();
            Assert.Contains("Origin Cloud Sync is disabled or no games were launched", messages);
        }

        [Fact]
        public void WaitsThirtySecondsOnMoreThanTwoSyncs()
        {
            StartStandIn();
            AppendClientLog("2026-12-13 10:00:01.100", SyncStarted);
            AppendClientLog("2026-12-13 10:00:04.200", SyncFinished);
            AppendClientLog("2026-12-13 10:30:00.100", SyncStarted);
            // Three starts exceed two, which triggers the warning.
            AppendClientLog("2026-12-13 11:30:00.100", SyncStarted);
            StartProgram();
            Assert.True(Logged("Warning: Abnormal number of cloud syncs detected (> 2)."));
            // The Origin process must still be alive 25 s into the 30 s wait. The helper then
            // allows 20 s more, 45 s in all.
            Assert.False(standIn.WaitForExit(25 * 1000), "the stand-in was killed before the 30 s wait");
            AssertCompletedWithStandInGone(20);
        }

        [Fact]
        public void CompletesWhenTheClientEndsWhileWaiting()
        {
            StartStandIn();
            AppendClientLog("2026-12-13 10:00:01.100", SyncStarted);
            StartProgram();
            Assert.True(Logged("Waiting for post game exit cloud sync to start..."));
            // Only a start row exists, so the program is waiting for the post-game start when the
            // client ends. The helper's checks, including exit code 0 and "Complete!" last, must
            // still hold.
            standIn.Kill();
            string[] messages = AssertCompletedWithStandInGone();
            Assert.Contains("Origin unexpectedly terminated", messages);
        }
    }
}

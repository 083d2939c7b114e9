/*
 * Waits for a game client's cloud-save sync to finish after a game exits, then force-terminates
 * the client, logging each step to a file. Main drives everything: it checks for the process by
 * name, then polls the client's log once a second, counting sync-start and sync-finish entries to
 * decide whether to keep waiting. However the wait ends, Main kills every process with that name,
 * making up to five attempts, and returns 1 only if all of them fail. Log writes to the directory
 * in the LogPath field, which GetLogPath fills from a registry value before the first Log call.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace OriginGracefulExit
{
    class Program
    {
        // imports
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// This is set once, when the type is initialised. GetLogPath must not call Log, because
        /// Log reads this field.
        /// </summary>
        private static string LogPath = GetLogPath();

        static int Main(string[] args)
        {
            Log("Origin Graceful Termination (v2.00)");
            Log("LOG_PATH: " + LogPath);

            string userprofile = System.Environment.GetEnvironmentVariable("USERPROFILE");
            Log("USERPROFILE: " + userprofile);

            String processName = "Origin";

            if (IsProcessRunning(processName))
            {
                Log(processName + " is running.");

                // The client's own log file sits under the user's local application data folder.
                // The wait loop below reads cloud-sync events from it.
                string origin_cloud_sync_log_path = System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData) +
                    "\\Origin\\Logs\\Client_Log.txt";

                Log("Making sure Origin Cloud Sync is complete...");
                if (File.Exists(origin_cloud_sync_log_path))
                {
                    // the regexes match log rows whose first characters are timestamps
                    Regex reOriginCloudSyncStarted = new Regex(@"(\[[0-9:. -]+\])\s+" +
                                                               @"Event\s+Origin::Engine::CloudSaves::RemoteSync::start\s+\d+\s+Cloud Save: Remote sync started",
                                                               RegexOptions.Singleline);
                    // In both patterns, group 1 captures the bracketed timestamp that is written
                    // into messages. Match.Index gives each entry's position in the file, which is
                    // how finishes are ordered against starts.
                    Regex reOriginCloudSyncFinished = new Regex(@"(\[[0-9:. -]+\])\s+" +
                                                                @"Event\s+Origin::Engine::CloudSaves::RemoteSyncManager::onRemoteSyncFinished\s+\d+\s+Finished:",
                                                                RegexOptions.Singleline);
                    // This flag makes the timestamp-reporting block run only once, on the first
                    // pass that sees two or more starts.
                    bool wait_for_game_exit_message = false;
                    bool initial_stats_logged = false;
                    // This is the position, in the finish matches, of the post-exit sync's finish.
                    // It is lowered to 0 when no finish precedes the second start.
                    int post_game_exit_finish_index = 1;

                    while (true)
                    {
                        // If the process exits during the wait, the loop ends and the kill step
                        // finds nothing. KillProcessByName then returns true.
                        if (!IsProcessRunning(processName))
                        {
                            Log("Origin unexpectedly terminated");
                            break;
                        }

                        string contents;
                        // FileShare.ReadWrite lets the file be opened while the client still holds
                        // it for writing. The whole file is reread on every pass, so the counts
                        // are totals since the file began, not new entries.
                        using (StreamReader sr = new StreamReader(
                            new FileStream(origin_cloud_sync_log_path, FileMode.Open, FileAccess.Read, 
                                FileShare.ReadWrite)))
                        {
                            contents = sr.ReadToEnd();
                        }

                        var matchesCloudSyncStart = reOriginCloudSyncStarted.Matches(contents);
                        var matchesCloudSyncFinish = reOriginCloudSyncFinished.Matches(contents);
                        int numberCloudSyncsStarted = matchesCloudSyncStart.Count;
                        int numberCloudSyncsFinished = matchesCloudSyncFinish.Count;

                        // if this is the first time, log the stats
                        // also, if there are too many cloud syncs, just terminate Origin and leave
                        if (!initial_stats_logged)
                        {
                            Log("Retrieved initial cloud sync stats from the logs");
                            Log("Cloud sync started times: " + numberCloudSyncsStarted);
                            Log("Cloud sync finished times: " + numberCloudSyncsFinished);
                            initial_stats_logged = true;
                            // This check happens only on the first read. A later read with three
                            // or more starts takes the else branch below.
                            if(numberCloudSyncsStarted > 2)
                            {
                                // all bets are off
                                Log("Warning: Abnormal number of cloud syncs detected (> 2)." +
                                    " Waiting for 30 seconds and terminating Origin...");
                                Thread.Sleep(30 * 1000);
                                break;
                            }
                        }

                        // With no start entries there is nothing to wait for. After one second the
                        // loop ends and the kill step runs.
                        if (numberCloudSyncsStarted == 0)
                        {
                            Log("Origin Cloud Sync is disabled or no games were launched");
                            Thread.Sleep(1 * 1000);
                            break;
                        }
                        else if (numberCloudSyncsStarted == 1)
                        {
                            // A single start means only the pre-launch sync has been logged.
                            // Polling continues until a second start appears or the process exits.
                            Log("Waiting for post game exit cloud sync to start...");
                            Thread.Sleep(1 * 1000);
                            continue;
                        }
                        else
                        {
                            if (!wait_for_game_exit_message)
                            {
                                Log("Pre game launch cloud sync started at " +
                                    matchesCloudSyncStart[0].Groups[1].Value);
                                // The pre-launch sync may have logged no finish: a first finish
                                // that follows the second start is then the post-exit one.
                                if (numberCloudSyncsFinished > 0 &&
                                    matchesCloudSyncFinish[0].Index < matchesCloudSyncStart[1].Index)
                                {
                                    Log("Pre game launch cloud sync finished at " +
                                        matchesCloudSyncFinish[0].Groups[1].Value);
                                }
                                else
                                {
                                    post_game_exit_finish_index = 0;
                                }
                                Log("Post game exit cloud sync started at " +
                                    matchesCloudSyncStart[1].Groups[1].Value);
                                wait_for_game_exit_message = true;
                            }

                            // Index 1 is the post-exit sync when the first finish belongs to the
                            // pre-launch sync, else index 0. Fewer finishes means the second sync
                            // is still running.
                            if (numberCloudSyncsFinished > post_game_exit_finish_index)
                            {
                                // Example: if the log order is start, finish, start, the index is
                                // 1, so the loop waits for a second finish and reports finish [1].
                                // If the order is start, start, finish, the index is 0 and the
                                // first finish is reported.
                                Log("Post game exit cloud sync finished at " +
                                    matchesCloudSyncFinish[post_game_exit_finish_index].Groups[1].Value);
                                break;
                            }
                            else
                            {
                                Log("Waiting for post game exit cloud sync to finish...");
                                Thread.Sleep(1 * 1000);
                                continue;
                            }
                        }
                    }
                }
                else
                {
                    Log("Origin logs not found at " + origin_cloud_sync_log_path);
                }

                // Origin is usually left running even after it is closed
                // this code makes sure that Origin is terminated
                // tries 5 times in total
                int iterations = 2;
                bool killed = false;

                // The first attempt happens outside the loop, so the loop's iterations 2 to 5 give
                // at most five attempts in total. The one-second pause comes after each retry, not
                // before it.
                Log("Terminating " + processName + " process... (attempt 1/5)");
                killed = KillProcessByName(processName);

                while (!killed && iterations <= 5)
                {
                    Log("Attempting to kill " + processName + " process again, because previous attempt failed... " +
                                "(attempt " + iterations.ToString() + "/5)");
                    killed = KillProcessByName(processName);

                    iterations += 1;
                    Thread.Sleep(1 * 1000);
                }

                if (killed)
                {
                    Log("Successfully terminated " + processName + " process!");
                }
                else
                {
                    Log("Failed to terminate " + processName + " process!");
                    // This is the only non-zero exit code. A missing client log, an absent process
                    // or an early end to the wait all still return 0.
                    return 1;
                }
            }
            else
            {
                Log(processName + " process is not running.");
            }

            Log("Complete!");
            return 0;
        }

        public static bool IsProcessRunning(string pname)
        {
            // GetProcessesByName matches the process name without its extension. One or more
            // matches counts as running.
            if (Process.GetProcessesByName(pname).Length == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public static bool KillProcessByName(string processName)
        {
            try
            {
                // Every process with the name is killed. An empty list returns true straight away.
                // Only Win32Exception is caught; it is logged and turned into false, so Main
                // retries.
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    process.Kill();
                }
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Log("Caught Win32Exception: " + ex.Message);
                Log("NativeErrorCode: " + ex.NativeErrorCode);
                Log("Stack trace: " + ex.StackTrace);
                Log("Source: " + ex.Source);
                return false;
            }
        }

        /// <summary>
        /// Resolves the log directory from a registry value under HKLM. A missing or empty value
        /// falls back to one fixed directory, and any exception during the lookup falls back to
        /// another. The chosen directory is created before it is returned.
        /// </summary>
        public static string GetLogPath()
        {
            object _logPath = null;
            string logPath;
            try
            {
                RegistryKey regKey;
                // Get log directory from HKLM\SOFTWARE\NVIDIA Corporation\Global\Nimbus\OnboardingLogPath
                if (Environment.Is64BitOperatingSystem)
                {
                    // Opening the base key with the view that matches the OS bitness means a
                    // 32-bit process reads the 64-bit registry, not the redirected 32-bit view.
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                RegistryKey nimbusSubKey = regKey.OpenSubKey(@"SOFTWARE\NVIDIA Corporation\Global\Nimbus", false);
                // A missing subkey leaves _logPath null, which leads to the ProgramData fallback
                // below.
                if (nimbusSubKey != null)
                {
                    _logPath = nimbusSubKey.GetValue("OnboardingLogPath");
                }

                if (_logPath != null)
                {
                    logPath = _logPath.ToString();
                }
                else
                {
                    logPath = null;
                }
                // A value that is missing or set to an empty string is handled the same way as a
                // missing key.
                if (string.IsNullOrEmpty(logPath))
                {
                    logPath = @"C:\ProgramData\NVIDIA Corporation\Onboarding";
                }
            }
            catch
            {
                // Any exception from the registry calls, not only a missing key, selects this
                // second fallback directory.
                logPath = @"C:\Asgard\logs\AutoOnboarder";
            }

            // Make sure the log directory exists
            System.IO.Directory.CreateDirectory(logPath);
            return logPath;
        }

        public static void Log(string log_string)
        {
            try
            {
                // The file is opened in append mode and closed on every call, so each line is
                // written out before Log returns. ReadWrite sharing lets other readers keep the
                // file open. A line looks like "short date (long time) - message", formatted with
                // the current culture.
                using (StreamWriter sw = new StreamWriter(
                    new FileStream(LogPath + "\\automated_exit.log", 
                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                {
                    sw.WriteLine(string.Format("{0} ({1}) - {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), log_string));
                }
            }
            catch (IOException)
            {
                // On an IOException this call's message is not written. The file is created empty
                // only if it does not exist yet, so later calls have a file to append to.
                if (!File.Exists(LogPath + "\\automated_exit.log"))
                {
                    File.Create(LogPath + "\\automated_exit.log").Dispose();
                }
            }
        }
    }
}

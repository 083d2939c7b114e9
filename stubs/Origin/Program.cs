// A stand-in for the game client, so that the program finds a process named Origin. It runs
// until it is killed and writes no log: a run or a test writes the client's log itself.
using System.Threading;

namespace OriginStandIn
{
    class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

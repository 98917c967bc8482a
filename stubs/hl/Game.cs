// Stand-in for the game (hl.exe), the host that is not shipped with NORNEREN CS. It does none of the
// game's work: it writes the command line it was given to hl-args.txt in its working directory,
// stays alive a short fixed time so that the launcher's observers see a running game, then exits.
using System.IO;
using System.Threading;

namespace PelbeTec
{
    internal static class Game
    {
        internal const int AliveMilliseconds = 3000;

        private static void Main(string[] args)
        {
            File.WriteAllText("hl-args.txt", string.Join(" ", args));
            Thread.Sleep(AliveMilliseconds);
        }
    }
}

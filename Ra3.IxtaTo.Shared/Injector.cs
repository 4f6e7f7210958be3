using System.Diagnostics;
using System.Threading.Tasks;

namespace Ra3.IxtaTo.Shared
{
    /// <summary>
    /// Watches the running game so the client knows when it has ended and how.
    /// </summary>
    public class Injector
    {
        public enum NoRa3Type
        {
            NoRa3,
            UserRequest,
            TrayCausedByCrash,
        }

        /// <summary>
        /// The process that "RA3.exe -runver 1.12" starts.
        /// </summary>
        public const string GameProcessName = "ra3_1.12.game";

        /// <summary>
        /// Several games may run at once, so waiting goes on until none is left.
        /// </summary>
        public bool Debug { get; set; }

        /// <summary>
        /// NoRa3 at once when no game runs. Otherwise waits for the games to end: a non-zero exit
        /// code in any of them gives TrayCausedByCrash, else UserRequest.
        /// </summary>
        public async Task<NoRa3Type> WaitForNoRa3Running()
        {
            var result = NoRa3Type.NoRa3;
            Process[] games;
            while ((games = Process.GetProcessesByName(GameProcessName)).Length > 0)
            {
                foreach (var game in games)
                {
                    using (game)
                    {
                        await game.WaitForExitAsync();
                        if (game.ExitCode != 0)
                        {
                            result = NoRa3Type.TrayCausedByCrash;
                        }
                        else if (result == NoRa3Type.NoRa3)
                        {
                            result = NoRa3Type.UserRequest;
                        }
                    }
                }

                if (!Debug)
                {
                    break;
                }
            }
            return result;
        }
    }
}

using System;

namespace Armada.Core {
    /// <summary>
    /// The heart of it all.
    /// </summary>
    public static class Main {
        /// <summary>
        /// Entry-point. Start up the game and start running all the logic.
        /// </summary>
        /// <param name="args">List of command-line arguments passed to the game.</param>
        /// <param name="onStart">Callback handed to the game wrapper on start.</param>
        public static void Start(string[] args, Action<GameWrapper> onStart) {
            // Start up debug console.
            ArmadaDebug.DebugTools.Init();
            ArmadaDebug.DebugTools.Info("Starting Main Loop", ArmadaDebug.DebugTools.Categories.None);

            Console.WriteLine("Launch Args [{0}]:", args.Length);
            for (int i = 0; i < args.Length; i++) {
                Console.WriteLine("\t" + args[i]);
            }

            // Stays 0 when no "+connect_lobby" flag is followed by a value.
            ulong lobbyId = 0;

            //Include lobby connections passed on the command line
            string connectStr = "+connect_lobby";
            if (args.Length > 0) {
                for (int i = 0; i < args.Length; i++) {
                    string str = args[i];
                    if (str == connectStr) {
                        // Step past the value so it is not tested as a flag itself.
                        i++;
                        if (i < args.Length) {
                            // A value that is not a valid unsigned 64-bit number throws here and
                            // aborts startup; if the flag repeats, the last value wins.
                            lobbyId = ulong.Parse(args[i]);
                        }
                    }
                }
            }

            //using statement will dispose the resources (opengl, etc) when run has completed.
            using (GameWrapper game = new GameWrapper(new LobbyId(lobbyId), onStart)) {
                game.Run();
            }
        }
    }
}

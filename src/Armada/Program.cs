using System;
using System.IO;

namespace Armada {
    /// <summary>
    /// The program's entry point.
    /// </summary>
    public static class Program {
        /// <summary>
        /// Runs the game from the program's own folder, where its content is copied.
        /// </summary>
        /// <param name="args">List of command-line arguments passed to the game.</param>
        [STAThread]
        public static void Main(string[] args) {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Core.Main.Start(args, game => { });
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ArmadaDebug;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Xunit;

// The game keeps its state in statics (active data set, user folder, managers): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Armada.Tests
{
    /// <summary>
    /// Starts the game once, as Program.Main and Core.Main.Start do, and runs its frames until the
    /// menu world has started: that loads the shipped content. The user folder is a temporary one.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly string _userFolder = Path.Combine(Path.GetTempPath(), "armadatest-" + Guid.NewGuid().ToString("N"));

        public GameWrapper Game { get; }

        public GameFixture()
        {
            // GetFolderPath gives "" for a folder that does not exist yet.
            Directory.CreateDirectory(_userFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _userFolder);
            // The online stand-ins' shared place, where a second game process (OnlineUser.Main) meets this one.
            Environment.SetEnvironmentVariable("ARMADA_ONLINE_DIR", Path.Combine(_userFolder, "online"));
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            DebugTools.Init();
            Game = new GameWrapper(LobbyId.Nil, game => { });
            bool menuStarted = false;
            Game.SessionStartedEvent.ListenOnce((sender, manager) => menuStarted = true);
            Stopwatch clock = Stopwatch.StartNew();
            while (!menuStarted && clock.Elapsed < TimeSpan.FromSeconds(60))
            {
                Game.RunOneFrame();
            }
            Assert.True(menuStarted, "The menu world did not start.");
        }

        public void Dispose()
        {
            Game.Dispose();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            Directory.Delete(_userFolder, true);
        }
    }

    /// <summary>
    /// Tests that run the game or change the user folder.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    /// <summary>
    /// What the tests do to the running game as a user does: run its frames, press keys on the
    /// window's keyboard and find the shell's screens.
    /// </summary>
    public static class GameDriving
    {
        public static void RunFrames(this GameWrapper game, int count)
        {
            for (int i = 0; i < count; i++)
            {
                game.RunOneFrame();
            }
        }

        /// <summary>
        /// Holds the keys down as the window's keyboard reports them for holdFrames frames, then
        /// lets go; one frame keeps a slow frame from repeating a key. The game reads the keyboard
        /// on its 30 Hz ticks, and fast frames may run none: the keys stay down, and then up, until
        /// a tick has read them so.
        /// </summary>
        public static void Press(this GameWrapper game, int holdFrames, params Keys[] keys)
        {
            var down = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            down.AddRange(keys);
            try
            {
                game.RunFrames(holdFrames);
                game.RunFramesUntil(() => keys.All(game.InputMgr.KeyboardState.IsKeyDown));
            }
            finally
            {
                down.RemoveAll(keys.Contains);
            }
            game.RunFramesUntil(() => keys.All(game.InputMgr.KeyboardState.IsKeyUp));
            game.RunFrames(3);
        }

        /// <summary>Runs frames until done holds, 600 at most.</summary>
        public static void RunFramesUntil(this GameWrapper game, Func<bool> done)
        {
            for (int i = 0; i < 600 && !done(); i++)
            {
                game.RunOneFrame();
            }
        }

        public static void Press(this GameWrapper game, params Keys[] keys)
        {
            game.Press(3, keys);
        }

        /// <summary>
        /// Runs frames until the popup of that type name is on top of the running state's menus and
        /// takes input: a popup takes none until its show animation is over.
        /// </summary>
        public static void WaitForInput(this GameWrapper game, string popup)
        {
            for (int i = 0; i < 600; i++)
            {
                if (game.TakesInput(popup))
                {
                    return;
                }
                game.RunOneFrame();
            }
            Xunit.Assert.Fail(popup + " did not open");
        }

        private static bool TakesInput(this GameWrapper game, string popup)
        {
            IGameState state = game.GameStateMgr.CurrentState;
            Panel top = ((ArmadaMenuManager)state.GetType().GetProperty("GUIManager").GetValue(state))?.TopMostPopup;
            return top != null && top.GetType().Name == popup && !(bool)top.GetType().GetProperty("CancelInputs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(top);
        }

        /// <summary>
        /// Answers the popup of that type name with the key, held one frame, once it takes input,
        /// and again while it stays on top taking input: a frame the game skips drops a press.
        /// </summary>
        public static void Answer(this GameWrapper game, string popup, Keys key)
        {
            game.WaitForInput(popup);
            for (int i = 0; i < 10 && game.TakesInput(popup); i++)
            {
                game.Press(1, key);
            }
        }

        /// <summary>A new blank world as the editor makes one.</summary>
        public static Session NewEditorWorld(this GameWrapper game)
        {
            game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            var description = new SessionDescription(new SessionDescription.WorldGenDescription().GetCode(), "42", 6);
            description.Script = "CustomMatch";
            return WorldGenOrganic.GenerateBlankEditorGame(description);
        }

        /// <summary>The menus of the state running now.</summary>
        public static GUIShell Shell(this GameWrapper game)
        {
            IGameState state = game.GameStateMgr.CurrentState;
            return (GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state);
        }
    }
}

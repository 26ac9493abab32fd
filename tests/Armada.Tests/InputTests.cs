using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Armada.GUI.Screens.Editor;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    /// <summary>
    /// How the menus route the mouse and the keys, through the game's own screens on the running shell.
    /// </summary>
    [Collection("Game")]
    public class InputTests
    {
        private readonly GameWrapper _game;

        public InputTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        private GUIShell Shell
        {
            get
            {
                IGameState state = _game.GameStateMgr.CurrentState;
                return (GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state);
            }
        }

        private void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _game.RunOneFrame();
            }
        }

        /// <summary>Holds the keys down as the window's keyboard reports them, for a few frames, then lets go.</summary>
        private void Press(Keys key)
        {
            var keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            keys.Add(key);
            RunFrames(3);
            keys.Remove(key);
            RunFrames(3);
        }

        [Fact]
        public void AClickAnywhereOnTheSplashReachesTheSplashThroughTheGroupsImagesAndLabelsOnIt()
        {
            GUIShell shell = Shell;
            var splash = new ScreenSplash(shell);
            shell.Push(splash);
            RunFrames(2);
            try
            {
                Assert.Same(splash, shell.PopupScreen.Root.HitTest(new Point(shell.PopupScreen.Width / 2, shell.PopupScreen.Height / 2)));
            }
            finally
            {
                shell.PopPopup(splash);
            }
        }

        [Fact]
        public void ArrowKeysFocusTheDifficultySliderAndStepIt()
        {
            GUIShell shell = Shell;
            OptionsData.Active.Other.StoryModeDifficulty = 1.0f;
            var options = (Panel)Activator.CreateInstance(typeof(GUIShell).Assembly.GetType("Armada.ScreenOptionsDifficulty"), shell);
            shell.Push(options);
            RunFrames(60);
            try
            {
                Press(Keys.Down);
                Assert.IsType<Slider>(shell.PopupScreen.KeyboardFocusedWidget);
                Press(Keys.Right);
                Assert.Equal(1.2f, OptionsData.Active.Other.StoryModeDifficulty, 3);
                Press(Keys.Left);
                Press(Keys.Left);
                Assert.Equal(0.8f, OptionsData.Active.Other.StoryModeDifficulty, 3);
            }
            finally
            {
                shell.PopPopup(options);
                OptionsData.Active.Other.StoryModeDifficulty = 1.0f;
            }
        }

        [Fact]
        public void AReplayWhoseSetupFailsGoesBackToTheShellWithoutLoadingItsContent()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            var history = new EventHistory { Description = new SessionDescription() };
            history.Description.Source = SessionDescription.SessionSource.Editor;
            history.Description.Filename = "worlds/nosuchworld.xml";
            var replay = (IGameState)Activator.CreateInstance(typeof(GUIShell).Assembly.GetType("Armada.GameStates.GameStateReplay"), _game, history, false);

            _game.GameStateMgr.SwitchState(replay);
            for (int i = 0; i < 600 && _game.GameStateMgr.CurrentState != shell; i++)
            {
                _game.RunOneFrame();
            }
            RunFrames(10);

            Assert.Same(shell, _game.GameStateMgr.CurrentState);
        }

        /// <summary>A new world as the editor makes one.</summary>
        private Session BlankWorld()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            var description = new SessionDescription(new SessionDescription.WorldGenDescription().GetCode(), "42", 6);
            description.Script = "CustomMatch";
            return WorldGenOrganic.GenerateBlankEditorGame(description);
        }

        /// <summary>
        /// Workshop → Editor → Load World: the first Down moves the highlighted world on, Up moves it
        /// back, and the world that Space loads follows it.
        /// </summary>
        [Fact]
        public void DownAndUpMoveTheWorldThatLoadWorldLoads()
        {
            Session world = BlankWorld();
            string first = SessionIO.SaveSession(world, "worlds", "keylist1");
            string second = SessionIO.SaveSession(world, "worlds", "keylist2");
            GUIShell shell = Shell;
            // The title screen gives the menus to the player who pressed start.
            PlayerIndex? inCharge = _game.PlayerInCharge;
            _game.PlayerInCharge = PlayerIndex.One;
            var list = new ScreenEditorWorldSelection(shell);
            FieldInfo current = typeof(ScreenReplaySelection).GetField("_currentFile", BindingFlags.NonPublic | BindingFlags.Instance);
            shell.Push(list);
            RunFrames(60);
            try
            {
                List<SessionDescription> worlds = SessionIO.GetCustomWorlds(2000ul);
                Press(Keys.Down);
                Assert.Equal(worlds[1].Filename, current.GetValue(list));
                Press(Keys.Up);
                Assert.Equal(worlds[0].Filename, current.GetValue(list));
            }
            finally
            {
                shell.PopPopup(list);
                _game.PlayerInCharge = inCharge;
                File.Delete(first);
                File.Delete(second);
            }
        }

        /// <summary>
        /// In the editor, Escape ([Esc] Menu, EditorController.ShowPauseMenu) opens the pause menu, and a
        /// second Escape closes it: the press that closes the menu does not open it again.
        /// </summary>
        [Fact]
        public void EscapeClosesTheEditorPauseMenuAndItStaysClosed()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            var editor = (IGameState)Activator.CreateInstance(typeof(GUIShell).Assembly.GetType("Armada.GameStates.GameStateEditor"), _game, BlankWorld());
            _game.GameStateMgr.SwitchState(editor);
            try
            {
                for (int i = 0; i < 600 && _game.GameStateMgr.CurrentState != editor; i++)
                {
                    _game.RunOneFrame();
                }
                RunFrames(10);
                var view = (EditorView)editor.GetType().GetProperty("GUIManager").GetValue(editor);

                // Each press is held for one frame only: a held Escape repeats the pause action.
                var keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                keys.Add(Keys.Escape);
                RunFrames(1);
                keys.Remove(Keys.Escape);
                RunFrames(20);
                Assert.IsType<ScreenEditorPause>(view.TopMostPopup);
                keys.Add(Keys.Escape);
                RunFrames(1);
                keys.Remove(Keys.Escape);
                RunFrames(20);
                Assert.Null(view.TopMostPopup);
            }
            finally
            {
                _game.GameStateMgr.SwitchState(shell);
                for (int i = 0; i < 600 && _game.GameStateMgr.CurrentState != shell; i++)
                {
                    _game.RunOneFrame();
                }
                RunFrames(10);
            }
        }
    }
}

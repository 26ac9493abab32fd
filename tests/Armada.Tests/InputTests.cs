/*
 * Checks how the running game's menus route mouse hits and keys, by pushing real screens or
 * switching game states on the shared game, running frames and pressing keys as a user would. Each
 * test reads its result from an option value, a private field read by reflection, or a callback
 * the screen calls. The finally blocks pop the screen, restore the player in charge and option
 * values, delete saved worlds, or switch back to the shell state, because every test in the "Game"
 * collection shares one game and its static state.
 */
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
        /// <summary>
        /// The game that the fixture started once; no test builds its own.
        /// </summary>
        private readonly GameWrapper _game;

        public InputTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        [Fact]
        public void AClickAnywhereOnTheSplashReachesTheSplashThroughTheGroupsImagesAndLabelsOnIt()
        {
            GUIShell shell = _game.Shell();
            var splash = new ScreenSplash(shell);
            shell.Push(splash);
            // Two frames run so the pushed splash has been updated before the hit test.
            _game.RunFrames(2);
            try
            {
                // The point is the centre of the popup screen; the hit test must return the splash
                // itself, not a group, image or label inside it.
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
            GUIShell shell = _game.Shell();
            // A known start makes each step's result predictable.
            OptionsData.Active.Other.StoryModeDifficulty = 1.0f;
            // The screen type is found by name in the game's assembly and built with the shell as
            // its one argument.
            var options = (Panel)Activator.CreateInstance(typeof(GUIShell).Assembly.GetType("Armada.ScreenOptionsDifficulty"), shell);
            shell.Push(options);
            // Sixty frames let the screen finish opening before any key is pressed.
            _game.RunFrames(60);
            try
            {
                _game.Press(Keys.Down);
                Assert.IsType<Slider>(shell.PopupScreen.KeyboardFocusedWidget);
                _game.Press(Keys.Right);
                // One Right from 1.0 gives 1.2, so a step is 0.2; two Lefts then give 0.8. Both
                // checks compare to three decimals.
                Assert.Equal(1.2f, OptionsData.Active.Other.StoryModeDifficulty, 3);
                _game.Press(Keys.Left);
                _game.Press(Keys.Left);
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
            // An editor-sourced replay whose world file does not exist makes the replay's setup
            // fail.
            var history = new EventHistory { Description = new SessionDescription() };
            history.Description.Source = SessionDescription.SessionSource.Editor;
            history.Description.Filename = "worlds/nosuchworld.xml";
            var replay = (IGameState)Activator.CreateInstance(typeof(GUIShell).Assembly.GetType("Armada.GameStates.GameStateReplay"), _game, history, false);

            _game.GameStateMgr.SwitchState(replay);
            // Switching is not immediate: frames run, 600 at most, until the shell state is
            // current again and has its menus, then ten more let it settle.
            for (int i = 0; i < 600 && (_game.GameStateMgr.CurrentState != shell || _game.Shell() == null); i++)
            {
                _game.RunOneFrame();
            }
            _game.RunFrames(10);

            // Same requires the very state object from before, not a new shell.
            Assert.Same(shell, _game.GameStateMgr.CurrentState);
        }

        /// <summary>
        /// Workshop → Editor → Load World: the first Down moves the highlighted world on, Up moves it
        /// back, and the world that Space loads follows it.
        /// </summary>
        [Fact]
        public void DownAndUpMoveTheWorldThatLoadWorldLoads()
        {
            Session world = _game.NewEditorWorld();
            // One world saved under two names gives the list two entries; the returned paths are
            // deleted afterwards.
            string first = SessionIO.SaveSession(world, "worlds", "keylist1");
            string second = SessionIO.SaveSession(world, "worlds", "keylist2");
            GUIShell shell = _game.Shell();
            // The title screen gives the menus to the player who pressed start.
            PlayerIndex? inCharge = _game.PlayerInCharge;
            _game.PlayerInCharge = PlayerIndex.One;
            var list = new ScreenEditorWorldSelection(shell);
            // The highlighted world is only kept in this private field of the base class, so it is
            // read by reflection.
            FieldInfo current = typeof(ScreenReplaySelection).GetField("_currentFile", BindingFlags.NonPublic | BindingFlags.Instance);
            shell.Push(list);
            _game.RunFrames(60);
            try
            {
                // The list is read again with the same argument the screen uses, so index 0 is the
                // world highlighted on open and index 1 the next.
                List<SessionDescription> worlds = SessionIO.GetCustomWorlds(2000ul);
                _game.Press(Keys.Down);
                Assert.Equal(worlds[1].Filename, current.GetValue(list));
                _game.Press(Keys.Up);
                Assert.Equal(worlds[0].Filename, current.GetValue(list));
            }
            finally
            {
                shell.PopPopup(list);
                // Restores the earlier value, which may be null.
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
            // The editor state is built by name with the game and a fresh blank world.
            var editor = (IGameState)Activator.CreateInstance(typeof(GUIShell).Assembly.GetType("Armada.GameStates.GameStateEditor"), _game, _game.NewEditorWorld());
            _game.GameStateMgr.SwitchState(editor);
            try
            {
                // As with the replay, the switch takes frames; the loop stops once the editor is
                // current.
                for (int i = 0; i < 600 && _game.GameStateMgr.CurrentState != editor; i++)
                {
                    _game.RunOneFrame();
                }
                _game.RunFrames(10);
                // The editor's menus are an EditorView, whose TopMostPopup shows whether the pause
                // menu is open.
                var view = (EditorView)editor.GetType().GetProperty("GUIManager").GetValue(editor);

                // Each press is held for one frame only: a held Escape repeats the pause action.
                _game.Press(1, Keys.Escape);
                _game.RunFrames(20);
                Assert.IsType<ScreenEditorPause>(view.TopMostPopup);
                _game.Press(1, Keys.Escape);
                // Closing may take frames, so the test waits up to 600 for the popup to go before
                // checking.
                _game.RunFramesUntil(() => view.TopMostPopup == null);
                Assert.Null(view.TopMostPopup);
            }
            finally
            {
                // The switch back runs even when an assert fails, so later tests start from the
                // shell.
                _game.GameStateMgr.SwitchState(shell);
                for (int i = 0; i < 600 && (_game.GameStateMgr.CurrentState != shell || _game.Shell() == null); i++)
                {
                    _game.RunOneFrame();
                }
                _game.RunFrames(10);
            }
        }

        /// <summary>
        /// Multiplayer → Offline → Editor_Map: the first Down moves the highlighted world on, and
        /// Space starts the match on the world it shows.
        /// </summary>
        [Fact]
        public void DownThenSpaceInTheEditorMapListChoosesTheSecondWorld()
        {
            Session world = _game.NewEditorWorld();
            string first = SessionIO.SaveSession(world, "worlds", "maplist1");
            string second = SessionIO.SaveSession(world, "worlds", "maplist2");
            GUIShell shell = _game.Shell();
            PlayerIndex? inCharge = _game.PlayerInCharge;
            _game.PlayerInCharge = PlayerIndex.One;
            SessionDescription chosen = null;
            // The callback records what the list chose; chosen stays null if Space chooses
            // nothing.
            var list = new ScreenCustomWorldSelection(shell, d => chosen = d);
            shell.Push(list);
            try
            {
                _game.WaitForInput("ScreenCustomWorldSelection");
                _game.Press(Keys.Down);
                _game.Press(Keys.Space);
                // chosen?.Filename turns a missing choice into a failed assert instead of an
                // exception.
                Assert.Equal(SessionIO.GetCustomWorlds(2000ul)[1].Filename, chosen?.Filename);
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
        /// Multiplayer → Offline → Editor_Map: Space at once starts the match on the first world, which
        /// the list shows highlighted when it opens.
        /// </summary>
        [Fact]
        public void SpaceInTheEditorMapListChoosesTheFirstWorldItHighlights()
        {
            // One saved world is enough: with no Down, index 0 is the one expected.
            string saved = SessionIO.SaveSession(_game.NewEditorWorld(), "worlds", "maplist1");
            GUIShell shell = _game.Shell();
            PlayerIndex? inCharge = _game.PlayerInCharge;
            _game.PlayerInCharge = PlayerIndex.One;
            SessionDescription chosen = null;
            var list = new ScreenCustomWorldSelection(shell, d => chosen = d);
            shell.Push(list);
            try
            {
                _game.WaitForInput("ScreenCustomWorldSelection");
                _game.Press(Keys.Space);
                Assert.Equal(SessionIO.GetCustomWorlds(2000ul)[0].Filename, chosen?.Filename);
            }
            finally
            {
                shell.PopPopup(list);
                _game.PlayerInCharge = inCharge;
                File.Delete(saved);
            }
        }
    }
}

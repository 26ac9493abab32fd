/*
 * Checks that a replay keeps its data through a save and load, and that the replays list renames
 * and deletes replay files. The first test builds an EventHistory with one input event and one
 * game event, saves it with SessionIO.SaveReplay under a temporary user folder, loads it back and
 * compares each field. The other two push a ScreenReplaySelection subclass onto the running game's
 * GUI shell, call its protected rename and delete handlers, answer the prompts through the game
 * wrapper, and run frames until the files are gone. Each test puts the shell, files and
 * environment back in its finally block, because the fixture's game is shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ArmadaData;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Armada.Tests
{
    /// <summary>
    /// Being in the "Game" collection, these tests share the one GameFixture instance and xUnit
    /// never runs them in parallel with the others in that collection.
    /// </summary>
    [Collection("Game")]
    public class ReplayTests
    {
        private readonly GameWrapper _game;

        public ReplayTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        [Fact]
        public void ReplaySurvivesSaveAndLoad()
        {
            // The user data folder is pointed at a temporary one for the test.
            string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The "N" format gives 32 hex digits with no hyphens, so each run gets a folder of its
            // own.
            string folder = Path.Combine(Path.GetTempPath(), "replaytest-" + Guid.NewGuid().ToString("N"));
            // GetFolderPath gives "" for a folder that does not exist yet.
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                FilesystemManager.Init();
                // An already active data set, such as one an earlier test chose, is kept.
                if (DataSet.Active == null)
                {
                    DataSet.SetActive(new DataSet());
                }

                Input input = new Input();
                input.SetAction(Input.ActionType.eBuildStructure);
                input.BuildStructure = 3;
                // The thrust (0.5, 0, -1) is packed into a ShortVector2, and the check after
                // loading expects ToVector to give back exactly the same FPoint.
                input.DesiredThrust = new ShortVector2(new FPoint(FIntConst.OneHalf, 0, -FIntConst.OneF));

                // InputDelay is unsigned, so the check after loading compares it with 6u.
                EventHistory history = new EventHistory
                {
                    WorldSeed = "seed",
                    RandomSeed = 42,
                    Description = new SessionDescription(),
                    InputDelay = 6,
                    MatchTime = 12.5f,
                    Results = new GameResult { WinningTeam = 1 },
                };
                // With WinningTeam 1, the factions on team 1 and team 0 are expected to read back
                // as winners [1] and losers [0].
                history.Results.FactionResults[0] = new GameResult.FactionResult { Team = 0 };
                history.Results.FactionResults[1] = new GameResult.FactionResult { Team = 1 };
                // The arguments are the hash, the player index and the event, which the checks
                // after loading read back as 77, 1 and timestamp 16.
                history.History.Events.Add(new GameEventWithHash(77, 1, new FrameEvent.FrameEventInput(16, input)));
                history.GameEvents.Add(new GameEvent { Event = GameEvent.EventType.Build, TimeStamp = 16, Player = 1, Data = "hq" });

                SessionIO.SaveReplay("replays/test.xml", history);
                EventHistory loaded = SessionIO.LoadReplay("replays/test.xml");

                Assert.NotNull(loaded);
                Assert.Equal("seed", loaded.WorldSeed);
                Assert.Equal(42, loaded.RandomSeed);
                Assert.Equal(6u, loaded.InputDelay);
                Assert.Equal(12.5f, loaded.MatchTime);
                // The history was given a new SessionDescription with no Mod set, yet the loaded
                // one is expected to have one.
                Assert.NotNull(loaded.Description.Mod);

                GameEventWithHash evt = Assert.Single(loaded.History.Events);
                Assert.Equal(77, evt.Hash);
                Assert.Equal(1, evt.PlayerIndex);
                Assert.Equal(16u, evt.Event.TimeStamp);
                // IsType fails if the event comes back as any type other than FrameEventInput, so
                // this also checks that the event's type survives the XML.
                Input loadedInput = Assert.IsType<FrameEvent.FrameEventInput>(evt.Event).GameInput;
                Assert.True(loadedInput.GetAction(Input.ActionType.eBuildStructure));
                Assert.Equal(3, loadedInput.BuildStructure);
                Assert.Equal(new FPoint(FIntConst.OneHalf, 0, -FIntConst.OneF), loadedInput.DesiredThrust.ToVector());

                Assert.Equal("hq", Assert.Single(loaded.GameEvents).Data);
                Assert.Equal(new[] { 1 }, loaded.Results.GetWinners());
                Assert.Equal(new[] { 0 }, loaded.Results.GetLosers());
            }
            finally
            {
                // Setting a variable to null removes it, so a run that started with
                // XDG_CONFIG_HOME unset ends with it unset again.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Exposes the protected selection field and the rename and delete handlers, so a test can
        /// act on a chosen file without moving through the list.
        /// </summary>
        private class ReplayList : ScreenReplaySelection
        {
            public ReplayList(GUIShell manager) : base(manager) { }
            public void Select(string file) { _currentFile = file; }
            /// <summary>
            /// The handlers are called with a null sender and 0, so they must not depend on those
            /// arguments.
            /// </summary>
            public void Rename() { RenameFile(null, 0); }
            public void Delete() { DeleteFile(null, 0); }
        }

        /// <summary>
        /// In the replays list, Rename saves the replay under the name typed and removes the old
        /// file, and Delete removes the file once its prompt is confirmed.
        /// </summary>
        [Fact]
        public void ReplayListRenamesAndDeletesTheReplay()
        {
            var history = new EventHistory { WorldSeed = "seed", Description = new SessionDescription(), Results = new GameResult() };
            SessionIO.SaveReplay("replays/listtest.xml", history);
            // GetReplays gives full paths, and Single throws unless exactly one of them is named
            // listtest.xml.
            string old = SessionIO.GetReplays().Single(f => Path.GetFileName(f) == "listtest.xml");
            string renamed = Path.Combine(Path.GetDirectoryName(old), "listtest2.xml");
            object state = _game.GameStateMgr.CurrentState;
            // GUIManager is read by reflection because the current state's type is only known at
            // run time.
            var shell = (GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state);
            var list = new ReplayList(shell);
            shell.Push(list);
            // Thirty frames let the pushed screen open and settle before it is used.
            _game.RunFrames(30);
            try
            {
                list.Select(old);
                list.Rename();
                _game.WaitForInput("ScreenTextEntry");
                var entry = Assert.IsType<ScreenTextEntry>(shell.TopMostPopup);
                entry.Contents.Text = "listtest2";
                // Pressing Enter confirms the typed name, and the old file should then disappear.
                _game.Answer("ScreenTextEntry", Keys.Enter);
                // The rename is saved on the async operations' worker.
                for (int i = 0; i < 300 && File.Exists(old); i++)
                {
                    _game.RunOneFrame();
                }
                Assert.False(File.Exists(old));
                Assert.Equal("seed", SessionIO.LoadReplay(renamed).WorldSeed);

                list.Select(renamed);
                _game.RunFrames(30);
                list.Delete();
                // "ScreenMessage`1" is the runtime name of a generic type with one type parameter,
                // the form reflection gives such a type.
                _game.Answer("ScreenMessage`1", Keys.Space);
                for (int i = 0; i < 300 && File.Exists(renamed); i++)
                {
                    _game.RunOneFrame();
                }
                Assert.False(File.Exists(renamed));
                _game.RunFrames(30);
                // After the delete, the list itself is expected on top again, with no prompt left
                // open.
                Assert.Same(list, shell.TopMostPopup);
            }
            finally
            {
                shell.PopPopup(list);
                // File.Delete does not throw for a missing file, so this cleanup is harmless when
                // the test passed.
                File.Delete(old);
                File.Delete(renamed);
            }
        }

        /// <summary>
        /// "LastReplay" is pinned to the top row, where the list opens: Delete there, without
        /// moving, removes that replay and no other.
        /// </summary>
        [Fact]
        public void DeleteOnTheTopRowRemovesThePinnedLastReplay()
        {
            var history = new EventHistory { WorldSeed = "seed", Description = new SessionDescription(), Results = new GameResult() };
            SessionIO.SaveReplay("replays/listkept.xml", history);
            SessionIO.SaveReplay("replays/LastReplay.xml", history);
            string last = SessionIO.GetReplays().Single(f => Path.GetFileName(f) == "LastReplay.xml");
            string kept = Path.Combine(Path.GetDirectoryName(last), "listkept.xml");
            GUIShell shell = _game.Shell();
            var list = new ReplayList(shell);
            shell.Push(list);
            _game.RunFrames(30);
            try
            {
                // Select is never called, so the file acted on is the one the list selected when
                // it opened.
                list.Delete();
                _game.Answer("ScreenMessage`1", Keys.Space);
                // Polling until either file is gone catches a wrong deletion as soon as it
                // happens, instead of waiting out the loop.
                _game.RunFramesUntil(() => !File.Exists(last) || !File.Exists(kept));
                Assert.True(File.Exists(kept), "Another replay than the top row's was deleted.");
                Assert.False(File.Exists(last));
            }
            finally
            {
                shell.PopPopup(list);
                File.Delete(last);
                File.Delete(kept);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using ArmadaData;
using ArmadaData.Entities;
using Armada.SessionUtil;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class StoryTests
    {
        private readonly GameWrapper _game;

        public StoryTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        /// <summary>
        /// Every hub the save can name loads as the hub scripts and Continue load it: a campaign
        /// hub whose script is built and whose first faction is its one player's.
        /// </summary>
        [Fact]
        public void EveryHubLoadsWithItsScriptAndPlayer()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            foreach (SaveData.Hub hub in Enum.GetValues(typeof(SaveData.Hub)))
            {
                Session session = SessionIO.Load(SaveData.GetHubFile(hub), GameRules.Usage.Game, false);
                Assert.NotNull(session);
                Assert.Equal(SessionDescription.MissionTypes.CampaignHub, session.Description.MissionType);
                Assert.Equal(session.Description.Script, session.Script.GetType().Name);
                Assert.Single(session.Description.Players);
                Assert.Equal(session.Description.Players[0].Faction.Data, session.World.Factions[0].Data);
                // The pause menu shows the seed of a generated world; a hand-placed hub has none.
                Assert.NotEqual(SessionDescription.SessionSource.Random, session.Description.Source);
            }
        }

        /// <summary>
        /// Each of the 24 mission worlds names its own script and save keys, and has a player for
        /// every faction its team configuration makes.
        /// </summary>
        [Fact]
        public void EveryMissionAgreesWithItsScriptSaveKeyAndPlayers()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            var missions = SessionIO.GetCampaignMissionWorlds();
            Assert.Equal(24, missions.Count);
            foreach (SessionDescription description in missions)
            {
                string name = Path.GetFileNameWithoutExtension(description.Filename);
                string prefix = new[] { "BF", "HR", "QM", "AM" }[Array.IndexOf(new[] { "bellafide", "hopper", "quartermaster", "archimedes" }, name.Split('_')[0])];
                Assert.Equal(SessionDescription.MissionTypes.CampaignMission, description.MissionType);
                Assert.Equal(name, description.Script.ToLowerInvariant());
                Assert.NotNull(typeof(Session).Assembly.GetType("Armada.Scripts." + description.Script));
                Assert.Equal(prefix + name.Substring(name.Length - 4) + "_Complete", description.SaveKey.ToString());
                Assert.Equal(prefix + name.Substring(name.Length - 4) + "_Heroic", description.HeroicKey.ToString());
                Assert.Equal(WorldGenData.TeamConfigNumSlots[description.TeamConfig], description.Players.Count);
                Assert.NotNull(description.WorldGen);
            }
        }

        /// <summary>The session of the game state running now; null in the shell.</summary>
        private Session RunningSession()
        {
            IGameState state = _game.GameStateMgr.CurrentState;
            FieldInfo field = state.GetType().BaseType.GetField("_sessionManager", BindingFlags.NonPublic | BindingFlags.Instance);
            return state.GetType().Name == "GameStateGame" ? ((SessionManager)field.GetValue(state))?.Session : null;
        }

        /// <summary>
        /// Runs frames until a game other than the one running before starts a session of the given
        /// type, and its fade in is over: the state takes no input before.
        /// </summary>
        private Session WaitForSession(SessionDescription.MissionTypes type, Session before)
        {
            Session session = null;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            FieldInfo phase = _game.GameStateMgr.GetType().GetField("mPhase", BindingFlags.NonPublic | BindingFlags.Instance);
            while (clock.Elapsed < TimeSpan.FromSeconds(120) && (session == null || session == before || session.Description.MissionType != type || phase.GetValue(_game.GameStateMgr).ToString() != "Idle"))
            {
                _game.RunOneFrame();
                session = RunningSession();
            }
            Assert.True(session != null && session != before && session.Description.MissionType == type, "no new " + type + " started");
            return session;
        }

        private ArmadaMenuManager GameMenus
        {
            get
            {
                IGameState state = _game.GameStateMgr.CurrentState;
                return (ArmadaMenuManager)state.GetType().GetProperty("GUIManager").GetValue(state);
            }
        }

        /// <summary>
        /// Story Mode → Continue on the main menu: the hub of the campaign save starts.
        /// </summary>
        private Session ContinueToHub()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            if (Party.PrimaryLocalPlayer == PlayerId.Nil)
            {
                _game.SetPlayerInCharge(_game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault());
            }
            var shell = (GUIShell)GameMenus;
            var menu = new ScreenMainMenu(shell);
            shell.Push(menu);
            typeof(ScreenMainMenu).GetMethod("OnContinuePressed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { null });
            return WaitForSession(SessionDescription.MissionTypes.CampaignHub, null);
        }

        private void BackTo(IGameState shell)
        {
            _game.GameStateMgr.SwitchState(shell);
            // The shell's menu world loads on a worker: wait by the clock, not a count of fast frames.
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed < TimeSpan.FromSeconds(30) && (_game.GameStateMgr.CurrentState != shell || _game.Shell() == null))
            {
                _game.RunOneFrame();
            }
            _game.RunFrames(10);
        }

        private static SessionDescription Mission(string name)
        {
            return SessionIO.Load(Filesystem.GetModFile("worlds/missions/" + name + ".xml"), GameRules.Usage.Game, false).Description;
        }

        /// <summary>
        /// A mission giver's briefing opens over the running game; X lists the map types (Standard,
        /// Random, Seed), the one at the given place is picked, Seed asks for the seed, and Space
        /// starts the mission.
        /// </summary>
        private Session StartFromBriefing(Session running, SessionDescription mission, int choice, string seed)
        {
            running.World.Events.MissionStartEvent.FireEvent(this, mission);
            _game.WaitForInput("MissionBriefing");
            _game.Press(Keys.X);
            _game.WaitForInput("ScreenButtonList`1");
            for (int i = 0; i < choice; i++)
            {
                _game.Press(Keys.Down);
            }
            _game.Press(Keys.Space);
            if (seed != null)
            {
                _game.WaitForInput("ScreenTextEntry");
                var typed = (MulticastDelegate)typeof(GameWindow).GetField("TextInput", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game.Window);
                foreach (char c in seed)
                {
                    typed.DynamicInvoke(_game.Window, new TextInputEventArgs(c));
                }
                _game.Press(Keys.Enter);
            }
            _game.WaitForInput("MissionBriefing");
            _game.Press(Keys.Space);
            return WaitForSession(SessionDescription.MissionTypes.CampaignMission, running);
        }

        /// <summary>
        /// The briefing's map choice names the seed the mission's world is made from: a typed seed,
        /// a fresh random one, or the mission's own.
        /// </summary>
        [Fact]
        public void TheBriefingsMapChoiceStartsTheMissionOnItsSeed()
        {
            OptionsData.Difficulty oldMapType = OptionsData.Active.Other.StoryModeMapType;
            IGameState shell = _game.GameStateMgr.CurrentState;
            try
            {
                Session session = ContinueToHub();
                SessionDescription mission = Mission("bellafide_m02");

                session = StartFromBriefing(session, mission, 3, "armada");
                Assert.Equal("armada", session.WorldSeed);

                session = StartFromBriefing(session, mission, 2, null);
                Assert.False(session.IsStandard);
                Assert.True(int.TryParse(session.WorldSeed, out int _), session.WorldSeed);

                session = StartFromBriefing(session, mission, 1, null);
                Assert.True(session.IsStandard);
                Assert.Equal(OptionsData.Difficulty.Standard, OptionsData.Active.Other.StoryModeMapType);
            }
            finally
            {
                BackTo(shell);
                OptionsData.Active.Other.StoryModeMapType = oldMapType;
            }
        }

        /// <summary>
        /// A briefing's objective panel: each category's first item is drawn just under the
        /// category's title, and above the next category's title.
        /// </summary>
        [Fact]
        public void TheBriefingsObjectivesStandUnderTheirTitles()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            try
            {
                ContinueToHub().World.Events.MissionStartEvent.FireEvent(this, Mission("bellafide_m02"));
                _game.WaitForInput("MissionBriefing");
                var panel = (Group)Widgets(GameMenus.TopMostPopup).OfType<WidgetObjective>().Single();
                // Each category: its title, then its items' labels.
                List<Label[]> categories = panel.mlChildren.Where(c => c.GetType() == typeof(AnimatedGroup)).Select(c => Widgets(c).OfType<Label>().ToArray()).ToList();
                Assert.Equal(2, categories.Count);
                for (int i = 0; i < categories.Count; i++)
                {
                    Rectangle title = categories[i][0].LayoutRect;
                    int firstLine = FirstDrawnRow(categories[i][1]);
                    Assert.InRange(firstLine, title.Bottom, title.Bottom + 60);
                    Assert.True(i + 1 == categories.Count || firstLine < categories[i + 1][0].LayoutRect.Top, "an item is drawn under the next title");
                }
            }
            finally
            {
                BackTo(shell);
            }
        }

        /// <summary>The screen row of the first pixel the label draws.</summary>
        private int FirstDrawnRow(Label label)
        {
            Rectangle rect = label.LayoutRect;
            GraphicsDevice device = _game.GraphicsDevice;
            using (var target = new RenderTarget2D(device, rect.Width, rect.Height))
            {
                device.SetRenderTarget(target);
                device.Clear(Color.Transparent);
                _game.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, null, Matrix.CreateTranslation(-rect.X, -rect.Y, 0));
                label.Draw();
                _game.End();
                device.SetRenderTarget(null);
                var pixels = new Color[rect.Width * rect.Height];
                target.GetData(pixels);
                int first = Array.FindIndex(pixels, p => p.A > 0);
                Assert.True(first >= 0, label.Text + " draws nothing");
                return rect.Y + first / rect.Width;
            }
        }

        /// <summary>
        /// From the hub's briefing: a mission won with F9 saves its key and the hub opens as
        /// usual; a mission lost with F10, and one left from the pause menu's Return to Warrens,
        /// save no key and the hub opens that mission's briefing again.
        /// </summary>
        [Fact]
        public void AWonALostAndALeftMissionEachReturnToTheHub()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            bool oldCheats = OptionsData.Active.Other.EnableCheats;
            OptionsData.Active.Other.EnableCheats = true;
            Func<string> briefed = () => ((SessionDescription)typeof(MissionBriefing).GetField("_missionDescription", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameMenus.TopMostPopup)).Filename;
            try
            {
                SaveData.StartNewCampaign();
                Session hub = ContinueToHub();
                SessionDescription won = Mission("bellafide_m02");
                SessionDescription lost = Mission("bellafide_m03");

                Session session = StartFromBriefing(hub, won, 1, null);
                _game.Press(Keys.F9);
                hub = WaitForSession(SessionDescription.MissionTypes.CampaignHub, session);
                for (int i = 0; i < 600 && hub.MatchTime < 1; i++)
                {
                    _game.RunOneFrame();
                }
                Assert.IsNotType<MissionBriefing>(GameMenus.TopMostPopup);

                session = StartFromBriefing(hub, lost, 1, null);
                _game.Press(Keys.F10);
                hub = WaitForSession(SessionDescription.MissionTypes.CampaignHub, session);
                _game.WaitForInput("MissionBriefing");
                Assert.Equal(lost.Filename, briefed());

                // Space starts it again from the briefing; Escape pauses it.
                _game.Press(Keys.Space);
                session = WaitForSession(SessionDescription.MissionTypes.CampaignMission, hub);
                // Pause waits for the views to fade in.
                for (int i = 0; i < 600 && ((GUIGame)GameMenus).IsFading; i++)
                {
                    _game.RunOneFrame();
                }
                _game.Press(Keys.Escape);
                _game.WaitForInput("ScreenPause");
                string returnToHub = Localization.Get(ArmadaData.LocString.PM_ReturnToHub);
                GameMenus.PopupScreen.Focus(Widgets(GameMenus.TopMostPopup).OfType<Button>().Single(b => b.Text == returnToHub));
                _game.Press(Keys.Space);
                WaitForSession(SessionDescription.MissionTypes.CampaignHub, session);
                _game.WaitForInput("MissionBriefing");
                Assert.Equal(lost.Filename, briefed());

                SaveData.LoadSync();
                Assert.True(SaveData.IsUnlocked(won.SaveKey.Value));
                Assert.False(SaveData.IsUnlocked(lost.SaveKey.Value));
            }
            finally
            {
                BackTo(shell);
                OptionsData.Active.Other.EnableCheats = oldCheats;
            }
        }

        /// <summary>
        /// With no save file, Story → New Game, m01 won with F9 and back to the main menu: Continue
        /// is open and opens the hub, and New Game asks before overwriting the save it made.
        /// </summary>
        [Fact]
        public void AfterTheFirstWinTheMainMenuContinuesAndNewGameAsks()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            bool oldCheats = OptionsData.Active.Other.EnableCheats;
            OptionsData.Active.Other.EnableCheats = true;
            try
            {
                File.Delete(Path.Combine(FilesystemManager.CurrentFileystem.GetLocalSavePath(), SaveData.FILENAME));
                SaveData.LoadSync();
                if (Party.PrimaryLocalPlayer == PlayerId.Nil)
                {
                    _game.SetPlayerInCharge(_game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault());
                }
                var menu = new ScreenMainMenu((GUIShell)GameMenus);
                GameMenus.Push(menu);
                typeof(ScreenMainMenu).GetMethod("OnNewGamePressed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { null });
                Session mission = WaitForSession(SessionDescription.MissionTypes.CampaignMission, null);
                _game.Press(Keys.F9);
                WaitForSession(SessionDescription.MissionTypes.CampaignHub, mission);
                BackTo(shell);

                menu = Assert.IsType<ScreenMainMenu>(_game.Shell().TopMostPopup);
                string continueText = Localization.Get(ArmadaData.LocString.CONTINUE);
                Assert.False(Widgets(menu).OfType<MainMenuButton>().Single(b => b.Text == continueText).Locked, "Continue is locked");
                typeof(ScreenMainMenu).GetMethod("OnNewGamePressed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { null });
                // No keeps the save and closes the prompt, which the next test's menus would find.
                _game.Answer("ScreenMessage`1", Keys.Escape);
            }
            finally
            {
                // Switching to the running shell again would start it anew.
                if (_game.GameStateMgr.CurrentState != shell)
                {
                    BackTo(shell);
                }
                OptionsData.Active.Other.EnableCheats = oldCheats;
            }
        }

        private static IEnumerable<Widget> Widgets(Widget widget)
        {
            yield return widget;
            foreach (Widget child in (widget as Group)?.mlChildren ?? new List<Widget>())
            {
                foreach (Widget inner in Widgets(child))
                {
                    yield return inner;
                }
            }
        }
    }
}

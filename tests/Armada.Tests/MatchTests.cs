using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Armada.SessionUtil;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    [Collection("Game")]
    public class MatchTests
    {
        private readonly GameWrapper _game;

        public MatchTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        private static SessionManager StartFromFactory(string method, params object[] args)
        {
            Type factory = typeof(SessionManager).Assembly.GetType("Armada.SessionUtil.SessionManagerFactory");
            return (SessionManager)factory.GetMethod(method).Invoke(null, args);
        }

        private static int StateHash(SessionManager manager)
        {
            return (int)typeof(SessionManager).GetMethod("CollectGameHash", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, null);
        }

        /// <summary>
        /// A random army from the world's options, as the lobby builds one.
        /// </summary>
        private static DeckData RandomDeck(SessionDescription description, int faction)
        {
            var options = GameUtils.DeterminePlayerDeckOptions(description, new Network.PlayerInfo { Faction = faction });
            int size = Math.Min(options.Count(), description.DeckSize);
            return GameUtils.CreateRandomDeck(new NetRandom(faction), options, size, 1, size);
        }

        private static void RunUntilEnd(SessionManager manager)
        {
            for (int frame = 0; frame < 2000 && manager.Session.Results == null; frame++)
            {
                manager.Update(new GameTime());
            }
            Assert.NotNull(manager.Session.Results);
        }

        /// <summary>
        /// An offline match of a player against a bot on a generated world, as the lobby starts it:
        /// the player surrenders from the pause menu after a while. Its replay, saved as
        /// LastReplay.xml, is played back as the replay state builds and runs it.
        /// </summary>
        [Fact]
        public void AReplayEndsWithTheResultAndStateOfItsMatch()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            OptionsData.Active.Other.AutosaveReplays = false;
            string seed = "match replay";
            Session session = WorldGenOrganic.GenerateRandomWorld(seed, new SessionDescription(0, seed, Session.DEFAULT_DECK_SIZE));
            PlayerGroup.Active.Reset();
            PlayerId human = PlayerId.Player(Network.NetPlayerId.Offline(1), "player");
            Party.Active.Add(new Party.Member(human, 0, true));
            Player.Create(human, true, Player.Platform.PC, 0, 0, RandomDeck(session.Description, 0), 0, false).ArmyIndex = 0;
            Player.Create(PlayerId.Bot(5), false, Player.Platform.PC, 1, 0, RandomDeck(session.Description, 1), 1, false, true, PersonalityData.GetPersonalityByIndex(1)).ArmyIndex = 1;
            session.PostLoad(_game, GameRules.Usage.Game);
            SessionManager match = StartFromFactory("StartNewGameSession", _game, session, PlayerGroup.Active, 31, 0u, false, GameRules.Usage.Game, true);
            for (int frame = 0; frame < 600; frame++)
            {
                match.Update(new GameTime());
            }
            PlayerGroup.Active.LocalPlayer.GetFaction(match.Session).FactionInputController.Surrender();
            RunUntilEnd(match);
            GameResult result = match.Session.Results;
            int hash = StateHash(match);
            match.Dispose();
            Party.Active.Remove(human);

            EventHistory history = SessionIO.LoadReplay("replays/LastReplay.xml");
            Session replayed = WorldGenOrganic.GenerateRandomWorld(history.WorldSeed, history.Description);
            SessionManager replay = StartFromFactory("StartNewReplaySession", _game, history, replayed, false);
            RunUntilEnd(replay);

            Assert.Equal(result.GetWinners(), replay.Session.Results.GetWinners());
            Assert.Equal(result.GetLosers(), replay.Session.Results.GetLosers());
            Assert.Equal(hash, StateHash(replay));
            Assert.Contains(history.History.Events, e => ((FrameEvent.FrameEventInput)e.Event).GameInput.GetAction(Input.ActionType.eSurrender));
            replay.Dispose();
        }

        /// <summary>
        /// A match with a player on another machine fills each army short of the deck size with a
        /// card of each tier in turn: an army that already holds every card of the first tier is
        /// filled from the other tiers.
        /// </summary>
        [Fact]
        public void AnOnlineMatchFillsAnArmyHoldingEveryCardOfTheFirstTier()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            string seed = "deck fill";
            Session session = WorldGenOrganic.GenerateRandomWorld(seed, new SessionDescription(0, seed, Session.DEFAULT_DECK_SIZE));
            PlayerGroup.Active.Reset();
            PlayerGroup.Active.Players.Add(new Player { Identity = PlayerId.Player(Network.NetPlayerId.Offline(2), "remote"), ArmyIndex = 1, Team = 1 });
            DeckData deck = session.World.Factions[0].Deck;
            deck.Cards.Clear();
            foreach (StructureData card in StructureData.GetValidDeckItems().Where(s => s.Tier == 1))
            {
                deck.AddCard(card);
            }
            int expected = Math.Min(Session.DEFAULT_DECK_SIZE, StructureData.GetValidDeckItems().Count);
            Assert.True(deck.Count < expected);
            // Filling runs as the session's script loads; an endless fill would never hand back.
            bool loaded = System.Threading.Tasks.Task.Run(() => session.Script.PostLoad(session, session.World)).Wait(TimeSpan.FromSeconds(30));
            PlayerGroup.Active.Reset();
            Assert.True(loaded, "the army was still being filled after 30 s");
            Assert.Equal(expected, deck.Count);
        }

        /// <summary>
        /// A bot added to the offline lobby waits in the commander choice, so the lobby steps it to
        /// Ready and gives it its random army there.
        /// </summary>
        [Fact]
        public void ABotJoinsTheOfflineLobbyChoosingItsCommander()
        {
            Network.OfflineLobby lobby = new Network.OfflineLobby(_game);
            lobby.Start();
            PlayerId bot = lobby.AddBot(1, 1, 1, Network.LobbyPlayerSlot.Second);

            Network.PlayerInfo info = lobby.GetCurrentLobbyInfo().Players.Single(p => p.Id == bot);
            Assert.Equal(PlayerLobbyState.ChoosingCommander, info.State);
            Assert.Empty(info.Deck.Cards);
        }

        /// <summary>
        /// A lobby timer made without labels, as the lobby makes its recruit timer, shows its pog
        /// alone, without the wooden label strip.
        /// </summary>
        [Fact]
        public void ALobbyTimerWithoutLabelsHasNoWoodenStrip()
        {
            var timer = new LobbyTimer(_game.Shell().MenuScreen, Localization.Get(LocString.CL_HeadingRecruit), "", false);
            Assert.Empty(SaveDataTests.Descendants(timer).OfType<ArmadaImage>());
        }

        /// <summary>
        /// In the offline lobby as the main menu opens it, once the player has chosen a commander
        /// and added a bot, the arrow keys step the bot's commander and then its difficulty.
        /// </summary>
        [Fact]
        public void TheArrowKeysStepTheCommanderAndDifficultyOfTheBotBeingChosen()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            _game.SetPlayerInCharge(_game.InputMgr.KeyboardPlayerIndex.Value);
            NuclearWinter.GameFlow.IGameState state = _game.GameStateMgr.CurrentState;
            var shell = (GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state);
            Network.LobbyInterface lobby = Network.LobbyManager.Use.SetLobbyInterface(Network.LobbyInterfaceTypes.Local, shell, false);
            CustomLobbyModel model = Network.LobbyManager.Use.CustomLobbyModel;
            Func<Network.PlayerInfo> bot = () => model.LobbyInfo.Players.SingleOrDefault(p => p.NetworkType == Network.NetworkTypes.Bot);
            try
            {
                lobby.CreateCustomLobby(Party.PrimaryLocalPlayer, new MatchOptions { World = new SessionDescription(0, "lobby bot", 6), WorldSeed = "lobby bot", LobbyType = Network.LobbyType.Custom, OwnerRole = LobbyOwnerRole.Player });
                _game.RunFrames(60);
                _game.Press(Keys.Space);
                _game.Press(Keys.Space);
                Assert.Equal(PlayerLobbyState.ChoosingCommander, bot().State);
                int faction = bot().Faction;
                _game.Press(Keys.Right);
                Assert.NotEqual(faction, bot().Faction);
                _game.Press(Keys.Space);
                Assert.Equal(PlayerLobbyState.ChoosingPersonality, bot().State);
                int personality = bot().Personality;
                _game.Press(Keys.Left);
                Assert.NotEqual(personality, bot().Personality);
            }
            finally
            {
                Network.LobbyManager.Use.LeaveAllLobbies();
                foreach (CustomLobbyView view in shell.PopupStack.OfType<CustomLobbyView>().ToList())
                {
                    shell.PopPopup(view);
                }
                _game.ClearPlayerInCharge();
            }
        }

        /// <summary>
        /// On the generator screen with the map shown, as the lobby opens it for its show-map
        /// option: Continue hands on the game type chosen there, and after Randomize World the new
        /// seed with the map still shown.
        /// </summary>
        [Fact]
        public void TheWorldGeneratorHandsOnTheChosenGameTypeAndTheRandomizedShownSeed()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            GUIShell shell = _game.Shell();
            SessionDescription chosen = null;
            string seed = null;
            bool shown = false;
            var screen = new ScreenWorldGen(shell, new SessionDescription(0, "generator", 6), "generator", true, (d, s, b) =>
            {
                chosen = d;
                seed = s;
                shown = b;
            });
            shell.Push(screen);
            try
            {
                var widgets = SaveDataTests.Descendants(screen).ToList();
                var gameType = widgets.OfType<OptionSelector<ArmadaData.Entities.WorldGenData.TeamConfig>>().Single();
                gameType.ClickHandler(gameType);
                var randomize = widgets.OfType<Button>().Single(b => b.Text == Localization.Get(LocString.ED_RandomizeWorld));
                randomize.ClickHandler(randomize);
                var next = widgets.OfType<Button>().Single(b => b.Text == Localization.Get(LocString.CONTINUE));
                next.ClickHandler(next);

                Assert.Equal(gameType.Value, chosen.TeamConfig);
                Assert.True(shown);
                Assert.NotEqual("generator", seed);
            }
            finally
            {
                if (shell.PopupStack.Contains(screen))
                {
                    shell.PopPopup(screen);
                }
            }
        }

        private static readonly Type GameStateGame = typeof(GameWrapper).Assembly.GetType("Armada.GameStates.GameStateGame");

        private static object GUIManager(IGameState state)
        {
            return state.GetType().GetProperty("GUIManager").GetValue(state);
        }

        private static SessionManager SessionManagerOf(IGameState state)
        {
            return (SessionManager)GameStateGame.BaseType.GetField("_sessionManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(state);
        }

        /// <summary>
        /// The local player against a bot on a generated world, started as the lobby's StartMatch
        /// does: a GameStateGame on the state manager, unranked and with pausing allowed. The lobby,
        /// when given, is set up once the player is in the party.
        /// </summary>
        private IGameState StartMatch(string seed, Action lobby = null)
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            OptionsData.Active.Other.AutosaveReplays = false;
            PlayerId human = PlayerId.Player(Network.NetPlayerId.Offline(1), "player");
            Party.Active.Add(new Party.Member(human, (int)_game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault(), true));
            lobby?.Invoke();
            Session session = WorldGenOrganic.GenerateRandomWorld(seed, new SessionDescription(0, seed, Session.DEFAULT_DECK_SIZE));
            PlayerGroup.Active.Reset();
            Player.Create(human, true, Player.Platform.PC, 0, 0, RandomDeck(session.Description, 0), 0, false).ArmyIndex = 0;
            Player.Create(PlayerId.Bot(5), false, Player.Platform.PC, 1, 0, RandomDeck(session.Description, 1), 1, false, true, PersonalityData.GetPersonalityByIndex(1)).ArmyIndex = 1;
            session.PostLoad(_game, GameRules.Usage.Game);
            var state = (IGameState)Activator.CreateInstance(GameStateGame, _game, null, session, PlayerGroup.Active, 31, 0u, false, GameRules.Usage.Game, true);
            _game.GameStateMgr.SwitchState(state);
            for (int i = 0; i < 600 && GUIManager(state) == null; i++)
            {
                _game.RunOneFrame();
            }
            _game.RunFrames(30);
            Assert.Same(state, _game.GameStateMgr.CurrentState);
            return state;
        }

        /// <summary>Back to the menus, as Quit does, and the player leaves the party again.</summary>
        private void EndMatch(IGameState shell)
        {
            _game.GameStateMgr.SwitchState(shell);
            for (int i = 0; i < 600 && (_game.GameStateMgr.CurrentState != shell || GUIManager(shell) == null); i++)
            {
                _game.RunOneFrame();
            }
            Party.Active.Remove(PlayerId.Player(Network.NetPlayerId.Offline(1), "player"));
            PlayerGroup.Active.Reset();
        }

        private static Button FindButton(Widget widget, string text)
        {
            if (widget is Button button && button.Text == text)
            {
                return button;
            }
            return (widget as Group)?.mlChildren.Select(child => FindButton(child, text)).FirstOrDefault(found => found != null);
        }

        /// <summary>
        /// Surrender in the pause menu (Esc) of a match against a bot ends the match with the bot's
        /// side winning: the results screen opens on a result that names the bot's team, and the
        /// match's stat series hold both factions.
        /// </summary>
        [Fact]
        public void SurrenderFromThePauseMenuGivesTheOtherSideTheWin()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            IGameState state = StartMatch("surrender");
            try
            {
                var gui = (ArmadaMenuManager)GUIManager(state);
                _game.Press(Keys.Escape);
                var pause = Assert.IsType<ScreenPause>(gui.TopMostPopup);
                FindButton(pause, Localization.Get(LocString.PM_Surrender)).ClickHandler(null);
                Session session = SessionManagerOf(state).Session;
                for (int i = 0; i < 600 && !(gui.TopMostPopup is ScreenResults); i++)
                {
                    _game.RunOneFrame();
                }

                Assert.IsType<ScreenResults>(gui.TopMostPopup);
                Assert.Equal(new[] { 1 }, session.Results.GetWinners());
                Assert.Contains(0, session.Results.GetLosers());
                Assert.All(new[] { 0, 1 }, army => Assert.NotEmpty(session.Stats.Stats[army][(int)SessionStats.StatTypes.Income]));
            }
            finally
            {
                EndMatch(shell);
            }
        }

        /// <summary>
        /// The match's test keys do nothing with Enable Cheats off; with it on, Home grants food,
        /// End finishes the structure the commander started (Space) and O opens the observer view.
        /// </summary>
        [Fact]
        public void CheatKeysActOnlyWithCheatsOn()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            IGameState state = StartMatch("cheats");
            Faction player = SessionManagerOf(state).Session.World.Factions[0];
            try
            {
                OptionsData.Active.Other.EnableCheats = false;
                FInt food = player.Food;
                _game.Press(Keys.Home);
                _game.Press(Keys.O);
                Assert.True(player.Food < food + 5000);
                Assert.IsType<GUIGame>(GUIManager(state));

                OptionsData.Active.Other.EnableCheats = true;
                _game.Press(Keys.Home);
                Assert.True(player.Food >= food + 5000);
                // The commander comes up out of its burrow at the start, and Space builds only once it can take orders.
                _game.RunFramesUntil(player.Commander.CanIssueOrders);
                // The starting farms may still be growing: the building is the one Space starts.
                List<Structure> growing = SessionManagerOf(state).Session.World.EntityStructures.Where(s => !s.BuildComplete).ToList();
                _game.Press(Keys.Space);
                Structure building = Assert.Single(SessionManagerOf(state).Session.World.EntityStructures, s => s.Faction == player && !s.BuildComplete && !growing.Contains(s));
                _game.Press(Keys.End);
                Assert.True(building.BuildComplete);
                _game.Press(Keys.O);
                Assert.IsType<GUIObserver>(GUIManager(state));
            }
            finally
            {
                OptionsData.Active.Other.EnableCheats = false;
                EndMatch(shell);
            }
        }

        /// <summary>
        /// A structure the commander has just started (Space) refunds its cost scaled by its health
        /// against the health it can have at that stage of building, so at half that health it
        /// gives back at most half its cost.
        /// </summary>
        [Fact]
        public void ADamagedStructureUnderConstructionRefundsByItsShareOfHealth()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            IGameState state = StartMatch("sell");
            Faction player = SessionManagerOf(state).Session.World.Factions[0];
            try
            {
                _game.RunFramesUntil(player.Commander.CanIssueOrders);
                List<Structure> growing = SessionManagerOf(state).Session.World.EntityStructures.Where(s => !s.BuildComplete).ToList();
                // Enough food that the structure is paid for at once rather than queued.
                player.Food += 5000;
                _game.Press(Keys.Space);
                Structure building = Assert.Single(SessionManagerOf(state).Session.World.EntityStructures, s => s.Faction == player && !s.BuildComplete && !growing.Contains(s));
                Assert.False(player.Army.BuildQueue.Contains(building));
                building.Health /= 2;
                Assert.True(building.GetSellCost() <= building.BuildCost / 2);
            }
            finally
            {
                EndMatch(shell);
            }
        }

        /// <summary>
        /// Holding both Ctrl and both Alt keys throws from the running state only while the options
        /// show developer text.
        /// </summary>
        [Fact]
        public void ForcedCrashKeysThrowOnlyWithDeveloperText()
        {
            Keys[] chord = { Keys.RightControl, Keys.RightAlt, Keys.LeftControl, Keys.LeftAlt };
            try
            {
                OptionsData.Active.Debugging.ShowDeveloperText = false;
                _game.Press(chord);
                OptionsData.Active.Debugging.ShowDeveloperText = true;
                Assert.Equal("Control-Alt-Control-Alt - Force Crash", Assert.Throws<Exception>(() => _game.Press(chord)).Message);
            }
            finally
            {
                OptionsData.Active.Debugging.ShowDeveloperText = false;
                _game.RunFrames(3);
            }
        }

        /// <summary>
        /// In a match of a Test &amp; Upload Mods lobby with a local mod chosen, Upload Mod in the pause
        /// menu makes the workshop item from the mod's folder and writes the item's id into its
        /// mod.xml.
        /// </summary>
        [Fact]
        public void UploadModWritesTheItemIdToModXml()
        {
            IGameState shell = _game.GameStateMgr.CurrentState;
            string root = _game.Content.RootDirectory;
            string user = FilesystemManager.CurrentFileystem.GetLocalSavePath();
            string mod = Path.Combine(user, "uploadtest");
            Directory.CreateDirectory(mod);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data/editor/testmod/mod.xml"), Path.Combine(mod, "mod.xml"));
            IGameState state = StartMatch("upload", () =>
            {
                // Workshop → Test & Upload Mods, then Match Options → Mods.
                Network.LobbyInterface lobby = Network.LobbyManager.Use.SetLobbyInterface(Network.LobbyInterfaceTypes.Local, (GUIShell)GUIManager(shell), false);
                lobby.CreateCustomLobby(Party.PrimaryLocalPlayer, new MatchOptions { World = new SessionDescription(0, "upload", Session.DEFAULT_DECK_SIZE), WorldSeed = "upload", IsModTest = true });
                SessionIO.LoadMod(mod);
            });
            try
            {
                var gui = (ArmadaMenuManager)GUIManager(state);
                _game.Press(Keys.Escape);
                var pause = Assert.IsType<ScreenPause>(gui.TopMostPopup);
                FindButton(pause, Localization.Get(ArmadaData.LocString.PM_Upload_Mod)).ClickHandler(null);
                _game.RunFrames(10);

                ulong id = SessionIO.LoadModInfo(mod).PublishedId;
                Assert.NotEqual(0ul, id);
                Assert.True(File.Exists(Path.Combine(user, "ugc", id.ToString(), "mod.xml")));
            }
            finally
            {
                EndMatch(shell);
                Network.LobbyManager.Use.ClearLobbyInterface();
                SessionIO.LoadMod("0");
                _game.Content.RootDirectory = root;
                Directory.Delete(mod, true);
                Directory.Delete(Path.Combine(user, "ugc"), true);
            }
        }
    }
}

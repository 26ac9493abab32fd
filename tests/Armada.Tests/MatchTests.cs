using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Armada.SessionUtil;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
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

        private void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _game.RunOneFrame();
            }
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
            var keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Action<Keys> press = key =>
            {
                keys.Add(key);
                RunFrames(3);
                keys.Remove(key);
                RunFrames(3);
            };
            CustomLobbyModel model = Network.LobbyManager.Use.CustomLobbyModel;
            Func<Network.PlayerInfo> bot = () => model.LobbyInfo.Players.SingleOrDefault(p => p.NetworkType == Network.NetworkTypes.Bot);
            try
            {
                lobby.CreateCustomLobby(Party.PrimaryLocalPlayer, new MatchOptions { World = new SessionDescription(0, "lobby bot", 6), WorldSeed = "lobby bot", LobbyType = Network.LobbyType.Custom, OwnerRole = LobbyOwnerRole.Player });
                RunFrames(60);
                press(Keys.Space);
                press(Keys.Space);
                Assert.Equal(PlayerLobbyState.ChoosingCommander, bot().State);
                int faction = bot().Faction;
                press(Keys.Right);
                Assert.NotEqual(faction, bot().Faction);
                press(Keys.Space);
                Assert.Equal(PlayerLobbyState.ChoosingPersonality, bot().State);
                int personality = bot().Personality;
                press(Keys.Left);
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
    }
}

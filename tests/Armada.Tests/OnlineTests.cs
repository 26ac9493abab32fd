using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Armada.Network;
using Armada.SessionUtil;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.Input;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    /// <summary>
    /// The online part: the Discord bot web service's address setting.
    /// </summary>
    public class OnlineTests
    {
        /// <summary>
        /// The game reads the setting once per kind of request, when the first is made, as at its
        /// start; so the whole run points the setting at this port before any test makes one.
        /// </summary>
        private static readonly int BotServicePort = FreePort();

        [ModuleInitializer]
        internal static void PointTheBotServiceSettingAtThisMachine()
        {
            Environment.SetEnvironmentVariable("ARMADA_BOT_SERVICE_URL", "http://localhost:" + BotServicePort);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void MatchHistoryIsAskedOfTheServiceTheSettingNames()
        {
            var service = new HttpListener();
            service.Prefixes.Add("http://localhost:" + BotServicePort + "/");
            service.Start();
            try
            {
                Task<DiscordBotServiceGetMatchHistoryWebRequest.Response> request = DiscordBotServiceGetMatchHistoryWebRequest.Execute();
                Task<HttpListenerContext> asked = service.GetContextAsync();
                Assert.True(asked.Wait(TimeSpan.FromSeconds(20)), "The request did not reach the service the setting names.");
                HttpListenerContext context = asked.Result;
                Assert.Equal("/get_match_history/v1", context.Request.Url.AbsolutePath);
                byte[] answer = Encoding.UTF8.GetBytes("{\"count\":1,\"event_counter\":2,\"history\":[{\"winner\":\"bob\",\"loser\":\"alice\"}]}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();

                DiscordBotServiceGetMatchHistoryWebRequest.Response response = request.Result;
                Assert.Equal(1, response.count);
                Assert.Equal("bob", Assert.Single(response.history).winner);
            }
            finally
            {
                service.Stop();
            }
        }
    }

    /// <summary>
    /// The reaction chat as a match's input step runs it for the keyboard player: keys Z, X, C and
    /// V are up, left, right and down.
    /// </summary>
    [Collection("Game")]
    public class OnlineReactionChatTests
    {
        private readonly GameFixture _fixture;

        public OnlineReactionChatTests(GameFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>One input step with the key just pressed (none for a step with no key), after dt seconds.</summary>
        private static void Step(InputManager input, int keyboardPad, Session session, float dt, params Keys[] keys)
        {
            typeof(InputManager).GetProperty("PreviousKeyboardState").SetValue(input, new KeyboardState());
            typeof(InputManager).GetProperty("KeyboardState").SetValue(input, new KeyboardState(keys));
            ReactionChat.Update(dt, keyboardPad, session);
        }

        [Fact]
        public void ChordSendsTheChosenMessageAndTimesOut()
        {
            InputManager input = _fixture.Game.InputMgr;
            int pad = (int)input.KeyboardPlayerIndex.Value;
            var session = new Session();
            var sent = new List<string>();
            ReactionChatHandler onMessage = (gamepad, message) => sent.Add(message);
            ReactionChat.EventReactionChatMessage += onMessage;
            try
            {
                Step(input, pad, session, 0.1f, Keys.Z);
                Assert.Equal(5, ReactionChat.GetCurrentChatOptions().Count);
                Step(input, pad, session, 0.1f, Keys.C);
                Assert.Equal(new[] { "13" }, sent);
                Assert.Empty(ReactionChat.GetCurrentChatOptions());

                Step(input, pad, session, 0.1f, Keys.X);
                Step(input, pad, session, 6f);
                Assert.Empty(ReactionChat.GetCurrentChatOptions());
                Step(input, pad, session, 0.1f, Keys.C);
                Assert.Single(sent);
            }
            finally
            {
                ReactionChat.EventReactionChatMessage -= onMessage;
                Step(input, pad, session, 6f);
            }
        }

        /// <summary>
        /// A reaction chat that reaches the lobby a match runs on shows in the match's chat log,
        /// from the sender and from an ally, but not from an opponent.
        /// </summary>
        [Fact]
        public void AReactionChatShowsInTheChatLogOfTheSendersTeam()
        {
            _fixture.Game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            string seed = "reaction chat";
            Session session = WorldGenOrganic.GenerateRandomWorld(seed, new SessionDescription(0, seed, Session.DEFAULT_DECK_SIZE));
            int team = session.World.Factions[0].Team;
            session.World.Factions[0].Alive = true;
            PlayerGroup.Active.Reset();
            PlayerGroup.Active.Players.Add(new Player { Identity = PlayerId.Player(NetPlayerId.Offline(1), "alice"), Local = true, ArmyIndex = 0, Team = team });
            PlayerGroup.Active.Players.Add(new Player { Identity = PlayerId.Player(NetPlayerId.Offline(2), "bob"), ArmyIndex = 1, Team = team });
            PlayerGroup.Active.Players.Add(new Player { Identity = PlayerId.Player(NetPlayerId.Offline(3), "carol"), ArmyIndex = 2, Team = team + 1 });
            IGameState state = _fixture.Game.GameStateMgr.CurrentState;
            var shell = (GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state);
            var lobby = new OnlineLobby(_fixture.Game);
            var log = new WidgetChatLog(shell.MenuScreen, session, lobby);
            var messages = (IList)typeof(WidgetChatLog).GetField("_messages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log);
            MethodInfo receive = typeof(OnlineLobby).GetMethod("OnPlayerRequestReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(NetPlayerId), typeof(LobbyId), typeof(string) }, null);
            Func<int, string> sender = index => (string)messages[index].GetType().GetField("SenderName").GetValue(messages[index]);
            try
            {
                receive.Invoke(lobby, new object[] { NetPlayerId.Offline(3), lobby.GetLobbyId(), "0@x:13" });
                Assert.Empty(messages);
                receive.Invoke(lobby, new object[] { NetPlayerId.Offline(2), lobby.GetLobbyId(), "0@x:13" });
                receive.Invoke(lobby, new object[] { NetPlayerId.Offline(1), lobby.GetLobbyId(), "0@x:11" });
                Assert.Equal(new[] { "[TEAM]You: ", "[TEAM]bob: " }, new[] { sender(0), sender(1) });
            }
            finally
            {
                PlayerGroup.Active.Reset();
            }
        }
    }

    /// <summary>
    /// The menu world that runs behind a lobby, with the lobby's players in the player group.
    /// </summary>
    [Collection("Game")]
    public class OnlineMenuWorldTests
    {
        private readonly GameWrapper _game;

        public OnlineMenuWorldTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        /// <summary>
        /// The menu world's session sends no input of the lobby's local player to the other: that
        /// side's match, once started, would take it for the player's army's input at that frame.
        /// </summary>
        [Fact]
        public void TheMenuWorldSendsNoInputToTheLobbysOtherPlayer()
        {
            object shell = typeof(GameWrapper).GetProperty("StateShell", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_game);
            var menuWorld = (SessionGameManager)shell.GetType().GetField("_sessionManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(shell);
            var outgoing = (Dictionary<NetPlayerId, List<object>>)typeof(GameClient).GetField("_outgoing", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameClient.Use);
            PlayerGroup.Active.Reset();
            PlayerGroup.Active.Players.Add(new Player { Identity = PlayerId.Player(NetPlayerId.Offline(1), "alice"), Local = true });
            PlayerGroup.Active.Players.Add(new Player { Identity = PlayerId.Player(NetPlayerId.Offline(2), "bob") });
            try
            {
                for (int frame = 0; frame < 3; frame++)
                {
                    menuWorld.Update(new GameTime());
                }
                List<object> toBob;
                Assert.False(outgoing.TryGetValue(NetPlayerId.Offline(2), out toBob) && toBob.Any(message => message is Messages.MsgGameInput || message is Messages.MsgGameInputWithHash));
            }
            finally
            {
                PlayerGroup.Active.Reset();
            }
        }
    }

    /// <summary>
    /// The unranked lobby list as the main menu opens it with the lobbies the service found.
    /// </summary>
    [Collection("Game")]
    public class OnlineLobbyListTests
    {
        private readonly GameWrapper _game;

        public OnlineLobbyListTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        /// <summary>
        /// The rows, column headings, filters and notes stand inside the list's panel, and the
        /// panel on the screen, each with room of its own.
        /// </summary>
        [Fact]
        public void TheLobbyListStandsInsideItsPanelOnTheScreen()
        {
            _game.RunFrames(30);
            IGameState state = _game.GameStateMgr.CurrentState;
            var shell = (GUIShell)state.GetType().GetProperty("GUIManager").GetValue(state);
            var screen = new ScreenFindMatch(shell, new OfflineLobby(_game)) { SuppressNextRefreshOnShown = true };
            var lobbies = new List<LobbyDescription>();
            foreach (string owner in new[] { "alice", "bob" })
            {
                lobbies.Add(new LobbyDescription { Name = owner, PlayerSlotsAvailable = 1, WorldDescription = new SessionDescription(0, owner, 6) });
            }
            shell.Push(screen);
            try
            {
                screen.OnLobbyList(this, new LobbyListArgs { Lobbies = lobbies });
                _game.RunFrames(120);

                var panel = (Group)typeof(ScreenFindMatch).GetField("_contents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
                Assert.Contains(panel.mlChildren, part => part is ListView list && list.Rows.Count == 2);
                Assert.True(new Rectangle(0, 0, screen.Screen.Width, screen.Screen.Height).Contains(panel.LayoutRect));
                foreach (Widget part in panel.mlChildren.Where(part => part.Visible && !(part is Image)))
                {
                    Assert.True(part.LayoutRect.Width > 0 && part.LayoutRect.Height > 0 && panel.LayoutRect.Contains(part.LayoutRect), part.GetType().Name + " at " + part.LayoutRect);
                }
            }
            finally
            {
                shell.PopPopup(screen);
            }
        }

        /// <summary>
        /// The list draws its chosen row with its style's selected-row frame over its panel: the
        /// frame is not the panel's grey, so the chosen row is seen.
        /// </summary>
        [Fact]
        public void TheChosenLobbyRowIsDrawnApartFromThePanel()
        {
            _game.RunFrames(30);
            var screen = new ScreenFindMatch(_game.Shell(), new OfflineLobby(_game));
            var list = (ListView)typeof(ScreenFindMatch).GetField("_lobbyList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
            var panel = (DataTexture)typeof(ScreenFindMatch).GetField("_backgroundTex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen);
            Func<Texture2D, Color> middle = texture =>
            {
                var texels = new Color[texture.Width * texture.Height];
                texture.GetData(texels);
                return texels[texels.Length / 2];
            };
            Assert.NotEqual(middle(panel.Get().Texture), middle(list.Style.SelectedCellFrame));
        }
    }
}

namespace Armada.Tests
{
    /// <summary>
    /// Two users through the Galaxy stand-in: this game and a second game process (OnlinePeer)
    /// meet in the tests' online folder.
    /// </summary>
    [Collection("Game")]
    public class OnlineLobbyTests
    {
        private readonly OnlineUser _user;

        public OnlineLobbyTests(GameFixture fixture)
        {
            _user = new OnlineUser(fixture.Game);
        }

        /// <summary>
        /// A lobby made with a password is not listed without it or with another one; the
        /// filters' password lists it, and Join takes the user into it beside its owner.
        /// </summary>
        [Fact]
        public void APasswordLobbyIsFoundOnlyWithItsPasswordAndJoined()
        {
            using (var owner = new OnlinePeer("bob"))
            {
                try
                {
                    _user.GoOnline(false);
                    owner.Tell("online");
                    owner.Await(_user, "done online");
                    owner.Tell("host secret");
                    var lobby = new LobbyId(ulong.Parse(owner.Await(_user, "lobby")));

                    Assert.DoesNotContain(_user.Find(""), l => l.Id == lobby);
                    Assert.DoesNotContain(_user.Find("other"), l => l.Id == lobby);
                    Assert.Contains(_user.Find("secret"), l => l.Id == lobby);
                    _user.Join(lobby);
                    Assert.Equal(new[] { "bob", _user.Me().Id.Name }.OrderBy(n => n), LobbyManager.Use.CustomLobbyModel.LobbyInfo.Players.Select(p => p.Id.Name).OrderBy(n => n));
                }
                finally
                {
                    _user.Leave();
                }
            }
        }

        /// <summary>
        /// Launched with "+connect_lobby" naming no lobby, the game shows the error and leaves the
        /// user at the main menu; naming the owner's lobby, it takes the user into it.
        /// </summary>
        [Fact]
        public void ConnectLobbyAtStartJoinsThatLobbyAndAnUnknownIdLeavesTheMainMenu()
        {
            using (var owner = new OnlinePeer("bob"))
            {
                try
                {
                    owner.Tell("online");
                    owner.Tell("host");
                    var lobby = new LobbyId(ulong.Parse(owner.Await(_user, "lobby")));

                    _user.StartConnectingTo(new LobbyId(lobby.Handle + 1000));
                    Func<Panel> top = () => _user.Menus?.TopMostPopup;
                    _user.RunUntil(() => top() is ScreenMessage<GUIShell> message && !(message is ScreenMessageEvent<GUIShell, EventArgsLobbyEntered>), "the error", 30);
                    Assert.Equal(ArmadaData.Localization.Get(ArmadaData.LocString.LobbyEnteredResponse_LobbyDoesNotExist), ((ScreenMessage<GUIShell>)top()).Contents.Text);
                    typeof(ScreenMessage<GUIShell>).GetMethod("Confirm", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(top(), null);
                    _user.RunUntil(() => top() is ScreenMainMenu, "the main menu", 10);

                    _user.StartConnectingTo(lobby);
                    _user.RunUntil(() => LobbyManager.Use.CustomLobbyModel?.LobbyInfo.Players.Count == 2, "joining the lobby");
                    Assert.Equal(new[] { "bob", Party.PrimaryLocalPlayer.Name }.OrderBy(n => n), LobbyManager.Use.CustomLobbyModel.LobbyInfo.Players.Select(p => p.Id.Name).OrderBy(n => n));
                }
                finally
                {
                    _user.Leave();
                }
            }
        }

        /// <summary>
        /// The user in the lobby quits from the main menu: the game exits, leaving the lobby and
        /// shutting the platform down, before its process ends.
        /// </summary>
        [Fact]
        public void QuitLeavesTheLobbyAndShutsThePlatformDown()
        {
            using (var member = new OnlinePeer("bob"))
            {
                try
                {
                    _user.GoOnline(false);
                    LobbyId lobby = _user.Host("", ArmadaData.Entities.WorldGenData.TeamConfig.FFA_2P);
                    member.Tell("online");
                    member.Tell("join " + lobby.Handle);
                    member.Await(_user, "done join");
                    _user.RunUntil(() => LobbyManager.Use.CustomLobbyModel.LobbyInfo.Players.Count == 2, "the member arriving");

                    member.Tell("quit");
                    Assert.Equal("False", member.Await(_user, "quit signed in", 30));
                    // The member's process still runs, so only its own leaving takes it out of the lobby.
                    _user.RunUntil(() => LobbyManager.Use.CustomLobbyModel.LobbyInfo.Players.Count == 1, "the member leaving", 10);
                }
                finally
                {
                    _user.Leave();
                }
            }
        }

        /// <summary>
        /// A custom match between this game and the lobby's owner in another: both ready up, the
        /// match runs in lockstep until this side surrenders, and both end with the same winner
        /// and loser and the same inputs applied at the same frames.
        /// </summary>
        [Fact]
        public void ACustomMatchRunsInLockstepToTheSameResultOnBoth()
        {
            using (var owner = new OnlinePeer("bob"))
            {
                try
                {
                    _user.GoOnline(false);
                    owner.Tell("online");
                    owner.Await(_user, "done online");
                    owner.Tell("host");
                    _user.Join(new LobbyId(ulong.Parse(owner.Await(_user, "lobby"))));
                    owner.Tell("commander");
                    owner.Await(_user, "done commander");
                    _user.TakeCommander();
                    owner.Tell("army");
                    owner.Tell("wait");
                    _user.ChooseArmy();
                    SessionGameManager match = _user.AwaitMatch();
                    _user.RunUntil(() => match.GetTimeStamp() > 120, "the match running");
                    _user.Surrender();
                    _user.RunUntil(() => match.GetHistory().Results != null, "the match ending");

                    int winner = Assert.Single(match.Session.Results.GetWinners());
                    Assert.False(match.Session.Results.FactionResults[winner].Faction.IsLocal);
                    Assert.Equal(OnlineUser.Outcome(match), owner.Await(_user, "outcome"));
                }
                finally
                {
                    _user.Leave();
                }
            }
        }

        /// <summary>
        /// In a three-way match with the lobby's owner and a bot, this side surrenders: its
        /// faction falls while the other human's lives, so the match goes on in the observer view.
        /// </summary>
        [Fact]
        public void AHumanWhoseFactionFallsWhileAnotherHumanLivesBecomesAnObserver()
        {
            using (var owner = new OnlinePeer("bob"))
            {
                try
                {
                    _user.GoOnline(false);
                    owner.Tell("online");
                    owner.Await(_user, "done online");
                    owner.Tell("host  FFA_3P");
                    _user.Join(new LobbyId(ulong.Parse(owner.Await(_user, "lobby"))));
                    owner.Tell("bot");
                    owner.Tell("commander");
                    owner.Await(_user, "done commander");
                    _user.TakeCommander();
                    owner.Tell("army");
                    _user.ChooseArmy();
                    SessionGameManager match = _user.AwaitMatch();
                    _user.RunUntil(() => match.GetTimeStamp() > 120, "the match running");
                    Assert.False(_user.Observing);
                    _user.Surrender();
                    _user.RunUntil(() => _user.Observing, "the observer view", 30);
                    Assert.Null(match.Session.Results);
                }
                finally
                {
                    _user.Leave();
                }
            }
        }

        /// <summary>
        /// Arena: both users search and are matched into a ranked lobby; the opponent surrenders,
        /// and this side's win is recorded once: one ranked win more and a higher streak.
        /// </summary>
        [Fact]
        public void AnArenaWinChangesTheWinnersRatingOnce()
        {
            using (var opponent = new OnlinePeer("bob"))
            {
                try
                {
                    Func<int> wins = () => { int won; PlatformStats.Use.GetStat(PlatformStats.StatType.ranked_games_won, out won); return won; };
                    opponent.Tell("arena");
                    _user.SearchArena();
                    int streak = MatchmakingStats.Use.CurrentStreak;
                    int won = wins();
                    _user.RunUntil(() => LobbyManager.Use.ArenaMatchmakingModel.IsMatched, "being matched", 120);
                    opponent.Tell("commander");
                    opponent.Await(_user, "done commander");
                    _user.TakeCommander();
                    opponent.Tell("army");
                    opponent.Tell("surrender");
                    opponent.Tell("wait");
                    _user.ChooseArmy();
                    SessionGameManager match = _user.AwaitMatch();
                    _user.RunUntil(() => match.GetHistory().Results != null, "the match ending");
                    opponent.Await(_user, "outcome");
                    _user.RunUntil(() => wins() > won, "the win being recorded", 30);
                    var more = System.Diagnostics.Stopwatch.StartNew();
                    _user.RunUntil(() => more.Elapsed > TimeSpan.FromSeconds(3), "a while after");

                    Assert.Equal(won + 1, wins());
                    Assert.True(MatchmakingStats.Use.CurrentStreak > streak);
                }
                finally
                {
                    _user.Leave();
                }
            }
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Armada.Network;
using Armada.SessionUtil;
using ArmadaData;
using ArmadaData.Entities;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using Xunit;

namespace Armada.Tests
{
    /// <summary>
    /// One user of the online tests, in the tests' game or in a second game process (Main): each
    /// step calls what the menus and the lobby view call when the user chooses it, and the game
    /// runs its frames meanwhile.
    /// </summary>
    public sealed class OnlineUser
    {
        public readonly GameWrapper Game;

        public LobbyInterface Lobby { get; private set; }

        public OnlineUser(GameWrapper game)
        {
            Game = game;
        }

        private static CustomLobbyController Controller
        {
            get { return LobbyManager.Use.CustomLobbyController; }
        }

        private object Shell
        {
            get { return typeof(GameWrapper).GetProperty("StateShell", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game); }
        }

        /// <summary>The menus' screens, or null while the shell is stopped.</summary>
        public GUIShell Menus
        {
            get { return (GUIShell)Shell.GetType().GetProperty("GUIManager").GetValue(Shell); }
        }

        /// <summary>The running match, or null outside one.</summary>
        public SessionGameManager Match
        {
            get
            {
                object state = Game.GameStateMgr.CurrentState;
                return state == null || state.GetType().Name != "GameStateGame" ? null : (SessionGameManager)state.GetType().GetField("_sessionManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(state);
            }
        }

        /// <summary>Whether the match shows the observer view.</summary>
        public bool Observing
        {
            get { return (bool)Game.GameStateMgr.CurrentState.GetType().GetField("_isObserver", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game.GameStateMgr.CurrentState); }
        }

        /// <summary>Runs the game's frames until done holds; fails after the given seconds.</summary>
        public void RunUntil(Func<bool> done, string what, int seconds = 90)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds))
                {
                    LobbyInfo? lobby = LobbyManager.Use.CustomLobbyModel?.LobbyInfo;
                    throw new TimeoutException(Party.PrimaryLocalPlayer.Name + ": " + what + (lobby == null ? "" : "; lobby " + lobby.Value.MatchProgress + ": " + string.Join(", ", lobby.Value.Players.Select(p => p.Id.Name + " " + p.PlayerType + " " + p.State + " faction " + p.Faction + " deck " + p.Deck.Count))));
                }
                Game.RunOneFrame();
            }
        }

        /// <summary>
        /// Multiplayer → Unranked (or Arena): the user in charge goes online with the platform's
        /// user, as ScreenMainMenu does, and the online lobby interface is set.
        /// </summary>
        public void GoOnline(bool arena)
        {
            Game.SetPlayerInCharge(PlayerIndex.One);
            OptionsData.Active.Other.AutosaveReplays = false;
            Party.Member member = Party.Active.Members.Single(m => m.Local);
            User user = PlatformManager.Use.GetLocalUser(member.Id.NetId);
            PlatformManager.TryEnterOnlineResult result = null;
            PlatformManager.Use.TryEnterOnline(user, r => result = r);
            RunUntil(() => result != null, "going online");
            Assert.True(result.Success);
            PlatformManager.Use.BeginServiceUsage();
            member.Id = PlayerId.Player(NetPlayerId.Online(user.OnlineHandle), user.Name);
            if (arena)
            {
                bool fetched = false;
                PlatformStats.Use.StatsRefreshed.ListenOnce((sender, args) => fetched = args.Success);
                MatchmakingStats.Use.Start();
                RunUntil(() => fetched, "fetching the stats");
            }
            Lobby = (LobbyInterface)Shell.GetType().GetMethod("SetNetInterface").Invoke(Shell, new object[] { LobbyInterfaceTypes.Online, arena });
        }

        /// <summary>Multiplayer → Arena, then Play in the Arena view (ArenaMatchmakingView.OnPlayHint): the search for an opponent starts.</summary>
        public void SearchArena()
        {
            GoOnline(true);
            var gui = Menus;
            var view = new ArenaMatchmakingView(gui, LobbyManager.Use.ArenaMatchmakingModel, Lobby);
            gui.Push(view);
            typeof(ArenaMatchmakingView).GetMethod("OnPlayHint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(view, new object[] { null, 0 });
        }

        /// <summary>
        /// The menus start as when the game is launched with "+connect_lobby id": Main.Start hands
        /// the id through GameWrapper to the shell, and the shell's Start joins that lobby.
        /// </summary>
        public void StartConnectingTo(LobbyId lobby)
        {
            Shell.GetType().GetField("_connectLobbyId", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Shell, lobby);
            Game.GameStateMgr.SwitchState((NuclearWinter.GameFlow.IGameState)Shell);
        }

        /// <summary>Quit on the main menu that Space on the splash opens, then Yes (ScreenMainMenu.OnQuitPressed): the game exits when it next draws.</summary>
        public void Quit()
        {
            GUIShell gui = Menus;
            var menu = new ScreenMainMenu(gui);
            gui.Push(menu);
            typeof(ScreenMainMenu).GetMethod("OnQuitPressed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { null });
            typeof(ScreenMessage<GUIShell>).GetMethod("Confirm", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(gui.TopMostPopup, null);
        }

        /// <summary>Create Match (ScreenFindMatch.CreateMatch): a public custom lobby on a random world of the team config.</summary>
        public LobbyId Host(string password, WorldGenData.TeamConfig teams)
        {
            Controller.SubscribeToNetworkEvents(Lobby);
            var world = new SessionDescription(new SessionDescription.WorldGenDescription { MissionType = teams }.GetCode(), "online", Session.DEFAULT_DECK_SIZE);
            Lobby.CreateCustomLobby(Party.PrimaryLocalPlayer, new MatchOptions
            {
                Accessibility = MatchAccessibility.Public,
                LobbyType = LobbyType.Custom,
                LobbyPassword = password,
                OwnerRole = LobbyOwnerRole.Player,
                World = world,
                WorldSeed = "online",
            });
            RunUntil(() => Me() != null, "creating the lobby");
            return Lobby.GetLobbyId();
        }

        /// <summary>The lobby list as ScreenFindMatch asks for it, with the filters' password.</summary>
        public List<LobbyDescription> Find(string password)
        {
            List<LobbyDescription> found = null;
            Lobby.EventLobbyListUpdated.ListenOnce((sender, args) => found = args.Lobbies);
            Lobby.RequestGameLobbies(new FilterMatchOptions
            {
                LobbyType = LobbyType.Custom,
                PlayOrSpectate = FilterMatchOptions.PlayOrSpectateType.Both,
                Region = FilterMatchOptions.RegionType.Worldwide,
                FriendsOnly = FilterMatchOptions.FriendsOnlyType.No,
                Password = password,
            });
            RunUntil(() => found != null, "listing lobbies");
            return found;
        }

        /// <summary>Join on a listed lobby (ScreenFindMatch.JoinLobby): the shell joins it and the user appears in it.</summary>
        public void Join(LobbyId lobby)
        {
            Controller.SubscribeToNetworkEvents(Lobby);
            Menus.JoinCustomLobby(lobby, Lobby, false);
            RunUntil(() => Me() != null, "joining the lobby");
        }

        /// <summary>The local user's entry in the lobby, once the lobby holds it.</summary>
        public PlayerInfo Me()
        {
            return LobbyManager.Use.CustomLobbyModel.LobbyInfo.Players.FirstOrDefault(p => p.Id == Party.PrimaryLocalPlayer);
        }

        /// <summary>
        /// Adds a bot to the lobby's next free slot and steps it through its commander and
        /// personality to Ready with a random army, as the owner's slot popup (LobbyPopupPlayerInfo) does.
        /// </summary>
        public void AddBot()
        {
            CustomLobbyModel model = LobbyManager.Use.CustomLobbyModel;
            Controller.AddBot(model.GetRandomAvailableFaction(null), 1, 1, model.GetNextAvailablePlayerSlot());
            Func<PlayerInfo> bot = () => model.LobbyInfo.Players.FirstOrDefault(p => p.NetworkType == NetworkTypes.Bot);
            RunUntil(() => bot() != null, "adding a bot");
            Controller.RequestSetPlayerState(bot().Id, PlayerLobbyState.ChoosingPersonality);
            RunUntil(() => bot().State == PlayerLobbyState.ChoosingPersonality, "the bot's commander");
            var options = GameUtils.DeterminePlayerDeckOptions(model.LobbyInfo.WorldDescription, bot());
            int size = Math.Min(options.Count(), model.LobbyInfo.WorldDescription.DeckSize);
            Controller.RequestSetDeck(bot().Id, GameUtils.CreateRandomDeck(new NetRandom(bot().Faction), options, size, 1, size));
            Controller.RequestSetPlayerState(bot().Id, PlayerLobbyState.Ready);
            RunUntil(() => bot().State == PlayerLobbyState.Ready, "the bot's army");
        }

        /// <summary>
        /// Once the lobby is full, picks a commander no one else holds (LobbyPopupPlayerInfo) and
        /// confirms it (CustomLobbyView).
        /// </summary>
        public void TakeCommander()
        {
            CustomLobbyModel model = LobbyManager.Use.CustomLobbyModel;
            RunUntil(() => model.GetNonSpectators().Count == model.LobbyInfo.WorldDescription.NumMapSlots(), "the lobby filling");
            // The owner refuses a commander that someone took meanwhile, so the user picks the next free one again.
            Stopwatch picked = null;
            RunUntil(() => {
                if (model.IsValidStateChange(Me(), PlayerLobbyState.ChoosingDeck))
                    return true;
                if (picked == null || picked.Elapsed > TimeSpan.FromSeconds(2))
                {
                    Controller.RequestSetFaction(Me().Id, model.GetNextAvailableFaction(Me().Faction));
                    picked = Stopwatch.StartNew();
                }
                return false;
            }, "a free commander");
            Controller.RequestSetPlayerState(Me().Id, PlayerLobbyState.ChoosingDeck);
            RunUntil(() => Me().State >= PlayerLobbyState.ChoosingDeck || model.LobbyInfo.MatchProgress >= MatchProgress.MP_ChoosingDecks, "taking a commander");
        }

        /// <summary>Once everyone has a commander: Random army and Let's go (LobbyPopupDeckOptions).</summary>
        public void ChooseArmy()
        {
            CustomLobbyModel model = LobbyManager.Use.CustomLobbyModel;
            RunUntil(() => model.LobbyInfo.MatchProgress >= MatchProgress.MP_ChoosingDecks, "everyone taking a commander");
            SessionDescription world = model.LobbyInfo.WorldDescription;
            var options = GameUtils.DeterminePlayerDeckOptions(world, Me());
            int size = Math.Min(options.Count(), world.DeckSize);
            Controller.RequestSetDeck(Me().Id, GameUtils.CreateRandomDeck(new NetRandom(Me().Faction), options, size, 1, size));
            Controller.RequestSetPlayerState(Me().Id, PlayerLobbyState.Ready);
        }

        /// <summary>Runs the match until its session has started.</summary>
        public SessionGameManager AwaitMatch()
        {
            RunUntil(() => Match != null && Match.Session != null && Match.Session.GetAcceptInput(), "the match starting");
            return Match;
        }

        /// <summary>Surrender in the pause menu.</summary>
        public void Surrender()
        {
            PlayerGroup.Active.LocalPlayer.GetFaction(Match.Session).FactionInputController.Surrender();
        }

        /// <summary>Leaves the lobbies and the match, back to the menus with no one in charge, as other tests expect the game.</summary>
        public void Leave()
        {
            // The lobby's view closes with the lobby, so the shell finds none when the service's end reaches it.
            GUIShell menus = Menus;
            foreach (CustomLobbyView view in menus?.PopupStack.OfType<CustomLobbyView>().ToList() ?? new List<CustomLobbyView>())
                menus.PopPopup(view);
            LobbyManager.Use.LeaveAllLobbies();
            LobbyManager.Use.ClearLobbyInterface();
            PlatformManager.Use.EndServiceUsage();
            if (Game.GameStateMgr.CurrentState != Shell)
            {
                Game.GameStateMgr.SwitchState((NuclearWinter.GameFlow.IGameState)Shell);
                RunUntil(() => Game.GameStateMgr.CurrentState == Shell && Menus != null, "returning to the menus");
            }
            PlayerGroup.Active.Reset();
            Party.Active.Clear();
        }

        /// <summary>
        /// What both sides of a lockstep match must agree on: the winners and losers, and every
        /// input of every player up to the surrender that ended it, at the frame it was applied,
        /// as the replay that the match saved at its end (LastReplay.xml) holds them.
        /// </summary>
        public static string Outcome(SessionManager match)
        {
            GameResult results = match.Session.Results;
            var inputs = SessionIO.LoadReplay("replays/LastReplay.xml").History.Events.Select(e => new { e.PlayerIndex, Event = (FrameEvent.FrameEventInput)e.Event }).ToList();
            uint end = inputs.Where(i => i.Event.GameInput.GetAction(Input.ActionType.eSurrender)).Min(i => i.Event.TimeStamp);
            var options = new JsonSerializerOptions { IncludeFields = true };
            string played = string.Join("\n", inputs.Where(i => i.Event.TimeStamp <= end).OrderBy(i => i.Event.TimeStamp).ThenBy(i => i.PlayerIndex)
                .Select(i => i.Event.TimeStamp + " " + i.PlayerIndex + " " + JsonSerializer.Serialize(i.Event.GameInput, options)));
            return "winners " + string.Join(",", results.GetWinners()) + " losers " + string.Join(",", results.GetLosers()) + " inputs until " + end + " " + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(played)));
        }

        /// <summary>
        /// The second user: a game process of its own that the test runs by lines on its input
        /// ("online", "arena", "host [password] [teams]", "join id", "bot", "commander", "army", "surrender", "wait", "quit") and that answers on
        /// its output ("done command", "lobby id", "outcome ...", "quit signed in ...", "error ..."). It stops when its input closes.
        /// </summary>
        public static int Main(string[] args)
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            DebugTools.Init();
            var output = Console.Out;
            Console.SetOut(TextWriter.Null);
            var lines = new BlockingCollection<string>();
            new Thread(() => {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                    lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            using (var game = new GameWrapper(LobbyId.Nil, g => { }))
            {
                bool menuStarted = false;
                game.SessionStartedEvent.ListenOnce((sender, manager) => menuStarted = true);
                var user = new OnlineUser(game);
                user.RunUntil(() => menuStarted, "the menu world starting");
                try
                {
                    while (!lines.IsCompleted)
                    {
                        string line;
                        if (!lines.TryTake(out line, 10))
                        {
                            game.RunOneFrame();
                            continue;
                        }
                        string[] words = line.Split(' ');
                        switch (words[0])
                        {
                            case "online":
                                user.GoOnline(false);
                                break;
                            case "arena":
                                user.SearchArena();
                                break;
                            case "surrender":
                                SessionGameManager match = user.AwaitMatch();
                                user.RunUntil(() => match.GetTimeStamp() > 120, "the match running");
                                user.Surrender();
                                break;
                            case "host":
                                LobbyId lobby = user.Host(words.Length > 1 ? words[1] : "", words.Length > 2 ? Enum.Parse<WorldGenData.TeamConfig>(words[2]) : WorldGenData.TeamConfig.FFA_2P);
                                output.WriteLine("lobby " + lobby.Handle);
                                break;
                            case "join":
                                user.Join(new LobbyId(ulong.Parse(words[1])));
                                break;
                            case "bot":
                                user.AddBot();
                                break;
                            case "commander":
                                user.TakeCommander();
                                break;
                            case "army":
                                user.ChooseArmy();
                                break;
                            case "quit":
                                // The game's own loop runs, as Main.Start runs it, until the game exits; the peer then answers and waits for its input to close.
                                user.Quit();
                                game.Run();
                                output.WriteLine("quit signed in " + Galaxy.Api.GalaxyInstance.User().SignedIn());
                                output.Flush();
                                lines.GetConsumingEnumerable().Count();
                                return 0;
                            case "wait":
                                user.AwaitMatch();
                                user.RunUntil(() => user.Match == null || user.Match.GetHistory().Results != null, "the match ending", 180);
                                output.WriteLine(user.Match == null ? "left" : "outcome " + Outcome(user.Match));
                                break;
                        }
                        output.WriteLine("done " + words[0]);
                        output.Flush();
                    }
                }
                catch (Exception e)
                {
                    output.WriteLine("error " + e.ToString().Replace('\n', ' '));
                    output.Flush();
                    return 1;
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// The second user's game process (OnlineUser.Main), with a save folder of its own and the
    /// tests' online folder; ended, whatever happens, when disposed.
    /// </summary>
    public sealed class OnlinePeer : IDisposable
    {
        private readonly Process _process;
        private readonly BlockingCollection<string> _answers = new BlockingCollection<string>();
        private readonly string _userFolder = Path.Combine(Path.GetTempPath(), "armadapeer-" + Guid.NewGuid().ToString("N"));

        public OnlinePeer(string name)
        {
            Directory.CreateDirectory(_userFolder);
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add("exec");
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Armada.Tests.dll"));
            start.Environment["XDG_CONFIG_HOME"] = _userFolder;
            start.Environment["ARMADA_ONLINE_USER"] = name;
            start.Environment["LP_NUM_THREADS"] = "2";
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) => {
                if (e.Data != null)
                    _answers.Add(e.Data);
            };
            _process.BeginOutputReadLine();
        }

        /// <summary>Sends a line to the peer.</summary>
        public void Tell(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>The peer's next answer that starts with the word, running this side's game meanwhile; an error fails.</summary>
        public string Await(OnlineUser user, string word, int seconds = 120)
        {
            string found = null;
            user.RunUntil(() => {
                string answer;
                while (found == null && _answers.TryTake(out answer))
                {
                    Assert.False(answer.StartsWith("error"), answer);
                    if (answer.StartsWith(word))
                        found = answer.Substring(word.Length).Trim();
                }
                Assert.False(found == null && _process.HasExited, "The peer stopped.");
                return found != null;
            }, "the peer's " + word, seconds);
            return found;
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                    _process.Kill(true);
                _process.WaitForExit(10000);
            }
            finally
            {
                _process.Dispose();
                Directory.Delete(_userFolder, true);
            }
        }
    }
}

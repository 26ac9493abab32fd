using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Armada.GUI.Widgets;
using Armada.Network;
using Armada.SessionUtil;
using ArmadaData;
using ArmadaData.Entities;
using Microsoft.Xna.Framework;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Xunit;

namespace Armada.Tests
{
    /// <summary>
    /// The help screens, the platform services (achievements, leaderboards), the developer
    /// console and the background jobs (desync capture, loading indicator), on the running game.
    /// </summary>
    [Collection("Game")]
    public class ServiceTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        private readonly GameWrapper _game;

        public ServiceTests(GameFixture fixture)
        {
            _game = fixture.Game;
        }

        private static IEnumerable<Widget> Descendants(Widget widget)
        {
            yield return widget;
            foreach (Widget child in (widget as Group)?.mlChildren ?? new List<Widget>())
            {
                foreach (Widget descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }

        private static List<string> Labels(Widget root)
        {
            return Descendants(root).OfType<Label>().Select(label => label.Text).ToList();
        }

        /// <summary>Pushes a screen as its menu entry does, lets it show, and reads its labels.</summary>
        private List<string> Open(Panel screen)
        {
            GUIShell shell = _game.Shell();
            shell.Push(screen);
            _game.RunFrames(2);
            try
            {
                return Labels(screen);
            }
            finally
            {
                shell.PopPopup(screen);
            }
        }

        /// <summary>
        /// Gameplay Help's How to Play, Keyboard and Gamepad Controls and Unit Help, Extras'
        /// Credits and the Arena's first-visit help each open with their entries; the arena help
        /// is shown once.
        /// </summary>
        [Fact]
        public void EachHelpScreenOpensFromItsEntryWithItsEntries()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            GUIShell shell = _game.Shell();

            Assert.Superset(new HashSet<string> { "HTP_First", "HTP_Second", "HTP_Third", "HTP_Fourth", "HTP_Fifth" }, Open(new ScreenHowToPlay(shell, true)).ToHashSet());
            foreach (UIControlMode mode in new[] { UIControlMode.KeyboardMouse, UIControlMode.Gamepad })
            {
                Assert.Superset(new HashSet<string> { "Help_Move", "HELP_RallyTitle", "HELP_AttackMoveTitle" }, Open(new ScreenHelp(shell, true, () => { }, mode)).ToHashSet());
            }
            var warrens = new ScreenWarrens(shell, -1);
            List<string> unitHelp = Open(warrens);
            Assert.Contains("Help_UnitCost", unitHelp);
            Assert.Contains(StructureData.GetData("warren_squirrel").LongName, unitHelp);
            Assert.True(Descendants(warrens).OfType<DeckSelectionPog>().Count() >= 6, "The unit help lists no deck.");
            var credits = new ScreenCredits(shell, false);
            Assert.Contains("Credits_ArtBy", Open(credits));
            Assert.True(((System.Collections.IList)typeof(ScreenCredits).GetField("_creditPanes", Private).GetValue(credits)).Count > 5);

            OptionsData.Active.Other.FirstTimeSeeingArena = true;
            Assert.Superset(new HashSet<string> { Localization.Format(ArmadaData.LocString.ArenaHelp_First, "6"), "ArenaHelp_Second", "ArenaHelp_Third", "ArenaHelp_Fourth" }, Open(new ScreenArenaHelp(shell)).ToHashSet());
            Assert.False(OptionsData.Active.Other.FirstTimeSeeingArena);
        }

        /// <summary>
        /// Typed into the console, "fire nointernet" raises the platform's service change and
        /// "door" unlocks every hub door, then locks them again.
        /// </summary>
        [Fact]
        public void TheConsoleFireAndDoorCommandsDoWhatTheyPrint()
        {
            var typed = (List<string>)typeof(DevConsole).GetField("_inputCommands", Private).GetValue(_game.DevConsole);
            var changes = new List<ServiceStateChangedEventArgs>();
            Armada.Utils.EventListener<ServiceStateChangedEventArgs>.EventDel listener = (sender, e) => changes.Add(e);
            var keys = (SaveData.SaveDataKey[])Enum.GetValues(typeof(SaveData.SaveDataKey));
            bool[] before = keys.Select(SaveData.IsUnlocked).ToArray();
            PlatformManager.Use.ServiceStateChange.Listen(listener);
            try
            {
                lock (typed)
                {
                    typed.Add("fire nointernet");
                    typed.Add("DOOR");
                }
                _game.RunFrames(2);
                Assert.Equal(ServiceState.NoInternet, Assert.Single(changes).State);
                Assert.All(keys, key => Assert.True(SaveData.IsUnlocked(key)));

                lock (typed)
                {
                    typed.Add("door");
                }
                _game.RunFrames(2);
                Assert.Equal(before, keys.Select(SaveData.IsUnlocked).ToArray());
            }
            finally
            {
                PlatformManager.Use.ServiceStateChange.StopListening(listener);
            }
        }

        /// <summary>
        /// A run uploaded to a mission's board, as a story win uploads it, is listed back with its
        /// time and food on Story Mode's Leaderboards screen.
        /// </summary>
        [Fact]
        public void AnUploadedRunIsListedOnTheLeaderboardsScreen()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            PlatformLeaderboard.UploadScore("BF_m01_Complete", 5000, new[] { 6150, 42 }, PlatformLeaderboard.UploadMethod.KeepBest);
            _game.RunFrames(5);
            GUIShell shell = _game.Shell();
            var screen = new ScreenLeaderboards(shell);
            shell.Push(screen);
            _game.RunFrames(10);
            try
            {
                object widget = typeof(ScreenLeaderboards).GetField("_leaderboard", Private).GetValue(screen);
                var scores = (ListView)typeof(StoryModeLeaderboardWidget).GetField("_scoresView", Private).GetValue(widget);
                ListViewRow row = Assert.Single(scores.Rows);
                Assert.Equal(new[] { "1", "1:01.50", "42" }, row.Cells.Take(3).Select(cell => cell.Text));
            }
            finally
            {
                shell.PopPopup(screen);
                ((StoryModeLeaderboardWidget)typeof(ScreenLeaderboards).GetField("_leaderboard", Private).GetValue(screen)).Dispose();
            }
        }

        /// <summary>
        /// Two runs uploaded to two missions' boards, the second before the first board's lookup
        /// has answered, each land on their own board.
        /// </summary>
        [Fact]
        public void RunsUploadedToTwoBoardsAtOnceEachLandOnTheirOwn()
        {
            PlatformLeaderboard.UploadScore("HR_m05_Complete", 5000, new[] { 6150, 42 }, PlatformLeaderboard.UploadMethod.KeepBest);
            PlatformLeaderboard.UploadScore("HR_m06_Complete", 7000, new[] { 8000, 17 }, PlatformLeaderboard.UploadMethod.KeepBest);
            _game.RunFrames(5);
            int? BoardScore(string board)
            {
                int? score = null;
                EventHandler<DownloadScoresEvent> scores = (sender, e) => score = Assert.Single(e.Entries).Score;
                PlatformLeaderboard.DownloadScoresHandler += scores;
                PlatformLeaderboard.FindLeaderboard(board, (found, failure) => PlatformLeaderboard.DownloadScores(found, PlatformLeaderboard.LBFilter.Global, 1, 11));
                _game.RunFramesUntil(() => score != null);
                PlatformLeaderboard.DownloadScoresHandler -= scores;
                return score;
            }
            Assert.Equal(5000, BoardScore("HR_m05_Complete"));
            Assert.Equal(7000, BoardScore("HR_m06_Complete"));
        }

        /// <summary>
        /// The Arena's leaderboard opened while the boards are still being looked up takes the
        /// filter change asked of it once they are found, and lists that board.
        /// </summary>
        [Fact]
        public void TheArenaLeaderboardOpenedBeforeItsBoardIsFoundChangesFilterOnceItIs()
        {
            PlatformLeaderboard.FindLeaderboards();
            var leaderboard = new ArenaLeaderboardWidget(_game.Shell().MenuScreen);
            try
            {
                _game.RunFramesUntil(() => PlatformLeaderboard.AllTimeLBId != null);
                leaderboard.ChangeLeaderboardFilter();
                _game.RunFramesUntil(() => !leaderboard.IsLoading);

                Assert.Equal(PlatformLeaderboard.LBFilter.Friends, leaderboard.CurrentLBFilter);
                var title = (ImageLabel)typeof(ArenaLeaderboardWidget).GetField("_leaderboardTitle", Private).GetValue(leaderboard);
                Assert.EndsWith(Localization.Get(PlatformLeaderboard.LBFilter.Friends), title.Text);
            }
            finally
            {
                leaderboard.OnDispose();
            }
        }

        /// <summary>
        /// A medium bot beaten in a two-player match with no cheats records the first arena
        /// checkpoint achievement, as the Galaxy stats read it back.
        /// </summary>
        [Fact]
        public void BeatingAMediumBotRecordsTheFirstArenaCheckpoint()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            OptionsData.Active.Other.AutosaveReplays = false;
            Assert.False(AchievementsManager.Use.IsAchievementUnlocked(AchievementsManager.AchievementType.ArenaCheckpoint1));
            string seed = "arena checkpoint";
            Session session = WorldGenOrganic.GenerateRandomWorld(seed, new SessionDescription(0, seed, Session.DEFAULT_DECK_SIZE));
            PlayerGroup.Active.Reset();
            Player.Create(PlayerId.Player(NetPlayerId.Offline(1), "player"), true, Player.Platform.PC, 0, 0, DataSet.Active.DefaultDeck.Clone(), 0, false).ArmyIndex = 0;
            Player.Create(PlayerId.Bot(5), false, Player.Platform.PC, 1, 0, DataSet.Active.DefaultDeck.Clone(), 1, false, true, PersonalityData.GetData("medium")).ArmyIndex = 1;
            session.PostLoad(_game, GameRules.Usage.Game);
            SessionManager match = StartMatch(session, 0u);
            try
            {
                for (int frame = 0; frame < 60; frame++)
                {
                    match.Update(new GameTime());
                }
                // The bot's faction falls, as when its gristmills are destroyed.
                match.Session.World.Factions[1].Die();
                for (int frame = 0; frame < 600 && match.Session.Results == null; frame++)
                {
                    match.Update(new GameTime());
                }
                Assert.Equal(new List<int> { 0 }, match.Session.Results.GetWinners());
                Assert.True(AchievementsManager.Use.IsAchievementUnlocked(AchievementsManager.AchievementType.ArenaCheckpoint1));
            }
            finally
            {
                match.Dispose();
                PlayerGroup.Active.Reset();
            }
        }

        private SessionManager StartMatch(Session session, uint inputDelay)
        {
            Type factory = typeof(SessionManager).Assembly.GetType("Armada.SessionUtil.SessionManagerFactory");
            return (SessionManager)factory.GetMethod("StartNewGameSession").Invoke(null, new object[] { _game, session, PlayerGroup.Active, 7, inputDelay, false, GameRules.Usage.Game, true });
        }

        /// <summary>
        /// When a remote player's input carries a state hash that differs from the local one, the
        /// match writes the session to desyncs/ in the user folder and ends as a desync.
        /// </summary>
        [Fact]
        public void AHashMismatchWritesADesyncFileAndEndsTheMatch()
        {
            _game.SetActiveDataSet(GameWrapper.DataSets.Multiplayer);
            OptionsData.Active.Other.AutosaveReplays = false;
            string folder = Path.Combine(FilesystemManager.CurrentFileystem.GetLocalSavePath(), "desyncs");
            string seed = "desync";
            Session session = WorldGenOrganic.GenerateRandomWorld(seed, new SessionDescription(0, seed, Session.DEFAULT_DECK_SIZE));
            PlayerGroup.Active.Reset();
            PlayerId remote = PlayerId.Player(NetPlayerId.Offline(2), "remote");
            Player.Create(PlayerId.Player(NetPlayerId.Offline(1), "player"), true, Player.Platform.PC, 0, 0, DataSet.Active.DefaultDeck.Clone(), 0, false).ArmyIndex = 0;
            Player.Create(remote, false, Player.Platform.PC, 1, 0, DataSet.Active.DefaultDeck.Clone(), 1, false).ArmyIndex = 1;
            session.PostLoad(_game, GameRules.Usage.Game);
            const uint inputDelay = 2;
            SessionManager match = StartMatch(session, inputDelay);
            // The game client hands each input packet to its listeners, the match among them.
            var received = (InputReceivedHandler)typeof(GameClient).GetField("EventInputReceived", Private).GetValue(GameClient.Use);
            try
            {
                // The first hash is checked on the frame after the input delay and ten more.
                for (uint frame = 0; frame <= inputDelay + 11; frame++)
                {
                    received(remote, 1, new FrameEvent.FrameEventInput(frame, new Input()), frame == inputDelay + 11 ? 12345 : 0);
                }
                for (int i = 0; i < 100 && match.Session.Results == null; i++)
                {
                    match.Update(new GameTime());
                }
                Assert.Equal((int)GameResult.WinState.DESYNC, match.Session.Results.WinningTeam);
                Assert.NotEmpty(Directory.GetFiles(folder, "desync*.xml"));
            }
            finally
            {
                match.Dispose();
                PlayerGroup.Active.Reset();
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Continue on the Story Mode menu shows the loading indicator while the hub loads, and
        /// the indicator goes once the hub has started.
        /// </summary>
        [Fact]
        public void TheLoadingIndicatorShowsWhileContinueLoadsTheHub()
        {
            IGameState shellState = _game.GameStateMgr.CurrentState;
            SaveData.SetActiveHub(SaveData.Hub.BELLAFIDE);
            PlayerId player = PlayerId.Player(NetPlayerId.Offline(1), "player");
            Party.Active.Add(new Party.Member(player, 0, true));
            // An indicator still fading from an earlier save is let finish first.
            for (int i = 0; i < 600 && _game.LoadingWidget.IsAnimating; i++)
            {
                _game.RunOneFrame();
            }
            var menu = new ScreenMainMenu(_game.Shell());
            typeof(ScreenMainMenu).GetMethod("OnContinuePressed", Private).Invoke(menu, new object[] { null });
            try
            {
                // The indicator fades in before the hub has started, and nothing hides it before then.
                for (int i = 0; i < 600 && _game.LoadingWidget.Opacity == 0f && _game.GameStateMgr.CurrentState.GetType().Name != "GameStateGame"; i++)
                {
                    _game.RunOneFrame();
                }
                Assert.True(_game.LoadingWidget.Opacity > 0f, "The loading indicator did not show while the hub loaded.");
                for (int i = 0; i < 1200 && _game.GameStateMgr.CurrentState.GetType().Name != "GameStateGame"; i++)
                {
                    _game.RunOneFrame();
                }
                Assert.Equal("GameStateGame", _game.GameStateMgr.CurrentState.GetType().Name);
                _game.RunFrames(30);
                Assert.Equal(0f, _game.LoadingWidget.Opacity);
            }
            finally
            {
                _game.GameStateMgr.SwitchState(shellState);
                for (int i = 0; i < 600 && (_game.GameStateMgr.CurrentState != shellState || _game.Shell() == null); i++)
                {
                    _game.RunOneFrame();
                }
                _game.RunFrames(10);
                PlayerGroup.Active.Reset();
                Party.Active.Remove(player);
            }
        }

        private static (int Op, string Json) ReadFrame(Stream stream)
        {
            var reader = new BinaryReader(stream);
            int op = reader.ReadInt32();
            return (op, Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32())));
        }

        /// <summary>
        /// The rich presence reaches the Discord client's local socket: the bridge introduces
        /// itself and, once the client is ready, sets the menus activity.
        /// </summary>
        [Fact]
        public void DiscordPresenceReachesTheClientsLocalSocket()
        {
            string folder = Path.Combine(Path.GetTempPath(), "discordtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string oldRuntime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", folder);
            var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            client.Bind(new UnixDomainSocketEndPoint(Path.Combine(folder, "discord-ipc-0")));
            client.Listen(1);
            var bridge = new DiscordGameBridge();
            try
            {
                bridge.Init();
                Task<Socket> accepted = client.AcceptAsync();
                Assert.True(accepted.Wait(TimeSpan.FromSeconds(20)), "The presence did not reach the socket.");
                using var stream = new NetworkStream(accepted.Result, true);
                stream.ReadTimeout = 20000;
                (int op, string handshake) = ReadFrame(stream);
                Assert.Equal(0, op);
                Assert.Contains("client_id", handshake);
                byte[] ready = Encoding.UTF8.GetBytes("{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1,\"config\":{},\"user\":{\"id\":\"1\",\"username\":\"u\"}}}");
                stream.Write(BitConverter.GetBytes(1).Concat(BitConverter.GetBytes(ready.Length)).Concat(ready).ToArray());
                (op, string activity) = ReadFrame(stream);
                Assert.Equal(1, op);
                Assert.Contains("SET_ACTIVITY", activity);
                Assert.Contains("In the menus", activity);
            }
            finally
            {
                ((IDisposable)typeof(DiscordGameBridge).GetField("_client", Private).GetValue(bridge))?.Dispose();
                client.Dispose();
                Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", oldRuntime);
                Directory.Delete(folder, true);
            }
        }
    }
}

/*
 * Hosts the game's main loop on top of NuclearGame. The constructor brings up platform services,
 * options and the screen mode, Initialize builds the state shell, and LoadContent builds the core,
 * single-player and multiplayer data sets from XML folders, with core cloned into the other two.
 * Each frame starts in Draw, which checks the graphics device; DrawInternal then schedules world
 * drawing, steps a simulation of about 30 ticks per second, runs per-frame network and platform
 * updates, and draws the states, console and loading widget. DataSet.Active is shared state
 * switched by both SetActiveDataSet and LoadXmlAssets, so which set is active after a load depends
 * on the last set loaded. Loading progress reaches the loading widget through a static event, and
 * NuclearWinter sprite calls are routed to a single GraphicsManager batch.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Armada.Audio;
using Armada.Utils;
using Armada.Graphics;
using Armada.Network;
using Armada.SessionUtil;
using Armada.GameStates;
using NuclearWinter;
using NuclearWinter.UI;
using ArmadaData;
using ArmadaData.Entities;
using ArmadaDebug;

namespace Armada {
    /// <summary>
    /// Per-frame work starts from Draw. Initialize turns IsFixedTimeStep off, and the simulation
    /// keeps its own tick clock in accumulatedTimeSinceTick.
    /// </summary>
    public class GameWrapper : NuclearGame {
        /// <summary>
        /// Created in Initialize after base.Initialize and made the first state of GameStateMgr; it
        /// is null until then.
        /// </summary>
        internal GameStateShell StateShell { get; private set; }

        /// <summary>
        /// Payload of the static loading event: IsComplete true hides the loading widget, otherwise
        /// LoadingText is shown on it.
        /// </summary>
        public class EventArgsDiskIO {
            public String LoadingText;
            public bool IsComplete;
        }

        /// <summary>
        /// Static, so listeners are not tied to one GameWrapper instance; GameInviteAccepted fires
        /// it with a null sender after leaving every lobby.
        /// </summary>
        public static EventListener<EventArgsGameInvite> GameInviteAcceptedEvent = new EventListener<EventArgsGameInvite>();
        /// <summary>
        /// Fired with the ContentManager only on LoadContent calls made while _isContentLoaded is
        /// already true, in place of the full first load.
        /// </summary>
        public static EventListener<ContentManager> OnLoadContent = new EventListener<ContentManager>();
        /// <summary>
        /// Raised from the device handlers after render tasks are cancelled and GraphicsManager has
        /// been handed the device.
        /// </summary>
        public static EventListener<EventArgs> OnGraphicsDeviceResetEvent = new EventListener<EventArgs>();
        public static EventListener<EventArgs> OnGraphicsDeviceLostEvent = new EventListener<EventArgs>();

        /// <summary>
        /// Fired from the Activated event each time the window regains focus.
        /// </summary>
        public EventListener<EventArgs> FocusRegainedEvent = new EventListener<EventArgs>();
        public EventListener<SessionManager> SessionStartedEvent = new EventListener<SessionManager>();
        public EventListener<SessionManager> SessionEndedEvent = new EventListener<SessionManager>();

        /// <summary>
        /// Private static channel behind FireLoadingEvent; the instance handler OnLoadEvent listens
        /// on it from the constructor until OnExit.
        /// </summary>
        private static EventListener<EventArgsDiskIO> OnLoadingEvent = new EventListener<EventArgsDiskIO>();

        public static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// One thirtieth of a second, the same period as TickTime (333333 ticks of 100 ns, about
        /// 33.3 ms).
        /// </summary>
        public static float FrameTime = 1f / 30;

        /// <summary>
        /// Picks the LoadContent branch: false runs the full first load, true only fires
        /// OnLoadContent. LoadContent sets it true only when its intro video step finishes without
        /// throwing.
        /// </summary>
        private bool _isContentLoaded;
        /// <summary>
        /// Static FNV-1a style hash over loaded data assets, rebuilt by LoadDataDir and shown as
        /// unsigned through AssetHash.
        /// </summary>
        private static Int32 _assetHash;
        private static string _version;
        /// <summary>
        /// Copy of IsActive taken each frame in UpdatePerDraw.
        /// </summary>
        private bool _wasJustActive;
        /// <summary>
        /// Recomputed at the start of every Draw from the device status, and also set by the device
        /// events and by a DeviceLostException during drawing.
        /// </summary>
        private bool _deviceLost;
        /// <summary>
        /// Lobby passed to the constructor and handed to GameStateShell in Initialize; LobbyId.Nil
        /// when there is none.
        /// </summary>
        private LobbyId _connectLobby = LobbyId.Nil;
        /// <summary>
        /// Cleared whenever the window is deactivated.
        /// </summary>
        public bool ConstrainCursor;
        public const bool DemoMode = false;
        public DevConsole DevConsole;
        public WidgetLoading LoadingWidget;

        private static bool _videoPlaying;

        /// <summary>
        /// Invoked once, as the last step of the constructor.
        /// </summary>
        private System.Action<GameWrapper> _onStart;

        /// <summary>
        /// Base data set, loaded with no parent; the single-player, multiplayer and mod sets start
        /// as clones of it.
        /// </summary>
        private ArmadaData.DataSet _dataCore;
        public ArmadaData.DataSet _dataSinglePlayer;
        public ArmadaData.DataSet _dataMultiplayer;
        /// <summary>
        /// Rebuilt by ActivateMultiplayerMod from a clone of _dataCore plus the mod's folders.
        /// </summary>
        public ArmadaData.DataSet _dataMod;

        /// <summary>
        /// Time left, in 100 ns ticks, until the next simulation tick; UpdateSimulation runs a tick
        /// each time it drops to zero or below.
        /// </summary>
        private long accumulatedTimeSinceTick;
        /// <summary>
        /// 333333 ticks of 100 ns is 33.3333 ms, so about 30 simulation ticks per second.
        /// </summary>
        public const long TickTime = 333333L;

        /// <summary>
        /// Started in the constructor and stopped, logged and dropped on the first Draw, so it
        /// measures the time from construction to the first frame.
        /// </summary>
        private System.Diagnostics.Stopwatch _loadTime;

        /// <summary>
        /// Both token sources are replaced at the start of every DrawInternal, and
        /// CancelRenderTasks cancels and disposes them when the device resets or is lost.
        /// </summary>
        private CancellationTokenSource _drawWorldCancelToken;
        private CancellationTokenSource _prepDrawCancelToken;
        private Task _drawWorldTask;
        private Task _prepDrawTask;

        /// <summary>
        /// Batch index of NuclearWinter UI drawing, which the overrides below pass on.
        /// </summary>
        public const int NUCLEAR_WINTER_SPRITE_BATCH_INDEX = 0;

        /// <summary>
        /// Loaded in LoadContent only when cinematic quality isn't Disabled; otherwise it stays
        /// null.
        /// </summary>
        public static Microsoft.Xna.Framework.Media.Video IntroVideo { get; private set; }
        public static Microsoft.Xna.Framework.Media.VideoPlayer VideoPlayer { get; set; }

        /// <summary>
        /// Reflects the video player state as sampled at the start of the last Draw.
        /// </summary>
        public static bool IntroVideoPlaying { get { return _videoPlaying; } }
        /// <summary>
        /// Order matters here. Platform, stats, achievements, lobby and filesystem services are set
        /// up first, and the graphics settings read OptionsData.Active only after
        /// SessionIO.LoadOptions has run.
        /// </summary>
        public GameWrapper(LobbyId connectLobby, System.Action<GameWrapper> onStart) : base(true) {
            _loadTime = new Stopwatch();
            _loadTime.Start();

            // Hooked in the constructor so the multisample rule is already in place when the
            // device is created.
            Graphics.PreparingDeviceSettings += new EventHandler<PreparingDeviceSettingsEventArgs>(OnPreparingDeviceSettings);
            _onStart = onStart;

            // subscribe to events
            Exiting += new EventHandler<EventArgs>(OnExit);
            // Activation only fires FocusRegainedEvent; deactivation below only drops
            // ConstrainCursor.
            Activated += (sender, args) => FocusRegainedEvent.FireEvent(sender, args);
            Deactivated += (sender, args) => {
                ConstrainCursor = false;
            };
            // Instance handler on a static listener; OnExit removes it again.
            OnLoadingEvent.Listen(OnLoadEvent);

            Armada.Network.AsyncOperationManager.Init();

            // initialize Platform manager
            PlatformManager platform = null;
            // GalaxyManager is the only platform created here; it is initialized before
            // PlatformManager.Assign publishes it to PlatformManager.Use.
            platform = new GalaxyManager(this);
            DebugTools.Write("GA_Log: {0}.Init();", platform, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            platform.Init();
            PlatformManager.Assign(platform);

            // initialize matchmaking
            PlatformMatchmaking.Init();
            PlatformLeaderboard.Init();

            // Stats and achievements follow the same Init-then-Assign order as the platform
            // manager.
            var stats = new GalaxyStats();
            stats.Init();
            PlatformStats.Assign(stats);

            AchievementsManager achievements = new AchievementsManager(this);
            achievements.Init();
            AchievementsManager.Assign(achievements);

            // LobbyManager gets this wrapper after the platform, matchmaking, leaderboard, stats
            // and achievements have been set up.
            LobbyManager.Use.Init(this);

            FilesystemManager.Init();
            SessionIO.Init(this);
            DiscordGameBridge.Use.Init();

            // set version information
            _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Both branches log the same build id and asset hash; only their order and the
            // CROSSPLAY line differ.
            try {
                // may not appear within game window because started from Unity via socket. We don't have a window ready to receive these debug messages.
                DebugTools.Write("ASSET HASH: {0}", _assetHash, DebugTools.Categories.None, DebugTools.Importance.INFO);
                DebugTools.Write("BUILD ID: {0}", _version, DebugTools.Categories.None, DebugTools.Importance.INFO);
                DebugTools.Write("CROSSPLAY: NO", DebugTools.Categories.None, DebugTools.Importance.INFO);
            }
            catch (Exception) { // exception indicates a Unity build and we have a window to send Xna debugging to the DevConsole
                DebugTools.Write("BUILD ID: {0}", _version, DebugTools.Categories.None, DebugTools.Importance.INFO);
                DebugTools.Write("ASSET HASH: {0}", _assetHash, DebugTools.Categories.None, DebugTools.Importance.INFO);
            }
            _connectLobby = connectLobby;

            // Zero sleep while inactive keeps frames running at full rate when the window loses
            // focus.
            base.InactiveSleepTime = new TimeSpan(0);
            // Options are loaded and immediately written back, before any graphics setting reads
            // OptionsData.Active.
            SessionIO.LoadOptions();
            SessionIO.SaveOptions();
            Graphics.SynchronizeWithVerticalRetrace = OptionsData.Active.Graphics.Vsync;
            Graphics.PreferredBackBufferWidth = OptionsData.Active.Graphics.ResolutionWidth;
            Graphics.PreferredBackBufferHeight = OptionsData.Active.Graphics.ResolutionHeight;
            // Multisampling is requested here, and OnPreparingDeviceSettings pins the sample count
            // to 4.
            Graphics.PreferMultiSampling = true;
            Graphics.IsFullScreen = OptionsData.Active.Graphics.IsFullscreen();
            Window.IsBorderless = OptionsData.Active.Graphics.Display == OptionsData.GraphicsOptions.WindowMode.BORDERLESS;
            // With HardwareModeSwitch off, fullscreen keeps the desktop display mode instead of
            // switching the monitor's mode.
            Graphics.HardwareModeSwitch = false;
            Graphics.GraphicsProfile = GraphicsProfile.HiDef;

            // Three tries for a usable mode: the configured resolution, then the desktop's current
            // mode, then the last mode the adapter enumerates. The third mode is kept whether or
            // not Initialize accepts it.
            ScreenMode mode = new ScreenMode(OptionsData.Active.Graphics.ResolutionWidth, OptionsData.Active.Graphics.ResolutionHeight);
            if (!Resolution.Initialize(Graphics, mode, Graphics.IsFullScreen)) {
                mode = new ScreenMode(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width, GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height);
                if (!Resolution.Initialize(Graphics, mode, Graphics.IsFullScreen)) {
                    DisplayMode displayMode = null;
                    // The loop keeps only the final enumerated mode.
                    foreach (var dm in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes) {
                        displayMode = dm;
                    }
                    mode = new ScreenMode(displayMode.Width, displayMode.Height);
                    Resolution.Initialize(Graphics, mode, Graphics.IsFullScreen);
                }
            }
            // Whatever mode was settled on is written back into the options, so later readers such
            // as the loading widget layout see the resolution actually used.
            OptionsData.Active.Graphics.ResolutionWidth = mode.Width;
            OptionsData.Active.Graphics.ResolutionHeight = mode.Height;

            // Force mouse cursor
            IsMouseVisible = true;

            // The content root comes from options here; SetActiveDataSet and
            // ActivateMultiplayerMod change it later.
            Content.RootDirectory = OptionsData.Active.ContentRoot;
            // DevConsole is built before _onStart so the callback can already reach it.
            DevConsole = new DevConsole(this);
            // pass back to the launch event handler
            _onStart(this);
        }

        /// <summary>
        /// Changes the sample count only when multisampling is already requested: any count above
        /// zero becomes 4, and zero stays zero.
        /// </summary>
        private void OnPreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e) {
            PresentationParameters pp = e.GraphicsDeviceInformation.PresentationParameters;

            if (pp.MultiSampleCount > 0) {
                pp.MultiSampleCount = 4;
            }
        }

        /// <summary>
        /// StateShell is built only after base.Initialize. The state switch comes after
        /// Session.InitClasses and the lobby controllers, so the shell starts with those already in
        /// place.
        /// </summary>
        protected override void Initialize() {
            base.Initialize();

            StateShell = new GameStateShell(this, _connectLobby);

            // (previously in load content → not a sensible place for event registration)
            Graphics.GraphicsDevice.DeviceReset += new EventHandler<EventArgs>(this.GraphicsDevice_DeviceReset);
            Graphics.GraphicsDevice.DeviceLost += new EventHandler<EventArgs>(this.GraphicsDevice_DeviceLost);

            // EntitySpriteBatcher and GameInputManager are bound to this instance's Content and
            // InputMgr.
            EntitySpriteBatcher.Use.Init(Content);
            GameInputManager.Use.Init(InputMgr);

            MatchmakingStats.Use.Init();

            // every time GameWrapper.Initialize gets called, all state classes are being allocated. We need to add new states to Session.InitClasses through engine source updates.
            Session.InitClasses();
            LobbyManager.Use.InitLobbyControllers();

            // StateShell becomes the active state here; from now on Draw drives it through
            // GameStateMgr.
            GameStateMgr.SwitchState(StateShell);

            // Variable time step: frames follow the real frame rate, and UpdateSimulation derives
            // its own fixed tick from the elapsed time.
            IsFixedTimeStep = false;

            var titleSafeArea = TitleSafeArea;
            DebugTools.Write("TitleSafeArea: {0}", titleSafeArea.ToString(), DebugTools.Categories.None, DebugTools.Importance.INFO);

            ResetScissorRect(true);
        }

        /// <summary>
        /// Assembly version string set in the constructor, in the dotted form that Version.ToString
        /// produces.
        /// </summary>
        public static string VersionHash { get { return _version; } }
        public static int VersionHashInt {
            get {
                int a;
                if (!Int32.TryParse(VersionHash, out a)) {
                    a = 0;
                }
                return a;
            }
        }
        /// <summary>
        /// Reinterprets the signed hash as unsigned for display, e.g. -1 becomes 4294967295.
        /// </summary>
        public static string AssetHash { get { return ((UInt32)_assetHash).ToString(); } }

        /// <summary>
        /// Graphics, texture, font and GUI loads run on every call, with the language read once
        /// from the platform; everything else depends on _isContentLoaded.
        /// </summary>
        protected override void LoadContent() {
            base.LoadContent();

            String language = PlatformManager.Use.GetLanguage();
            GraphicsManager.LoadContent(this, Content, GraphicsDevice);
            TextureManager.LoadContent(Content, GraphicsDevice);
            FontManager.LoadContent(Content, language);
            GUIManager.Use.LoadContent(Content, language);

            // First load: build the loading widget, audio, console content, localization and all
            // data sets. Later calls only notify the OnLoadContent listeners.
            if (_isContentLoaded == false) {
                var rect = new Rectangle(0, 0, OptionsData.Active.Graphics.ResolutionWidth, OptionsData.Active.Graphics.ResolutionHeight);

                LoadingWidget = new WidgetLoading(new Screen(this, GUIManager.Use.DefaultUIStyle, OptionsData.Active.Graphics.ResolutionWidth, OptionsData.Active.Graphics.ResolutionHeight));
                // Starts fully transparent; DrawInternal lays it out again on each frame it is
                // visible.
                LoadingWidget.Opacity = 0;
                LoadingWidget.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(96, 50, LoadingWidget.ContentWidth, LoadingWidget.ContentHeight);
                LoadingWidget.DoLayout(rect);

                AudioManager.Use.LoadContent(Content);
                DevConsole.LoadContent();

                // The platform language is force-initialized and made primary before any data set
                // is loaded.
                ArmadaData.Localization.InitLanguage(language, forceInitialize: true);
                ArmadaData.Localization.SetPrimaryLanguage(language);
                ArmadaData.Localization.InitLanguage("fmod", forceInitialize: false);

                // Four fresh sets. Core is loaded first because single-player and multiplayer are
                // cloned from it, and the mod set stays empty until ActivateMultiplayerMod.
                _dataCore = new ArmadaData.DataSet();
                _dataSinglePlayer = new ArmadaData.DataSet();
                _dataMultiplayer = new ArmadaData.DataSet();
                _dataMod = new ArmadaData.DataSet();

                LoadXmlAssets("data/core", null, ref _dataCore);
                LoadXmlAssets("data/singleplayer", _dataCore, ref _dataSinglePlayer);
                LoadXmlAssets("data/multiplayer", _dataCore, ref _dataMultiplayer);

                // Multiplayer is the active set when the first load finishes.
                SetActiveDataSet(GameWrapper.DataSets.Multiplayer);

                SessionDescription.InitDefault();

                SessionIO.GetWorlds("worlds", 0, false, false);
                PivotManager.Use.LoadPivotOverrides();
            }
            else {
                OnLoadContent.FireEvent(this, Content);
            }

            // Reset before the video load. Only a load that completes without throwing marks
            // content as loaded, so a failure here sends the next LoadContent call down the full
            // first-load branch again.
            _isContentLoaded = false;

            try {
                // With cinematics disabled nothing is loaded and IntroVideo stays null, but
                // content still counts as loaded.
                if (OptionsData.Active.Graphics.CinematicQuality != OptionsData.GraphicsOptions.CinematicQualitySetting.Disabled) {
                    IntroVideo = Content.Load<Microsoft.Xna.Framework.Media.Video>(OptionsData.Active.Graphics.VideoPath);
                }
                _isContentLoaded = true;
            }
            catch (Exception) {
                // oopsies whatever
            }
        }

        /// <summary>
        /// Empties the active set and reloads the three base sets from disk, then has every entity
        /// and the particle system re-read their data. Multiplayer is left active, because it is
        /// the last set LoadXmlAssets makes active.
        /// </summary>
        public void ReloadAssets(Session session, bool fromModDirectory) {
            DataSet.Active.DumpAllData();
            LoadXmlAssets("data/core", null, ref _dataCore);
            LoadXmlAssets("data/singleplayer", _dataCore, ref _dataSinglePlayer);
            LoadXmlAssets("data/multiplayer", _dataCore, ref _dataMultiplayer);

            // Entities reload only after the sets are rebuilt, so they pick up the new data.
            foreach (Entity entity in session.World.Entities) {
                entity.ReloadData();
            }
            session.World.Particles.ReloadData();
        }

        /// <summary>
        /// Static entry point for showing or hiding the loading widget; it wraps the text and flag
        /// into EventArgsDiskIO for OnLoadEvent.
        /// </summary>
        public static void FireLoadingEvent(object sender, string loadingText, bool isComplete) {
            OnLoadingEvent.FireEvent(sender, new EventArgsDiskIO {
                LoadingText = loadingText,
                IsComplete = isComplete
            });
        }

        void OnLoadEvent(object sender, EventArgsDiskIO args) {
            // Events arriving before the first full LoadContent, while no widget exists yet, are
            // dropped.
            if (LoadingWidget == null) {
                return;
            }

            if (args.IsComplete) {
                LoadingWidget.Hide();
            }
            else {
                LoadingWidget.SetText(args.LoadingText);
                LoadingWidget.Show();
            }
        }
        /// <summary>
        /// Selects which prebuilt set SetActiveDataSet activates.
        /// </summary>
        public enum DataSets {
            SinglePlayer,
            Multiplayer,
            Mod
        }
        /// <summary>
        /// Switches DataSet.Active between the prebuilt sets. The texture atlas is reset whenever
        /// the mod set is either the target or the current set, e.g. Mod to Multiplayer or
        /// Multiplayer to Mod, but not Multiplayer to SinglePlayer.
        /// </summary>
        public void SetActiveDataSet(DataSets d) {
            if (d == DataSets.Mod || DataSet.Active == _dataMod) {
                TextureAtlas.Reset();
            }

            switch (d) {
                case DataSets.SinglePlayer:
                    // Animations load some custom particle based objects, so this will need to be loaded globally instead.
                    Content.RootDirectory = "content";
                    _dataSinglePlayer.ResetModInfo();
                    DataSet.SetActive(_dataSinglePlayer);
                    break;

                case DataSets.Multiplayer:
                    // Both base cases point Content back at the content folder and reset mod info
                    // on the single-player set before activating.
                    Content.RootDirectory = "content";
                    _dataSinglePlayer.ResetModInfo();
                    DataSet.SetActive(_dataMultiplayer);
                    break;

                // The mod case leaves Content.RootDirectory alone; ActivateMultiplayerMod sets it
                // after this call.
                case DataSets.Mod:
                    DataSet.SetActive(_dataMod);
                    break;
            }
        }

        /// <summary>
        /// Makes a mod's data active for multiplayer, keyed by a workshop published id or a local
        /// path. Nothing happens when the identifier equals the active set's published id or mod
        /// path, so repeating the same identifier reloads nothing.
        /// </summary>
        public void ActivateMultiplayerMod(String modIdentifier) {
            if (modIdentifier.Equals(DataSet.Active.GetModInfo().PublishedId) || modIdentifier.Equals(DataSet.Active.GetModInfo().ModPath)) {
                return;
            }

            String newContentPath = "";

            if (modIdentifier.Equals("0") || modIdentifier.Length < 1) //if the mod identifier isn't valid, then reset to default Multiplayer mod info
            {
                // Mod info is reset on whichever set is active at this point, before switching
                // back to multiplayer.
                DataSet.Active.SetModInfo(new ModInfo(true));
                SetActiveDataSet(DataSets.Multiplayer);
                DebugTools.Write("Resetting to unmodded Multiplayer DataSet.", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            }
            else {
                // The mod set is activated and emptied before its path is resolved.
                SetActiveDataSet(DataSets.Mod);
                DataSet.Active.DumpAllData();

                newContentPath = GetPathFromModIdentifier(modIdentifier);
                // An empty path triggers a blocking retry of up to 5000 ms in 500 ms steps.
                if (newContentPath.Length < 1) {
                    newContentPath = RetryGettingModPathFromIdentifier(modIdentifier, 500, 5000);
                }
            }

            // Reached from both branches; with no mod path the root stays the content folder.
            // LoadXmlAssets leaves the newly built _dataMod active in either case.
            Content.RootDirectory = newContentPath.Length > 0 ? newContentPath : "content";
            // Textures and GUI are reloaded from the new root, then _dataMod is rebuilt from a
            // clone of core plus the mod folder.
            TextureManager.ReLoadContent(Content, GraphicsDevice);
            GUIManager.Use.LoadContent(Content, PlatformManager.Use.GetLanguage());
            LoadXmlAssets("data/multiplayer", _dataCore, ref _dataMod, newContentPath);
        }
        /// <summary>
        /// Polls GetPathFromModIdentifier on the calling thread and sleeps before each attempt.
        /// With 500 and 5000 the timer reads 500, 1000, up to 5000, so there are at most 10
        /// attempts and about 5 seconds blocked; an empty result after that is logged and returned.
        /// </summary>
        private String RetryGettingModPathFromIdentifier(String modIdentifier, int retryInterval, int maxTotalRetryTime) {
            int retryTimer = 0;
            String contentRoot = "";
            while (contentRoot.Length < 1 && retryTimer < maxTotalRetryTime) {
                System.Threading.Thread.Sleep(retryInterval);
                contentRoot = GetPathFromModIdentifier(modIdentifier);
                retryTimer += retryInterval;
            }
            if (contentRoot.Length < 1) {
                DebugTools.Error("Failed to get ModPath from Identifier " + modIdentifier + " within " + maxTotalRetryTime + "ms.", DebugTools.Categories.None);
            }
            return contentRoot;
        }
        /// <summary>
        /// Callers treat an empty result as a path that is not available yet.
        /// </summary>
        private String GetPathFromModIdentifier(String modIdentifier) {
            DebugTools.Write("Trying to get ModPath from modIdentifier: " + modIdentifier, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

            // we can detect here if we're trying to load from a hosting client's relative path, and not do that if so.
            ulong id;

            // Identifiers that parse as an unsigned 64-bit number are workshop published ids and are
            // looked up in the workshop. Anything else is taken as a local path as it stands.
            if (ulong.TryParse(modIdentifier, out id)) {
                return SessionIO.LoadWorkshopModInfo(id, GameRules.Usage.Game, false).ModPath;
            }
            else {
                return modIdentifier;
            }
        }
        /// <summary>
        /// Builds one data set. It starts from a clone of baseData if one is given, attaches mod
        /// info, makes loadInto active, loads balance data, and then loads every entity type from
        /// each search folder. Search folders are the mod directory first, if given, then each
        /// configured mod directory, each combined with path, e.g. mods/x and data/multiplayer give
        /// mods/x/data/multiplayer.
        /// </summary>
        private void LoadXmlAssets(string path, DataSet baseData, ref DataSet loadInto, String modDirectory = "") {
            // NOTE: this override is used when updating entity data.  When new entity classes are deserialized, they need a reference to the DataSet with their data set so they can access it later.
            if (baseData != null) {
                // Through ref, the clone replaces the caller's field, so that field now points at
                // the new set.
                loadInto = baseData.Clone() as DataSet;
            }
            // Mod info is always set, even when modDirectory is empty.
            loadInto.SetModInfo(SessionIO.LoadModInfo(modDirectory));

            List<string> paths = new List<string>();

            if (modDirectory.Length > 0)
                paths.Add(System.IO.Path.Combine(modDirectory, path));

            foreach (var dir in OptionsData.Active.Other.ModDirectories)
                paths.Add(System.IO.Path.Combine(dir, path));

            // loadInto becomes active before loading, so the DataSet.Active writes below land in
            // it.
            DataSet.SetActive(loadInto);

            // Load balance data.           
            bool newBalanceDataLoaded = false;
            // The first folder that yields balance data wins; later folders are not read for
            // balance.
            foreach (var contentFolder in paths) {
                newBalanceDataLoaded = LoadBalanceData(contentFolder, loadInto, newBalanceDataLoaded);
                if (newBalanceDataLoaded) {
                    break;
                }
            }

            // Load xml data in folders.
            String contentRoot = Filesystem.CONTENT_ROOT;

            // With no mod directory and no configured ModDirectories the list is empty, and
            // neither this loop nor the balance loop loads anything.
            foreach (String s in paths) {
                String pathR = s;

                if (string.IsNullOrEmpty(s))
                    pathR = contentRoot;

                // Deserialization for every entity type finishes before LoadClassContent runs for
                // any of them.
                foreach (var entityDataType in GameUtils.EntityTypes)
                    LoadData(Content, entityDataType.DataType, pathR, entityDataType.DataDir, loadInto);

                // Logs the hash left by the last LoadDataDir call, since each call restarts it.
                DebugTools.Write("Asset hash is {0}", _assetHash, DebugTools.Categories.Initialization, DebugTools.Importance.INFO); // leave this as info so it prints in real builds

                foreach (var entityDataType in GameUtils.EntityTypes)
                    DataSet.Active.LoadClassContent(Content, entityDataType.DataType);

                // Decks always come from the content root, not from the folder being loaded.
                DataSet.Active.StandardDecks = SessionIO.LoadDecks(System.IO.Path.Combine(contentRoot, "data/decks"));

                // Sanity check names and order for faction data.
                DataSet.Active.Factions[0] = FactionData.GetData("commoners");
                DataSet.Active.Factions[1] = FactionData.GetData("capitalists");
                DataSet.Active.Factions[2] = FactionData.GetData("clergy");
                DataSet.Active.Factions[3] = FactionData.GetData("military");
                DataSet.Active.NeutralFaction = FactionData.GetData("neutral");

                // Local static status effect classes, necessary for code checks for when entities receive effects.
                DataSet.Active.Stim = StatusEffectData.GetData("status_stim");
                DataSet.Active.Daze = StatusEffectData.GetData("status_daze");
                DataSet.Active.Poisoned = StatusEffectData.GetData("status_poisoned");
                DataSet.Active.Healing = StatusEffectData.GetData("status_healing");
                DataSet.Active.FlyingVision = StatusEffectData.GetData("status_flyingvision");
                DataSet.Active.Blinded = StatusEffectData.GetData("status_blinded");
                DataSet.Active.Revealed = StatusEffectData.GetData("status_revealed");

                DataSet.Active.Burning = StatusEffectData.GetData("status_burning");
                DataSet.Active.Freezing = StatusEffectData.GetData("status_freezing");
                DataSet.Active.Aflame = StatusEffectData.GetData("status_aflame");

                // Hard-coded structures in cabins
                DataSet.Active.FarmData = StructureData.GetData("structure_farm");
                DataSet.Active.GristmillData = StructureData.GetData("structure_gristmill");
                DataSet.Active.CampfireData = StructureData.GetData("structure_campfire");
                DataSet.Active.CabinData = StructureData.GetData("structure_cabin");
                DataSet.Active.PigData = ActorData.GetData("pig");
                DataSet.Active.CampsiteData = MineralData.GetData("campsite");
                DataSet.Active.WindmillData = MineralData.GetData("windmill");
                DataSet.Active.FarmlandData = MineralData.GetData("farmland");

                // preload matchover portraits. ugh.
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_loser1", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_loser2", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_loser3", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_winner1", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_winner2", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_winner3", true);

                TextureManager.GetTexture("ui/portraits/matchover/feast_01_loserfaction1", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_loserfaction2", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_loserfaction3", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_winnerfaction1", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_winnerfaction2", true);
                TextureManager.GetTexture("ui/portraits/matchover/feast_01_winnerfaction3", true);

                TextureManager.GetTexture("ui/portraits/matchover/feast_01_bg", true);
                TextureManager.GetTexture("ui/portraits/arena/tier1", true);
                TextureManager.GetTexture("ui/portraits/arena/tier2", true);
                TextureManager.GetTexture("ui/portraits/arena/tier3", true);
                TextureManager.GetTexture("ui/portraits/arena/tier4", true);
                TextureManager.GetTexture("ui/portraits/arena/tier5", true);
            }
        }

        /// <summary>
        /// Reads balance.xml from contentRoot into loadInto and runs PostLoad on it. Returns true
        /// only when the file deserializes to non-null and newBalanceDataLoaded is false; a null
        /// result, an earlier load or any exception returns false and leaves loadInto unchanged.
        /// </summary>
        public bool LoadBalanceData(string contentRoot, DataSet loadInto, bool newBalanceDataLoaded) {
            try {
                var serializer = new XmlSerializer(typeof(BalanceData));
                BalanceData balanceData = (BalanceData)SessionIO.LoadFromXml<object>(System.IO.Path.Combine(contentRoot, "balance.xml"), serializer);
                if (balanceData != null) {
                    if (!newBalanceDataLoaded) {
                        loadInto.BalanceData = balanceData;
                        loadInto.BalanceData.PostLoad();
                        return true;
                    }
                }
                return false;
            }
            catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Skips types whose folder is missing under contentRoot; otherwise one XmlSerializer for
        /// the type is shared by every file in that folder tree.
        /// </summary>
        public void LoadData(ContentManager content, Type type, string contentRoot, string path, DataSet dataSet) {
            string dir = System.IO.Path.Combine(contentRoot, path);

            if (!Directory.Exists(dir))
                return;

            var serializer = new XmlSerializer(type);

            LoadDataDir(content, serializer, dataSet, dir, true);
        }

        /// <summary>
        /// Deserializes every .xml file under path, subfolders included, registers its sanitized
        /// name with the set and lets the instance load its content. When the GetAssetHash debug
        /// option is on, each asset's hash is folded into _assetHash.
        /// </summary>
        public void LoadDataDir(ContentManager content, XmlSerializer xmlSerializer, DataSet dataSet, String path, bool isTopLevel) {
            // Restarts from the FNV-1a 32-bit offset basis on every call, so the hash covers only
            // this directory.
            _assetHash = unchecked((int)2166136261);
            String[] Files = Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories);

            foreach (string file in Files) {
                object instance = SessionIO.LoadFromXml<object>(file, xmlSerializer);
                dataSet.GetAnonData(ArmadaData.BaseData.SanitizeName(file), false);
                (instance as BaseData).LoadContent(content, GraphicsDevice, ArmadaData.BaseData.SanitizeName(file), dataSet);

                if (ArmadaData.OptionsData.Active.Debugging.GetAssetHash) {
                    int hash = (instance as BaseData).GetDataHash();
                    DebugTools.Write("Asset: {0} | {1}", ArmadaData.BaseData.SanitizeName(file), hash, DebugTools.Categories.Initialization, DebugTools.Importance.VERBOSE);
                    // FNV-1a step on whole 32-bit values: xor in the asset hash, then multiply by
                    // the FNV prime, wrapping on overflow because of unchecked.
                    _assetHash = unchecked((_assetHash ^ hash) * 16777619);
                }
            }
        }

        /// <summary>
        /// Render tasks are cancelled before GraphicsManager gets the device; if the device is
        /// still disposed or not Normal afterwards, it is flagged as lost.
        /// </summary>
        private void GraphicsDevice_DeviceReset(object sender, EventArgs e) {
            DebugTools.Warn("GameWrapper: 'DeviceReset' received from GraphicsDevice!", DebugTools.Categories.None);
            CancelRenderTasks();
            GraphicsManager.UpdateDevice(sender as GraphicsDevice);

            if (GraphicsDevice.IsDisposed || GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal) {
                _deviceLost = true;
            }
            OnGraphicsDeviceResetEvent.FireEvent(sender, e);
        }

        /// <summary>
        /// Listeners are told last, after the device is handed to GraphicsManager, render tasks are
        /// cancelled and the lost flag is set.
        /// </summary>
        private void GraphicsDevice_DeviceLost(object sender, EventArgs args) {
            DebugTools.Warn("GameWrapper: 'DeviceLost' received from GraphicsDevice!", DebugTools.Categories.None);
            GraphicsManager.UpdateDevice(sender as GraphicsDevice);
            CancelRenderTasks();
            _deviceLost = true;
            OnGraphicsDeviceLostEvent.FireEvent(sender, args);
        }

        /// <summary>
        /// Cancels and disposes both token sources. Each source has its own try, so a failure while
        /// cancelling one still disposes it and still reaches the other; null sources before the
        /// first frame are skipped.
        /// </summary>
        private void CancelRenderTasks() {
            try {
                _drawWorldCancelToken?.Cancel();
            }
            catch (Exception e) {
                DebugTools.Error("Cancelling _drawWorldTask threw: ", e, DebugTools.Categories.None);
            }
            finally {
                _drawWorldCancelToken?.Dispose();
            }

            try {
                _prepDrawCancelToken?.Cancel();
            }
            catch (Exception e) {
                DebugTools.Error("Cancelling _prepDrawWorldTask threw: ", e, DebugTools.Categories.None);
            }
            finally {
                _prepDrawCancelToken?.Dispose();
            }
        }

        protected override void UnloadContent() {
        }
        /// <summary>
        /// Drops the active platform user and the party, clears PlayerInCharge and restores the
        /// default keyboard mapping.
        /// </summary>
        public void ClearPlayerInCharge() {
            DebugTools.Warn("GA_Log: GameWrapper.ClearPlayerInCharge called.", DebugTools.Categories.None);
            PlatformManager.Use.ClearActiveUser(this);
            Party.Active.Clear();
            PlayerInCharge = null;
            ResetKeyboardPlayerIndex();
        }
        public void ResetKeyboardPlayerIndex() {
            // The keyboard maps to player one when controller 1 shares it, otherwise to player
            // four.
            InputMgr.KeyboardPlayerIndex = OptionsData.Active.Other.Controller1SharesKeyboard ? PlayerIndex.One : PlayerIndex.Four;
        }

        /// <summary>
        /// Makes the user at index the only party member. The party is emptied, the local user is
        /// looked up or acquired and becomes the active platform user by its offline handle, and it
        /// joins with the numeric PlayerIndex as gamepad index, e.g. PlayerIndex.Two gives 1.
        /// </summary>
        public Party.Member SetPlayerInCharge(PlayerIndex index) {
            DebugTools.Write("GA_Log: GameWrapper.SetPlayerInCharge(index = {0}) called", index, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            Party.Active.Clear();
            int gamepadIndex = (int)index;
            User user = PlatformManager.Use.GetLocalUser(index, sendUpdateRequest: false);
            DebugTools.Write("GA_Log:      (user == null) {0}", (user == null), DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            if (user == null) {
                user = PlatformManager.Use.AquireLocalUser(index);
            }

            DebugTools.Write("GA_Log: user info +++++++++++++++++++++++++++++++++++++++++++++++++++++", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: user.AllowOnline={0}", user.AllowOnline, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: user.IsReleased={0}", user.IsReleased, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: user.LoggedInToRemoteService={0}", user.LoggedInToRemoteService, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: user.Name={0}", user.Name, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: user.OfflineHandle={0}", user.OfflineHandle, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: user.OnlineHandle={0}", user.OnlineHandle, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: user.PlayerIndex={0}", user.PlayerIndex, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            DebugTools.Write("GA_Log: user info -----------------------------------------------------", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
            if (user == null) {
                throw new Exception("Player.Nil returned by GetLocalPlayer (and AquireLocalUser)");
            }
            // The player id is always built from the offline handle here.
            Armada.Network.NetPlayerId playerId = Armada.Network.NetPlayerId.Offline(user.OfflineHandle);
            PlayerId player = PlayerId.Player(playerId, user.Name);
            PlatformManager.Use.SetActiveUser((int)playerId.Handle, this);

            Party.Member ret = new Party.Member(player, gamepadIndex, true);
            Party.Active.Add(ret);

            PlayerInCharge = index;
            return ret;
        }

        /// <summary>
        /// Fixed-step loop: the frame's elapsed ticks are subtracted, and while the balance is zero
        /// or below, one TickTime is added back and a tick runs. Example: from 0 with a 50 ms frame
        /// (500000 ticks) the balance goes to -500000, then -166667, then 166666, so two ticks run
        /// and 166666 carry over.
        /// </summary>
        protected void UpdateSimulation(GameTime gameTime) {
            accumulatedTimeSinceTick -= gameTime.ElapsedGameTime.Ticks;
            while (accumulatedTimeSinceTick <= 0) {
                accumulatedTimeSinceTick += TickTime;

                // A TimeScale above 1 repeats the pass. At 0 one pass still runs so input and the
                // console keep working, but the simulation step is skipped.
                int loops = Math.Max(1, TimeScale);
                for (int i = 0; i < loops; i++) {
                    // create info about this tick and pass it down to the state machine for handling
                    GameTime tick = new GameTime(new TimeSpan(), new TimeSpan(TickTime));

                    // Each pass gets a synthetic GameTime with zero total and one TickTime
                    // elapsed; input is handled before the input manager updates for the tick.
                    GameStateMgr.HandleInput(tick);

                    InputMgr.Update(tick);

                    if (TimeScale > 0) {
                        GameStateMgr.UpdateSimulation(tick);
                    }

                    // The console and loading widget get the frame's real elapsed time, not the
                    // tick, on every pass.
                    DevConsole.Update(gameTime);
                    LoadingWidget.Update((float)gameTime.ElapsedGameTime.Ticks / TimeSpan.TicksPerSecond);
                }
            }
        }

        /// <summary>
        /// Runs once per frame after the simulation: client, lobby and platform updates first, then
        /// the outgoing message queue is sent and the platform's late update runs, and the state
        /// manager's frame update comes last.
        /// </summary>
        protected void UpdatePerDraw(GameTime gameTime) {
            float dt = (float)gameTime.ElapsedGameTime.Ticks / TimeSpan.TicksPerSecond;
            _wasJustActive = IsActive;

            GameClient.Use.Update(dt);
            LobbyManager.Use.Update(dt);
            PlatformManager.Use.Update(dt);

            GameClient.Use.SendMsgQueue();
            PlatformManager.Use.LateUpdate();

            GameStateMgr.Update(gameTime);
        }

        /// <summary>
        /// Frame entry point. It records whether the intro video is playing, logs the startup time
        /// once, and skips the frame while the device is disposed or not Normal; a
        /// DeviceLostException thrown during the frame marks the device lost instead of
        /// propagating.
        /// </summary>
        protected override void Draw(GameTime gameTime) {
            _videoPlaying = VideoPlayer != null && VideoPlayer.State == MediaState.Playing;

            // Only the first frame sees _loadTime; it is nulled right after logging.
            if (_loadTime != null) {
                var elapsed = _loadTime.Elapsed;
                _loadTime.Stop();
                _loadTime = null;
                DebugTools.Write(DebugTools.FormatDivider($"ELAPSED: {elapsed.ToString()}"), DebugTools.Categories.Initialization, DebugTools.Importance.WARNING);
            }

            _deviceLost = GraphicsDevice.IsDisposed || GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal;
            if (_deviceLost) return;
            try {
                DrawInternal(gameTime);
            }
            catch (DeviceLostException) {
                _deviceLost = true;
            }
        }

        /// <summary>
        /// Order of one frame: schedule world drawing, run simulation ticks, optionally wait on the
        /// world-draw task, run per-frame updates, update cameras and audio, prepare and draw the
        /// states, then the console, base drawing and the loading widget on top.
        /// </summary>
        private void DrawInternal(GameTime gameTime) {
            float dt = (float)gameTime.ElapsedGameTime.Ticks / TimeSpan.TicksPerSecond;
            // New token sources each frame, since CancelRenderTasks may have disposed the previous
            // ones.
            _drawWorldCancelToken = new CancellationTokenSource();
            _prepDrawCancelToken = new CancellationTokenSource();

            // Elapsed time scaled by TimeScale for world drawing, e.g. a 16 ms frame at TimeScale
            // 2 reads as 32 ms, and at 0 as no time at all.
            GameTime modifiedGameTimeTimeScaled = new GameTime(gameTime.TotalGameTime, new TimeSpan(gameTime.ElapsedGameTime.Ticks * TimeScale));

            // Cleared so that a task from the previous frame is never waited on.
            _prepDrawTask = null;
            _drawWorldTask = null;

            // schedule drawing events
            GameStateMgr.DrawWorld(modifiedGameTimeTimeScaled);

            UpdateSimulation(gameTime);

            // When a world-draw task is present and WaitAndTrap returns true, the rest of the
            // frame is skipped.
            if (_drawWorldTask != null && _drawWorldTask.WaitAndTrap("_drawWorldTask")) {
                return;
            }

            UpdatePerDraw(gameTime);

            // Update cameras and things scheduled to be drawn
            GameStateMgr.UpdateCameras(dt);
            AudioManager.Use.Update(dt);

            // World preparation uses the same scaled time as DrawWorld, while the state draw below
            // uses the real frame time.
            PrepDrawWorld(modifiedGameTimeTimeScaled);

            GameStateMgr.Draw(gameTime);

            DevConsole.Draw(gameTime);
            base.Draw(gameTime);

            // Drawn after everything else on the UI batch so it sits on top, laid out each frame
            // at the internal resolution.
            if (LoadingWidget.Visible) {
                GraphicsManager.Begin(
                    NUCLEAR_WINTER_SPRITE_BATCH_INDEX, SpriteSortMode.Deferred,
                    null, null, null, null, null, SpriteMatrix
                );
                LoadingWidget.DoLayout(new Rectangle(0, 0, Resolution.InternalMode.Width, Resolution.InternalMode.Height));
                LoadingWidget.Draw();
                GraphicsManager.End(NUCLEAR_WINTER_SPRITE_BATCH_INDEX);
            }

            // Quitting is checked at the end of the frame, after everything has been drawn.
            if (GUIManager.Use.isQuitting()) {
                Exit();
            }
        }

        /// <summary>
        /// Pass-through to the state manager, called with the scaled frame time.
        /// </summary>
        private void PrepDrawWorld(GameTime gameTime) {
            GameStateMgr.PrepDrawWorld(gameTime);
        }

        public static void GameInviteAccepted(LobbyId lobby) {
            // Because this is a general invitation acceptance, we don't really know what kind of GameInviteEvent it
            // was. Just fire the guaranteed-correct Galaxy version.

            LobbyManager.Use.LeaveAllLobbies();

            EventArgsGameInvite args = new EventArgsGameInvite {
                lobbyId = lobby
            };

            // Listeners receive only the lobby id, and every lobby has already been left above.
            GameInviteAcceptedEvent.FireEvent(null, args);
        }

        /// <summary>
        /// Shutdown order: leave lobbies while the platform is still alive, then dispose the
        /// platform and audio, flush font character sets, and detach the loading handler from the
        /// static listener.
        /// </summary>
        private void OnExit(object sender, System.EventArgs e) {
            LobbyManager.Use.LeaveAllLobbies();
            PlatformManager.Use.Dispose();
            AudioManager.Use.Dispose();
            FontManager.FlushCharacterSets();
            OnLoadingEvent.StopListening(OnLoadEvent);
        }

        /// <summary>
        /// NuclearWinter UI drawing is routed to GraphicsManager's batch
        /// NUCLEAR_WINTER_SPRITE_BATCH_INDEX.
        /// </summary>
        public override void Draw(Texture2D texture, Vector2 position, Color color) {
            GraphicsManager.Draw(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, texture, position, color);
        }

        public override void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) {
            GraphicsManager.Draw(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, texture, destinationRectangle, color);
        }

        public override void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) {
            GraphicsManager.Draw(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, texture, destinationRectangle, sourceRectangle, color);
        }

        public override void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color) {
            GraphicsManager.Draw(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, texture, position, sourceRectangle, color);
        }

        public override void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, SpriteEffects effects, float layerDepth) {
            GraphicsManager.Draw(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, texture, destinationRectangle, sourceRectangle, color, rotation, origin, effects, layerDepth);
        }

        public override void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) {
            GraphicsManager.Draw(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
        }

        public override void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) {
            GraphicsManager.Draw(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
        }

        public override void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color) {
            GraphicsManager.DrawString(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, spriteFont, text, position, color);
        }

        public override void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color) {
            GraphicsManager.DrawString(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, spriteFont, text, position, color);
        }

        public override void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) {
            GraphicsManager.DrawString(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public override void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) {
            GraphicsManager.DrawString(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public override void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) {
            GraphicsManager.DrawString(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public override void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) {
            GraphicsManager.DrawString(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        /// <summary>
        /// The Begin and End overrides use the same batch index, so each NuclearWinter Begin must
        /// be paired with this class's End.
        /// </summary>
        public override void Begin() {
            GraphicsManager.Begin(NUCLEAR_WINTER_SPRITE_BATCH_INDEX);
        }

        public override void Begin(SpriteSortMode sortMode, BlendState blendState) {
            GraphicsManager.Begin(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, sortMode, blendState);
        }

        public override void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState) {
            GraphicsManager.Begin(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, sortMode, blendState, samplerState, depthStencilState, rasterizerState);
        }

        public override void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect) {
            GraphicsManager.Begin(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect);
        }

        public override void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformMatrix) {
            GraphicsManager.Begin(NUCLEAR_WINTER_SPRITE_BATCH_INDEX, sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect, transformMatrix);
        }

        public override void End() {
            GraphicsManager.End(NUCLEAR_WINTER_SPRITE_BATCH_INDEX);
        }
    }
}

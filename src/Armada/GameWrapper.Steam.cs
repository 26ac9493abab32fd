/*
 * Boots the game and runs its frame loop. The constructor registers platform, stats, achievements,
 * lobby and session services, applies the saved graphics options, and settles on a screen mode
 * that Resolution accepts. Initialize and LoadContent then build the state shell, load shared
 * content and fill DataSets from XML folders; the single-player, multiplayer and mod sets each
 * start as a clone of the core set. Mod switching swaps the content root and rebuilds the mod
 * DataSet. Each frame overlaps world drawing on background tasks with simulation and per-draw
 * updates, and skips rendering while the graphics device is lost.
 */
using Armada.ArenaUtil;
using Armada.Graphics;
using Armada.Graphics.Particles;
using Armada.Network;
using Armada.Server;
using Armada.Types;
using Armada.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using NuclearWinter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.IO;
using Armada.SessionUtil;
using System.Media;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Media;
using System.Reflection;

namespace Armada {
  public partial class GameWrapper : NuclearWinter.NuclearGame {

    public static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Nominal frame length of one thirtieth of a second (about 0.0333 s). It is a mutable static
    /// field, not a constant.
    /// </summary>
    public static float FrameTime = 1f / 30f;

    #region variables
    /// <summary>
    /// LoadContent reads this to choose between first-time setup and the reload branch. It ends up
    /// true only if the intro-video step at the end of LoadContent finishes without throwing.
    /// </summary>
    private bool _isContentLoaded;
    /// <summary>
    /// Running hash of loaded asset data. LoadDataDir resets it at the start of every call and
    /// folds a value in per file only when the GetAssetHash debugging option is on. AssetHash
    /// exposes it reinterpreted as unsigned.
    /// </summary>
    private static int _assetHash;
    /// <summary>
    /// Assembly version string, captured once in the constructor and exposed through VersionHash
    /// and VersionHashInt.
    /// </summary>
    private static string _version;
    /// <summary>
    /// Copy of IsActive, taken at the start of each UpdatePerDraw.
    /// </summary>
    private bool _wasJustActive;
    /// <summary>
    /// Set by the device lost and reset handlers, and recomputed from the device status at the
    /// start of every Draw. While it is true, Draw renders nothing.
    /// </summary>
    private bool _deviceLost = false;
    #endregion

    /// <summary>
    /// Cleared by the Deactivated handler whenever the window loses focus.
    /// </summary>
    public bool ConstrainCursor;

    /// <summary>
    /// Global property indicating if this game instance is running in demo mode.
    /// </summary>
    public const bool DemoMode = false;

    /// <summary>
    /// Thank you P/Invoke
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ClipCursor")]
    private static extern void ClipCursor(ref Microsoft.Xna.Framework.Rectangle rect);
    /// <summary>
    /// Pointer overload, so that IntPtr.Zero can be passed. Win32 ClipCursor treats a null
    /// rectangle as releasing the cursor to move anywhere.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ClipCursor")]
    private static extern void ClipCursor(IntPtr rect);

    /// <summary>
    /// Property for checking the state of the internal game state machine
    /// </summary>
    internal GameStates.GameStateShell StateShell { get; private set; }

    /// <summary>
    /// The intro video loaded along with the content.
    /// </summary>
    public static Video IntroVideo { get; private set; }

    /// <summary>
    /// May be null. Draw reads its state each frame to refresh IntroVideoPlaying.
    /// </summary>
    public static VideoPlayer VideoPlayer { get; set; }

    /// <summary>
    /// Cached once per Draw, so IntroVideoPlaying reports the player state as of the last frame
    /// rather than querying it live.
    /// </summary>
    private static bool _videoPlaying;
    public static bool IntroVideoPlaying {
      get { return _videoPlaying; }
    }

    /// <summary>
    /// Cache the DevConsole in the core GameWrapper for easy access.
    /// </summary>
    public DevConsole DevConsole;

    /// <summary>
    /// Widget that displays whenever files are being loaded.
    /// </summary>
    public WidgetLoading LoadingWidget;

    /// <summary>
    /// Helper structure for loading/unloading files from disk.
    /// </summary>
    public class EventArgsDiskIO {
      /// <summary>
      /// Shown by OnLoadEvent only when IsComplete is false. When IsComplete is true, the widget is
      /// hidden and this text is ignored.
      /// </summary>
      public string LoadingText;
      public bool IsComplete;
    }

    /// <summary>
    /// Event dispatcher for notifing any interested parties that the 
    /// game window has regained focus.
    /// </summary>
    public Utils.EventListener<EventArgs> FocusRegainedEvent = new Utils.EventListener<EventArgs>();

    /// <summary>
    /// Dispatchers whose payload is the SessionManager itself rather than an EventArgs.
    /// </summary>
    public Utils.EventListener<Armada.SessionUtil.SessionManager> SessionStartedEvent = new Utils.EventListener<Armada.SessionUtil.SessionManager>();
    public Utils.EventListener<Armada.SessionUtil.SessionManager> SessionEndedEvent = new Utils.EventListener<Armada.SessionUtil.SessionManager>();

    /// <summary>
    /// Event Dispatcher for notifying interested parties that an invitation
    /// to join a game has been accepted and they should transition to the
    /// WaitingToJoin state.
    /// </summary>
    public static Utils.EventListener<EventArgsGameInvite> GameInviteAcceptedEvent = new Utils.EventListener<EventArgsGameInvite>();

    /// <summary>
    /// Event dispatcher for notifying any interested parties that the
    /// content is being reloaded
    /// </summary>
    public static Utils.EventListener<ContentManager> OnLoadContent = new Utils.EventListener<ContentManager>();

    /// <summary>
    /// Event dispatcher for notifing any interested parties that the
    /// graphics device has been reset.
    /// </summary>
    public static Utils.EventListener<EventArgs> OnGraphicsDeviceResetEvent = new Utils.EventListener<EventArgs>();

    /// <summary>
    /// Event dispatcher for notifing any interested parties that the
    /// graphics device has been lost.
    /// </summary>
    public static Utils.EventListener<EventArgs> OnGraphicsDeviceLostEvent = new Utils.EventListener<EventArgs>();

    /// <summary>
    /// Event dispatcher for notifying interested parties that files
    /// are being loaded
    /// </summary>
    static Utils.EventListener<EventArgsDiskIO> OnLoadingEvent = new Utils.EventListener<EventArgsDiskIO>();

    /// <summary>
    /// Selects which DataSet SetActiveDataSet activates. Entering or leaving Mod also resets the
    /// texture atlas.
    /// </summary>
    public enum DataSets {
      SinglePlayer,
      Multiplayer,
      Mod
    }

    /// <summary>
    /// The DataSet shared as the base of all other DataSets
    /// </summary>
    private ArmadaData.DataSet _dataCore;

    /// <summary>
    /// The DataSet used by GameWrapper in single player mode
    /// </summary>
    public ArmadaData.DataSet _dataSinglePlayer;

    /// <summary>
    /// Lobby passed to the constructor and handed to GameStateShell in Initialize. It stays
    /// LobbyId.Nil unless the caller supplied one.
    /// </summary>
    private LobbyId _connectLobby = LobbyId.Nil;

    /// <summary>
    /// Callback to invoke once the client is finished initializing.
    /// </summary>
    private Action<GameWrapper> _onStart;

    long accumulatedTimeSinceTick;
    public const long TickTime = 333333;
    /// <summary>
    /// Started in the constructor, then stopped and nulled in the first Draw, so the startup
    /// duration is logged exactly once.
    /// </summary>
    private System.Diagnostics.Stopwatch _loadTime;

    /// <summary>
    /// Construct a new instance of GameWrapper.
    /// </summary>
    public GameWrapper(LobbyId connectLobby, Action<GameWrapper> onStart) : base(true) {
      _loadTime = new System.Diagnostics.Stopwatch();
      _loadTime.Start();

      // Hooked before the device is created, so OnPreparingDeviceSettings can adjust the
      // multisample count the device is built with.
      Graphics.PreparingDeviceSettings += OnPreparingDeviceSettings;


      // Stored here and invoked as the last constructor step, after the options, resolution and
      // DevConsole are ready.
      _onStart = onStart;

      // Hook teh Exit event so that we can clean up and ensure we don't
      // leave the game in a bad state.
      Exiting += OnExit;

      // Receive window-focus events and dispatch them via an event
      // so that objects in the system can react.
      Activated += (sender, args) => {
        // Window focus regained is forwarded to FocusRegainedEvent so other objects can react
        // without subscribing to the window directly.
        FocusRegainedEvent.FireEvent(sender, args);
      };
      Deactivated += (sender, args) => {
        // Losing focus turns off ConstrainCursor, so nothing keeps the cursor constrained while
        // another window is active.
        ConstrainCursor = false;
      };

      // OnLoadingEvent is static, so each GameWrapper instance that is constructed adds its own
      // OnLoadEvent listener to every later FireLoadingEvent call.
      OnLoadingEvent.Listen(OnLoadEvent);

      AsyncOperationManager.Init();

      // Get platform-specific data
      PlatformManager platformManager = null;

      // The manager is constructed, initialized and only then assigned, so PlatformManager.Use
      // returns a ready instance. The matchmaking and leaderboard Init calls below run after that
      // assignment.
      platformManager = new GalaxyManager(this);
      ArmadaDebug.DebugTools.Write("GA_Log: pman = new GalaxyManager(this) return " + platformManager, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: " + platformManager + ".Init();", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      platformManager.Init();
      PlatformManager.Assign(platformManager);

      PlatformMatchmaking.Init();
      PlatformLeaderboard.Init();

      PlatformStats stats = null;

      // Same construct, Init, then Assign order as the platform manager. The achievements manager
      // below follows it too.
      stats = new SteamStats();
      stats.Init();
      PlatformStats.Assign(stats);

      AchievementsManager mgr = new AchievementsManager(this);
      mgr.Init();
      AchievementsManager.Assign(mgr);

      // The lobby manager is initialized here with this game; its lobby controllers are set up
      // later in Initialize.
      Singleton<Armada.Network.LobbyManager>.Use.Init(this);

      ArmadaData.FilesystemManager.Init();

      SessionIO.Init(this);
      Singleton<DiscordGameBridge>.Use.Init();

      // The try block logs build info that includes the Steam app build id. If any of those calls
      // throws, the catch logs only the build id and asset hash. At this point this instance has
      // loaded no assets, so on a first start the hash logged is the static field's default of
      // zero.
      _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      try {
        ArmadaDebug.DebugTools.Write("ASSET HASH: " + _assetHash, ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);
        ArmadaDebug.DebugTools.Write("BUILD ID: " + _version, ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);
        ArmadaDebug.DebugTools.Write("CROSSPLAY: YES", ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);
        ArmadaDebug.DebugTools.Write("STEAM APP BUILD ID: " + Steamworks.SteamApps.GetAppBuildId().ToString(), ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);
        ArmadaDebug.DebugTools.Write("STEAMWORKS SDK VERSION: " + "1.51", ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);
        ArmadaDebug.DebugTools.Write("STEAMWORKS NET VERSION: " + "15.0.1", ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);
      } catch (Exception) {
        ArmadaDebug.DebugTools.Write("BUILD ID: " + _version, ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);
        ArmadaDebug.DebugTools.Write("ASSET HASH: " + _assetHash, ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);
      }

      _connectLobby = connectLobby;
      // A zero InactiveSleepTime keeps the game loop from sleeping between frames while the window
      // is not focused.
      InactiveSleepTime = new TimeSpan(0L);
      // Options are loaded and then immediately written back before any graphics setting is read
      // from them.
      SessionIO.LoadOptions();
      SessionIO.SaveOptions();
      Graphics.SynchronizeWithVerticalRetrace = ArmadaData.OptionsData.Active.Graphics.Vsync;
      Graphics.PreferredBackBufferWidth = ArmadaData.OptionsData.Active.Graphics.ResolutionWidth;
      Graphics.PreferredBackBufferHeight = ArmadaData.OptionsData.Active.Graphics.ResolutionHeight;
      // Requesting multisampling yields a nonzero sample count, which OnPreparingDeviceSettings
      // then replaces with 4.
      Graphics.PreferMultiSampling = true;
      Window.IsBorderless = (ArmadaData.OptionsData.Active.Graphics.Display == ArmadaData.OptionsData.GraphicsOptions.WindowMode.BORDERLESS);
      Graphics.IsFullScreen = (ArmadaData.OptionsData.Active.Graphics.Display == ArmadaData.OptionsData.GraphicsOptions.WindowMode.FULLSCREEN);
      // With HardwareModeSwitch off, fullscreen does not change the display's hardware mode.
      Graphics.HardwareModeSwitch = false;
      Graphics.GraphicsProfile = GraphicsProfile.HiDef;

      // Fallback chain for the screen mode. The saved resolution is tried first; if
      // Resolution.Initialize returns false, the desktop's current mode is tried; if that also
      // fails, the last entry of SupportedDisplayModes is used. For example, a saved 2560x1440
      // rejected on a 1920x1080 desktop retries at 1920x1080. The third Initialize result is not
      // checked.
      ScreenMode mode = new ScreenMode(ArmadaData.OptionsData.Active.Graphics.ResolutionWidth, ArmadaData.OptionsData.Active.Graphics.ResolutionHeight);
      if (!Resolution.Initialize(Graphics, mode, Graphics.IsFullScreen)) {
        mode = new ScreenMode(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width, GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height);
        if (!Resolution.Initialize(Graphics, mode, Graphics.IsFullScreen)) {
          var enumerator = GraphicsAdapter.DefaultAdapter.SupportedDisplayModes.GetEnumerator();
          DisplayMode m = enumerator.Current;
          // After the loop, m holds the final mode in enumeration order.
          while(enumerator.MoveNext())
          {
             m = enumerator.Current;
          }
          mode = new ScreenMode(m.Width, m.Height);
          Resolution.Initialize(Graphics, mode, Graphics.IsFullScreen);
        }
      }
      // The in-memory options are overwritten with the mode actually used, so after a fallback
      // they no longer hold the rejected size.
      ArmadaData.OptionsData.Active.Graphics.ResolutionWidth = mode.Width;
      ArmadaData.OptionsData.Active.Graphics.ResolutionHeight = mode.Height;
      IsMouseVisible = true;
      // Content root taken from the options. SetActiveDataSet later replaces it with "content"
      // when LoadContent activates the multiplayer set.
      Content.RootDirectory = ArmadaData.OptionsData.Active.ContentRoot;

      // Created before _onStart runs, so the callback can already use DevConsole.
      DevConsole = new DevConsole(this);

      // Free to start initializing now
      _onStart(this);
    }

    /// <summary>
    /// Any nonzero sample count is forced to 4; a count of 0 means disabled and is left alone.
    /// </summary>
    private void OnPreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e) {
      PresentationParameters pp = e.GraphicsDeviceInformation.PresentationParameters;
      if (pp.MultiSampleCount > 0) { // 0 is disabled
        pp.MultiSampleCount = 4;
      }
    }

    /// <summary>
    /// Initializes this object.
    /// </summary>
    protected override void Initialize() {
      base.Initialize();

      // The state shell receives the lobby captured by the constructor. It is switched to only
      // after all the singletons below have been initialized.
      StateShell = new GameStates.GameStateShell(this, _connectLobby);

      // Initialize any static resources we'll be using
      Graphics.GraphicsDevice.DeviceReset += GraphicsDevice_DeviceReset;
      // Both device events route through CancelRenderTasks, so no background draw task is queued
      // to start against a device that is going away.
      Graphics.GraphicsDevice.DeviceLost += GraphicsDevice_DeviceLost;

      Singleton<Armada.Graphics.EntitySpriteBatcher>.Use.Init(Content);

      Singleton<GameInputManager>.Use.Init(InputMgr);
      Singleton<Armada.Network.MatchmakingStats>.Use.Init();

      Session.InitClasses();

      Singleton<Armada.Network.LobbyManager>.Use.InitLobbyControllers();

      // The state switch comes after the sprite batcher, input, matchmaking stats, session classes
      // and lobby controllers are set up.
      GameStateMgr.SwitchState(StateShell);

      // With fixed time steps off, each frame reports its real elapsed time; Draw derives its
      // deltas from ElapsedGameTime.
      IsFixedTimeStep = false;
      Rectangle rect = TitleSafeArea;
      ArmadaDebug.DebugTools.Write("TitleSafeArea: " + rect.ToString(), ArmadaDebug.DebugTools.Categories.None, ArmadaDebug.DebugTools.Importance.INFO);

      ResetScissorRect(true);
    }

    public static string VersionHash {
      get { return _version; }
    }

    public static int VersionHashInt {
      get {
        int id;
        return int.TryParse(VersionHash, out id) ? id : 0;
      }
    }



    public static string AssetHash {
      // The cast to uint shows negative hashes as large positive numbers; for example, -1 is shown
      // as 4294967295.
      get { return ((uint)_assetHash).ToString(); }
    }

    /// <summary>
    /// Load your graphics content.
    /// </summary>
    protected override void LoadContent() {
      base.LoadContent();

      // The platform language drives the fonts, the GUI content and the localization tables loaded
      // below.
      string curLanguage = PlatformManager.Use.GetLanguage();

      // load all XNA managed content that will be used throughout the execution of the program
      GraphicsManager.LoadContent(this, Content, GraphicsDevice);
      // These four loads run on every LoadContent, on the first load and on each reload.
      ArmadaData.TextureManager.LoadContent(Content, GraphicsDevice);
      FontManager.LoadContent(Content, curLanguage);
      Singleton<GUIManager>.Use.LoadContent(Content, curLanguage);

      if (_isContentLoaded == false) {
        // first time loading

        Rectangle modeRect = new Rectangle(0, 0, ArmadaData.OptionsData.Active.Graphics.ResolutionWidth, ArmadaData.OptionsData.Active.Graphics.ResolutionHeight);
        // The loading widget starts fully transparent. It is anchored to the bottom-right with
        // offsets of 96 and 50 and laid out against the configured resolution. OnLoadEvent ignores
        // loading events until this assignment has run.
        LoadingWidget = new WidgetLoading(new NuclearWinter.UI.Screen(this, Singleton<GUIManager>.Use.DefaultUIStyle, ArmadaData.OptionsData.Active.Graphics.ResolutionWidth, ArmadaData.OptionsData.Active.Graphics.ResolutionHeight));
        LoadingWidget.Opacity = 0.0f;
        LoadingWidget.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateBottomRightAnchored(96, 50, LoadingWidget.ContentWidth, LoadingWidget.ContentHeight);
        LoadingWidget.DoLayout(modeRect);

        Singleton<AudioManager>.Use.LoadContent(Content);

        DevConsole.LoadContent();

        // The current language is set up and made primary, and the "fmod" table is also set up
        // with the flag false.
        ArmadaData.Localization.InitLanguage(curLanguage, true);
        ArmadaData.Localization.SetPrimaryLanguage(curLanguage);
        ArmadaData.Localization.InitLanguage("fmod", false);

        // Four sets are created. Core is filled in place, single-player and multiplayer are
        // replaced by clones of core and then filled, and _dataMod stays empty until
        // ActivateMultiplayerMod rebuilds it.
        _dataCore = new ArmadaData.DataSet();
        _dataSinglePlayer = new ArmadaData.DataSet();
        _dataMultiplayer = new ArmadaData.DataSet();
        _dataMod = new ArmadaData.DataSet();

        LoadXmlAssets("data/core", null, ref _dataCore);
        LoadXmlAssets("data/singleplayer", _dataCore, ref _dataSinglePlayer);
        LoadXmlAssets("data/multiplayer", _dataCore, ref _dataMultiplayer);
        // LoadXmlAssets already left the multiplayer set active. This call also resets
        // Content.RootDirectory to "content" and clears the single-player set's mod info.
        SetActiveDataSet(DataSets.Multiplayer);

        SessionDescription.InitDefault();

        SessionIO.GetWorlds("worlds", 0, false, false);

        Singleton<ArmadaData.PivotManager>.Use.LoadPivotOverrides();
      } else {
        // reloading!
        OnLoadContent.FireEvent(this, Content);
      }

      // The flag is cleared here and set true only after the intro-video step completes. If
      // Content.Load throws, the exception is swallowed, the flag stays false, and the next
      // LoadContent takes the first-time branch again. When cinematics are disabled, IntroVideo is
      // left unchanged.
      _isContentLoaded = false;
      try {
        if (ArmadaData.OptionsData.Active.Graphics.CinematicQuality != ArmadaData.OptionsData.GraphicsOptions.CinematicQualitySetting.Disabled) {
          IntroVideo = Content.Load<Video>(ArmadaData.OptionsData.Active.Graphics.VideoPath);
        }
        _isContentLoaded = true;
      } catch (Exception) {

      }
    }

    /// <summary>
    /// Reload the game assets because a Session is being started
    /// </summary>
    public void ReloadAssets(Session session, bool fromModDirectory) {
      // Dump all current asset data
      ArmadaData.DataSet.Active.DumpAllData();
      LoadXmlAssets("data/core", null, ref _dataCore);
      LoadXmlAssets("data/singleplayer", _dataCore, ref _dataSinglePlayer);
      LoadXmlAssets("data/multiplayer", _dataCore, ref _dataMultiplayer);

      foreach (var entity in session.World.Entities) {
        entity.ReloadData();
      }
      session.World.Particles.ReloadData();
    }

    /// <summary>
    /// Static entry point used to show or hide the loading widget. It wraps the text and completion
    /// flag into EventArgsDiskIO for every listener.
    /// </summary>
    public static void FireLoadingEvent(object sender, string loadingText, bool isComplete) {
      OnLoadingEvent.FireEvent(sender, new EventArgsDiskIO {
        LoadingText = loadingText,
        IsComplete = isComplete
      });
    }

    void OnLoadEvent(object sender, EventArgsDiskIO args) {
      // Loading events fired before the first LoadContent has created the widget are dropped.
      if (LoadingWidget == null) {
        return;
      }

      // When loading completes, the widget is hidden and the text is not updated; otherwise the
      // new text is set before the widget is shown.
      if (args.IsComplete) {
        LoadingWidget.Hide();
      } else {
        LoadingWidget.SetText(args.LoadingText);
        LoadingWidget.Show();
      }
    }

    /// <summary>
    /// Set the currently active DataSet to be used by the game.
    /// This DataSet will be used for all assets.
    /// </summary>
    public void SetActiveDataSet(DataSets d) {
      // The atlas is reset both when moving to the mod set and when leaving it, because the
      // current active set is checked too. For example, Mod to Multiplayer resets it because
      // _dataMod is still active at this point.
      if (d == GameWrapper.DataSets.Mod || ArmadaData.DataSet.Active == _dataMod) {
        // While transitioning to or from mod dataset, have to reset atlas to ensure only assets for that dataset are loaded
        TextureAtlas.Reset();
      }

      switch (d) {
        case (DataSets.SinglePlayer):
          // Both non-mod cases reset the content root to "content" and clear the single-player
          // set's mod info. The Mod case leaves the root alone; ActivateMultiplayerMod sets it
          // right after.
          Content.RootDirectory = "content";
          _dataSinglePlayer.ResetModInfo();
          ArmadaData.DataSet.SetActive(_dataSinglePlayer);
          return;
        case (DataSets.Multiplayer):
          Content.RootDirectory = "content";
          _dataSinglePlayer.ResetModInfo();
          ArmadaData.DataSet.SetActive(_dataMultiplayer);
          return;
        case (DataSets.Mod):
          ArmadaData.DataSet.SetActive(_dataMod);
          return;
      }
    }

    /// <summary>
    /// Switch the multiplayer data to the given mod, or back to the unmodded
    /// data when the identifier is empty or "0".
    /// </summary>
    public void ActivateMultiplayerMod(string modIdentifier) {
      // The request is a no-op when the identifier already matches the active set's published id
      // or its mod path, both compared as strings.
      if (modIdentifier.Equals(ArmadaData.DataSet.Active.GetModInfo().PublishedId) || modIdentifier.Equals(ArmadaData.DataSet.Active.GetModInfo().ModPath)) {
        return;
      }

      string modPath = "";
      // "0" or an empty string means no mod. modPath stays empty, so the content root below
      // stays the content folder.
      if (modIdentifier.Equals("0") || modIdentifier.Length < 1) {
        // The active set's mod info is replaced before switching back to the multiplayer set.
        ArmadaData.DataSet.Active.SetModInfo(new ModInfo(true));
        SetActiveDataSet(DataSets.Multiplayer);
        ArmadaDebug.DebugTools.Write("Resetting to unmodded Multiplayer DataSet.", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      } else {
        // The mod set is activated first, which resets the atlas, and is then emptied before its
        // data is rebuilt below.
        SetActiveDataSet(DataSets.Mod);
        ArmadaData.DataSet.Active.DumpAllData();
        modPath = GetPathFromModIdentifier(modIdentifier);
        if (modPath.Length < 1) {
          // An empty path from the first lookup is retried every 500 ms for up to 5000 ms,
          // blocking the calling thread for up to about five seconds.
          modPath = RetryGettingModPathFromIdentifier(modIdentifier, 500, 5000);
        }
      }

      // In both branches this ends with textures and GUI reloaded from the chosen root, and with
      // _dataMod rebuilt from core plus multiplayer data. LoadXmlAssets makes that set active,
      // including when no mod was requested.
      Content.RootDirectory = modPath.Length > 0 ? modPath : "content";
      ArmadaData.TextureManager.ReLoadContent(Content, GraphicsDevice);
      Singleton<GUIManager>.Use.LoadContent(Content, PlatformManager.Use.GetLanguage());
      LoadXmlAssets("data/multiplayer", _dataCore, ref _dataMod, modPath);
    }

    /// <summary>
    /// The elapsed counter advances by retryInterval without measuring real time. With 500 and
    /// 5000, the loop runs while elapsed is 0 through 4500, giving at most 10 attempts after the
    /// caller's first one. An error is logged only if every attempt returned an empty path.
    /// </summary>
    private string RetryGettingModPathFromIdentifier(string modIdentifier, int retryInterval, int maxTotalRetryTime) {
      int elapsed = 0;
      string modPath = "";
      while (modPath.Length < 1 && elapsed < maxTotalRetryTime) {
        Thread.Sleep(retryInterval);
        modPath = GetPathFromModIdentifier(modIdentifier);
        elapsed += retryInterval;
      }

      if (modPath.Length < 1) {
        ArmadaDebug.DebugTools.Error("Failed to get ModPath from Identifier " + modIdentifier + " within " + maxTotalRetryTime + "ms.", ArmadaDebug.DebugTools.Categories.None);
      }
      return modPath;
    }

    /// <summary>
    /// A purely numeric identifier such as "123456" is treated as a published id and resolved
    /// through the workshop mod info. Anything else, such as "mods/foo", is returned unchanged as a
    /// path. An empty ModPath from the lookup is what makes the caller retry.
    /// </summary>
    private string GetPathFromModIdentifier(string modIdentifier) {
      ArmadaDebug.DebugTools.Write("Trying to get ModPath from modIdentifier: " + modIdentifier, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ulong publishedId;
      if (ulong.TryParse(modIdentifier, out publishedId)) {
        ModInfo modInfo = SessionIO.LoadWorkshopModInfo(publishedId, GameRules.Usage.Game, false);
        return modInfo.ModPath;
      }
      return modIdentifier;
    }

    /// <summary>
    /// With baseData, the caller's field is replaced through ref by a clone of baseData; with null,
    /// the existing set is filled in place. The roots to scan are the mod directory first, if one
    /// is given, then each configured ModDirectories entry, each combined with path.
    /// </summary>
    private void LoadXmlAssets(string path, ArmadaData.DataSet baseData, ref ArmadaData.DataSet loadInto, string modDirectory = "") {
      if (baseData != null) {
        loadInto = baseData.Clone() as ArmadaData.DataSet;
      }
      loadInto.SetMod(modDirectory);
      List<string> contentRoots = new List<string>();
      if (modDirectory.Length > 0) {
        contentRoots.Add(Path.Combine(modDirectory, path));
      }

      foreach (var root in ArmadaData.OptionsData.Active.Other.ModDirectories) {
        contentRoots.Add(Path.Combine(root, path));
      }

      // The set being filled is made active here, because the assignments below write through
      // DataSet.Active.
      ArmadaData.DataSet.SetActive(loadInto);
      // Only the first root whose balance.xml loads supplies balance data; the remaining roots are
      // not tried. For example, with a mod root and one configured root, a balance file in the mod
      // root means the second root's balance.xml is never read.
      bool newBalanceData = false;
      foreach (var root in contentRoots) {
        newBalanceData = LoadBalanceData(root, loadInto, newBalanceData);
        if (newBalanceData) {
          break;
        }
      }

      string mainContentRoot = ArmadaData.Filesystem.CONTENT_ROOT;
      foreach (var root in contentRoots) {
        var contentRoot = root;
        // A root is replaced by the main content root only when the combined string is empty.
        if (string.IsNullOrEmpty(contentRoot)) {
          contentRoot = mainContentRoot;
        }
        // For every root, each entity type's folder is loaded and then its class content is
        // loaded. The decks and named lookups below are repeated on each root pass, so the values
        // from the last root's pass are the ones that remain.
        foreach (var type in GameUtils.EntityTypes) {
          LoadData(Content, type.DataType, contentRoot, type.DataDir, loadInto);
        }
        ArmadaDebug.DebugTools.Write("Asset hash is {0}", _assetHash, ArmadaDebug.DebugTools.Categories.Initialization, ArmadaDebug.DebugTools.Importance.INFO);

        foreach (var type in GameUtils.EntityTypes) {
          ArmadaData.DataSet.Active.LoadClassContent(Content, type.DataType);
        }

        // Standard species
        ArmadaData.DataSet.Active.StandardDecks = SessionIO.LoadDecks(Path.Combine(mainContentRoot, "data/decks"));

        // Factions
        ArmadaData.DataSet.Active.Factions[0] = ArmadaData.Entities.FactionData.GetData("commoners");
        ArmadaData.DataSet.Active.Factions[1] = ArmadaData.Entities.FactionData.GetData("capitalists");
        ArmadaData.DataSet.Active.Factions[2] = ArmadaData.Entities.FactionData.GetData("clergy");
        ArmadaData.DataSet.Active.Factions[3] = ArmadaData.Entities.FactionData.GetData("military");
        ArmadaData.DataSet.Active.NeutralFaction = ArmadaData.Entities.FactionData.GetData("neutral");

        // Stasuses
        ArmadaData.DataSet.Active.Stim = ArmadaData.StatusEffectData.GetData("status_stim");
        ArmadaData.DataSet.Active.Daze = ArmadaData.StatusEffectData.GetData("status_daze");
        ArmadaData.DataSet.Active.Poisoned = ArmadaData.StatusEffectData.GetData("status_poisoned");
        ArmadaData.DataSet.Active.Healing = ArmadaData.StatusEffectData.GetData("status_healing");
        ArmadaData.DataSet.Active.FlyingVision = ArmadaData.StatusEffectData.GetData("status_flyingvision");
        ArmadaData.DataSet.Active.Blinded = ArmadaData.StatusEffectData.GetData("status_blinded");
        ArmadaData.DataSet.Active.Revealed = ArmadaData.StatusEffectData.GetData("status_revealed");

        ArmadaData.DataSet.Active.Burning = ArmadaData.StatusEffectData.GetData("status_burning");
        ArmadaData.DataSet.Active.Freezing = ArmadaData.StatusEffectData.GetData("status_freezing");
        ArmadaData.DataSet.Active.Aflame = ArmadaData.StatusEffectData.GetData("status_aflame");


        // Structures
        ArmadaData.DataSet.Active.FarmData = ArmadaData.StructureData.GetData("structure_farm");
        ArmadaData.DataSet.Active.GristmillData = ArmadaData.StructureData.GetData("structure_gristmill");
        ArmadaData.DataSet.Active.CampfireData = ArmadaData.StructureData.GetData("structure_campfire");
        ArmadaData.DataSet.Active.CabinData = ArmadaData.StructureData.GetData("structure_cabin");

        // Actors
        ArmadaData.DataSet.Active.PigData = ArmadaData.ActorData.GetData("pig");

        // Minerals
        ArmadaData.DataSet.Active.CampsiteData = ArmadaData.MineralData.GetData("campsite");
        ArmadaData.DataSet.Active.WindmillData = ArmadaData.MineralData.GetData("windmill");
        ArmadaData.DataSet.Active.FarmlandData = ArmadaData.MineralData.GetData("farmland");

        // UI
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_loser1", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_loser2", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_loser3", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_winner1", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_winner2", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_winner3", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_loserfaction1", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_loserfaction2", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_loserfaction3", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_winnerfaction1", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_winnerfaction2", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_winnerfaction3", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/matchover/feast_01_bg", true);

        // Arena
        ArmadaData.TextureManager.GetTexture("ui/portraits/arena/tier1", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/arena/tier2", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/arena/tier3", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/arena/tier4", true);
        ArmadaData.TextureManager.GetTexture("ui/portraits/arena/tier5", true);
      }
    }

    /// <summary>
    /// Returns true only when this call stored new balance data. It returns false if the file is
    /// missing or fails to parse, since any exception is swallowed, and also when balance data was
    /// already loaded by an earlier root. PostLoad runs on the stored data before returning.
    /// </summary>
    public bool LoadBalanceData(string contentRoot, ArmadaData.DataSet loadInto, bool newBalanceDataLoaded) {
      try {
        XmlSerializer balanceDataSerializer = new XmlSerializer(typeof(ArmadaData.BalanceData));
        string balanceXmlPath = Path.Combine(contentRoot, "balance.xml");
        ArmadaData.BalanceData balanceData = SessionIO.LoadFromXml<object>(balanceXmlPath, balanceDataSerializer) as ArmadaData.BalanceData;
        if (balanceData != null && !newBalanceDataLoaded) {
          loadInto.BalanceData = balanceData;
          loadInto.BalanceData.PostLoad();
          return true;
        }
        return false;
      } catch (Exception) {
        return false;
      }
    }

    /// <summary>
    /// A missing folder is skipped silently. Otherwise one serializer for the type is built and
    /// shared by every file under the folder.
    /// </summary>
    public void LoadData(ContentManager content, Type type, string contentRoot, string path, ArmadaData.DataSet dataSet) {
      string xmlPathFull = Path.Combine(contentRoot, path);
      if (!Directory.Exists(xmlPathFull)) {
        return;
      }

      XmlSerializer xmlSerializer = new XmlSerializer(type);
      LoadDataDir(content, xmlSerializer, dataSet, xmlPathFull, true);
    }

    public void LoadDataDir(ContentManager content, XmlSerializer xmlSerializer, ArmadaData.DataSet dataSet, string path, bool isTopLevel) {
      // The hash restarts from a fixed seed on every call. After LoadXmlAssets it therefore
      // reflects only the last directory loaded, and only when the debugging option is on.
      _assetHash = -2128831035;
      // Every .xml file below the folder is loaded, including subfolders.
      string[] paths = Directory.GetFiles(path, "*.xml", SearchOption.AllDirectories);
      foreach (var rawRelativePath in paths) {
        Object rawData = SessionIO.LoadFromXml<object>(rawRelativePath, xmlSerializer);
        // Each file's name comes from sanitizing its full path, and that name is used both for the
        // lookup and for LoadContent into the target set.
        ArmadaData.BaseData baseData = dataSet.GetAnonData(ArmadaData.BaseData.SanitizeName(rawRelativePath), false);
        (rawData as ArmadaData.BaseData).LoadContent(content, GraphicsDevice, ArmadaData.BaseData.SanitizeName(rawRelativePath), dataSet);
        if (ArmadaData.OptionsData.Active.Debugging.GetAssetHash) {
          int dataHash = (rawData as ArmadaData.BaseData).GetDataHash();
          ArmadaDebug.DebugTools.Write("Asset: {0} | {1}", ArmadaData.BaseData.SanitizeName(rawRelativePath), dataHash, ArmadaDebug.DebugTools.Categories.Initialization, ArmadaDebug.DebugTools.Importance.VERBOSE);
          // Each file's hash is XORed into the running value and multiplied by a fixed constant.
          // The int arithmetic wraps on overflow rather than failing.
          _assetHash = (_assetHash ^ (int)dataHash) * (int)16777619;
        }
      }
    }

    // Handles local GraphicsDevice.DeviceReset events
    private void GraphicsDevice_DeviceReset(object sender, EventArgs e) {
      // Reset handling: pending render tasks are cancelled, GraphicsManager is pointed at the
      // device, and the device is flagged lost if it is still not usable. Listeners are notified
      // last.
      ArmadaDebug.DebugTools.Warn("GameWrapper: 'DeviceReset' received from GraphicsDevice!", ArmadaDebug.DebugTools.Categories.None);

      CancelRenderTasks();

      GraphicsManager.UpdateDevice(sender as GraphicsDevice);

      if (GraphicsDevice.IsDisposed || GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal) {
        _deviceLost = true;
      }

      OnGraphicsDeviceResetEvent.FireEvent(sender, e);
    }

    // Handles local GraphicsDevice.DeviceLost events
    private void GraphicsDevice_DeviceLost(object sender, EventArgs args) {
      // Unlike a reset, a loss always flags the device, so the next Draw re-checks the device
      // before drawing anything.
      ArmadaDebug.DebugTools.Warn("GameWrapper: 'DeviceLost' received from GraphicsDevice!", ArmadaDebug.DebugTools.Categories.None);

      GraphicsManager.UpdateDevice(sender as GraphicsDevice);

      CancelRenderTasks();

      _deviceLost = true;
      OnGraphicsDeviceLostEvent.FireEvent(sender, args);
    }

    /// <summary>
    /// Cancels and disposes both token sources without nulling the fields; DrawInternal creates
    /// fresh sources at the start of each frame. A token passed to StartNew only stops a task that
    /// has not started yet; a delegate already running is not interrupted.
    /// </summary>
    private void CancelRenderTasks() {
      if (_drawWorldCancelToken != null) {
        try {
          _drawWorldCancelToken.Cancel();
        }
        catch (Exception e) {
          ArmadaDebug.DebugTools.Error("Cancelling _drawWorldTask threw: ", e, ArmadaDebug.DebugTools.Categories.None);
        }
        finally {
          _drawWorldCancelToken.Dispose();
        }
      }

      if (_prepDrawCancelToken != null) {
        try {
          _prepDrawCancelToken.Cancel();
        }
        catch (Exception e) {
          ArmadaDebug.DebugTools.Error("Cancelling _prepDrawWorldTask threw: ", e, ArmadaDebug.DebugTools.Categories.None);
        }
        finally {
          _prepDrawCancelToken.Dispose();
        }
      }
    }

    protected override void UnloadContent() {

    }

    public void ClearPlayerInCharge() {
      // Teardown order: the platform's active user, the party and PlayerInCharge are cleared, then
      // the keyboard is mapped back to its default player.
      ArmadaDebug.DebugTools.Warn("GA_Log: GameWrapper.ClearPlayerInCharge called.", ArmadaDebug.DebugTools.Categories.None);
      PlatformManager.Use.ClearActiveUser(this);
      Party.Active.Clear();
      PlayerInCharge = null;
      ResetKeyboardPlayerIndex();
    }

    public void ResetKeyboardPlayerIndex() {
      // The keyboard maps to player one when controller 1 shares it, and to player four otherwise.
      InputMgr.KeyboardPlayerIndex = ArmadaData.OptionsData.Active.Other.Controller1SharesKeyboard ? PlayerIndex.One : PlayerIndex.Four;
    }

    /// <summary>
    /// Rebuilds the party as a single member for the given pad. An existing local user is reused if
    /// one exists; otherwise one is acquired. The member index is the enum value, so
    /// PlayerIndex.Two gives 1.
    /// </summary>
    public Party.Member SetPlayerInCharge(PlayerIndex index) {
      ArmadaDebug.DebugTools.Write("GA_Log: GameWrapper.SetPlayerInCharge(index = " + index + ") called", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      Party.Active.Clear();
      int indexInt = (int)index;
      Party.Member singleMember;
      User user = PlatformManager.Use.GetLocalUser(index, false);
      ArmadaDebug.DebugTools.Write("GA_Log:      (user == null) " + (user == null), ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      if (user == null) {
        user = PlatformManager.Use.AquireLocalUser(index);
      }
      ArmadaDebug.DebugTools.Write("GA_Log: user info +++++++++++++++++++++++++++++++++++++++++++++++++++++", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: user.AllowOnline=" + user.AllowOnline, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: user.IsReleased=" + user.IsReleased, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: user.LoggedInToRemoteService=" + user.LoggedInToRemoteService, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: user.Name=" + user.Name, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: user.OfflineHandle=" + user.OfflineHandle, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: user.OnlineHandle=" + user.OnlineHandle, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: user.PlayerIndex=" + user.PlayerIndex, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: user info -----------------------------------------------------", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      if (user == null) {
        throw new Exception("Player.Nil returned by GetLocalPlayer (and AquireLocalUser)");
      }
      // The player id is built from the user's offline handle and name, and that handle, cast to
      // int, is registered as the platform's active user.
      NetPlayerId offlineNetPlayerId = NetPlayerId.Offline(user.OfflineHandle);
      PlayerId playerId = PlayerId.Player(offlineNetPlayerId, user.Name);
      PlatformManager.Use.SetActiveUser((int)offlineNetPlayerId.Handle, this);

      singleMember = new Party.Member(playerId, indexInt, true);
      Party.Active.Add(singleMember);

      PlayerInCharge = index;
      return singleMember;
    }

    protected void UpdatePerDraw(GameTime gameTime) {
      // Elapsed ticks are converted to seconds; for example, 166667 ticks of 100 ns give about
      // 0.0167 s.
      float deltaTimeRealtimeSeconds = (float)((float)gameTime.ElapsedGameTime.Ticks / 1e7f);

      _wasJustActive = IsActive;

      // Client, lobby and platform updates run first; the message queue is sent after them and
      // before the platform late update and the state update.
      Singleton<GameClient>.Use.Update(deltaTimeRealtimeSeconds);
      Singleton<Armada.Network.LobbyManager>.Use.Update(deltaTimeRealtimeSeconds);
      PlatformManager.Use.Update(deltaTimeRealtimeSeconds);
      Singleton<GameClient>.Use.SendMsgQueue();

      PlatformManager.Use.LateUpdate();

      GameStateMgr.Update(gameTime);
    }

    /// <param name="gameTime">Time passed since the last call to Draw.</param>
    protected override void Draw(GameTime gameTime) {
      // The video state is sampled before anything else, so IntroVideoPlaying is current even on
      // frames that skip drawing.
      _videoPlaying = VideoPlayer != null && VideoPlayer.State == MediaState.Playing;

      // Only the first Draw sees a non-null stopwatch, which is how startup time is logged exactly
      // once.
      if (_loadTime != null) {
        var loadTime = _loadTime.Elapsed;
        _loadTime.Stop();
        _loadTime = null;
        ArmadaDebug.DebugTools.Write(ArmadaDebug.DebugTools.FormatDivider(string.Format("ELAPSED: {0}", loadTime.ToString())), ArmadaDebug.DebugTools.Categories.Initialization, ArmadaDebug.DebugTools.Importance.WARNING);
      }

      // The device status is checked fresh every frame. A DeviceLostException thrown while drawing
      // is swallowed and only sets the flag; the next frame checks the status again.
      _deviceLost = GraphicsDevice.IsDisposed || GraphicsDevice.GraphicsDeviceStatus != GraphicsDeviceStatus.Normal;
      if (_deviceLost) {
        return;
      }

      try {

        DrawInternal(gameTime);

      } catch (DeviceLostException) {
        _deviceLost = true;
      }
    }

    /// <summary>
    /// The world is drawn in a pipeline. The prep task started near the end of the previous frame
    /// is awaited, world drawing runs on a background task while UpdateSimulation runs here, and a
    /// new prep task is started to overlap the rest of this frame. On the first frame there is no
    /// prep task, so no world draw task runs.
    /// </summary>
    private void DrawInternal(GameTime gameTime) {
      float deltaTimeRealtimeSeconds = (float)((float)gameTime.ElapsedGameTime.Ticks / 1e7f);

      _drawWorldCancelToken = new CancellationTokenSource();
      _prepDrawCancelToken = new CancellationTokenSource();
      // Only the world draw and prep tasks see scaled time; with TimeScale 2, an elapsed 333333
      // ticks becomes 666666. Simulation and per-draw updates get the unscaled gameTime.
      GameTime timeScaledGameTime = new GameTime(gameTime.TotalGameTime, new TimeSpan(gameTime.ElapsedGameTime.Ticks * TimeScale));

      if (_prepDrawTask != null) {
        // When WaitAndTrap reports true for the prep task, no world draw task is started this
        // frame.
        if (_prepDrawTask.WaitAndTrap("_prepDrawTask")) {
          _drawWorldTask = null;
        } else {
          _drawWorldTask = Task.Factory.StartNew(() => {
            GameStateMgr.DrawWorld(timeScaledGameTime);
          }, _drawWorldCancelToken.Token);
        }
      }

      UpdateSimulation(gameTime);

      // When WaitAndTrap reports true for the world draw task, the rest of the frame is skipped:
      // no per-draw updates, audio, new prep task or screen draw.
      if (_drawWorldTask != null && _drawWorldTask.WaitAndTrap("_drawWorldTask")) {
        return;
      }

      UpdatePerDraw(gameTime);
      GameStateMgr.UpdateCameras(deltaTimeRealtimeSeconds);

      Singleton<AudioManager>.Use.Update(deltaTimeRealtimeSeconds);

      // This prep task runs alongside the state Draw and UI below, and is awaited at the start of
      // the next frame.
      _prepDrawTask = Task.Factory.StartNew(() => {
        PrepDrawWorld(timeScaledGameTime);
      }, _prepDrawCancelToken.Token);

      GameStateMgr.Draw(gameTime);

      DevConsole.Draw(gameTime);
      base.Draw(gameTime);

      // UI stuff goes here

      if (LoadingWidget.Visible) {
        GraphicsManager.Begin(0, SpriteSortMode.Deferred, null, null, null, null, null, SpriteMatrix);
        LoadingWidget.DoLayout(new Rectangle(0, 0, Resolution.InternalMode.Width, Resolution.InternalMode.Height));
        LoadingWidget.Draw();
        GraphicsManager.End(0);
      }

      // A quit request is acted on only at the end of a frame that got this far.
      if (Singleton<GUIManager>.Use.isQuitting()) {
        Exit();
      }
    }

    private void PrepDrawWorld(GameTime gameTime) {
      GameStateMgr.PrepDrawWorld(gameTime);
    }

    /// <summary>
    /// All lobbies are left before the invite event fires with a null sender, so listeners start
    /// from no lobby.
    /// </summary>
    public static void GameInviteAccepted(LobbyId lobby) {
      Singleton<Armada.Network.LobbyManager>.Use.LeaveAllLobbies();
      EventArgsGameInvite args = new EventArgsGameInvite {
        lobbyId = lobby,
      };
      GameInviteAcceptedEvent.FireEvent(null, args);
    }

    #region Drawing Overrides

    /// <summary>
    /// Each sprite drawing override routes to GraphicsManager batch 0, the same index as
    /// NUCLEAR_WINTER_SPRITE_BATCH_INDEX.
    /// </summary>
    public override void Draw(Texture2D texture, Vector2 position, Color color) {
      GraphicsManager.Draw(0, texture, position, color);
    }

    public override void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) {
      GraphicsManager.Draw(0, texture, destinationRectangle, color);
    }

    public override void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) {
      GraphicsManager.Draw(0, texture, destinationRectangle, sourceRectangle, color);
    }

    public override void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color) {
      GraphicsManager.Draw(0, texture, position, sourceRectangle, color);
    }

    public override void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, SpriteEffects effects, float layerDepth) {
      GraphicsManager.Draw(0, texture, destinationRectangle, sourceRectangle, color, rotation, origin, effects, layerDepth);
    }

    public override void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) {
      GraphicsManager.Draw(0, texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
    }

    public override void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) {
      GraphicsManager.Draw(0, texture, position, sourceRectangle, color, rotation, origin, scale, effects, layerDepth);
    }

    public override void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color) {
      GraphicsManager.DrawString(0, spriteFont, text, position, color);
    }

    public override void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color) {
      GraphicsManager.DrawString(0, spriteFont, text, position, color);
    }

    public override void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) {
      GraphicsManager.DrawString(0, spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
    }

    public override void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) {
      GraphicsManager.DrawString(0, spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
    }

    public override void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) {
      GraphicsManager.DrawString(0, spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
    }

    public override void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float layerDepth) {
      GraphicsManager.DrawString(0, spriteFont, text, position, color, rotation, origin, scale, effects, layerDepth);
    }
    #endregion

    #region SpriteBatch Override

    /// <summary>
    /// The Begin and End overrides open and close the same batch 0 that the drawing overrides write
    /// to.
    /// </summary>
    public override void Begin() {
      GraphicsManager.Begin(0);
    }

    public override void Begin(SpriteSortMode sortMode, BlendState blendState) {
      GraphicsManager.Begin(0, sortMode, blendState);
    }

    public override void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState) {
      GraphicsManager.Begin(0, sortMode, blendState, samplerState, depthStencilState, rasterizerState);
    }

    public override void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect) {
      GraphicsManager.Begin(0, sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect);
    }

    public override void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState, DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformMatrix) {
      GraphicsManager.Begin(0, sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect, transformMatrix);
    }

    public override void End() {
      GraphicsManager.End(0);
    }

    #endregion

    /// <summary>
    /// Built by cloning core in LoadContent and ReloadAssets, and made active through
    /// SetActiveDataSet.
    /// </summary>
    public ArmadaData.DataSet _dataMultiplayer;
    /// <summary>
    /// Starts empty and is rebuilt by ActivateMultiplayerMod through LoadXmlAssets.
    /// </summary>
    public ArmadaData.DataSet _dataMod;
    /// <summary>
    /// Replaced with new sources at the start of every DrawInternal, and cancelled and disposed by
    /// CancelRenderTasks.
    /// </summary>
    private CancellationTokenSource _drawWorldCancelToken;
    private CancellationTokenSource _prepDrawCancelToken;
    private Task _drawWorldTask;
    /// <summary>
    /// Started near the end of one frame and awaited at the start of the next, which is what lets
    /// world preparation overlap the rest of a frame.
    /// </summary>
    private Task _prepDrawTask;

    /// <summary>
    /// Matches the literal 0 passed to every GraphicsManager call here.
    /// </summary>
    public const int NUCLEAR_WINTER_SPRITE_BATCH_INDEX = 0;
  }
}

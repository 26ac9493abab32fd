/*
 * Runs a developer overlay and a command console for the game. A background task started in the
 * constructor reads lines from standard input into a locked list. Update drains that list each
 * frame, echoes each line into the on-screen developer output and hands it to a small parser that
 * fires simulated platform events, flips door locks or completes achievements. Update also handles
 * the tilde key and a right-stick shortcut, which cycle the overlay and dump user, party,
 * player-group and lobby state to the console. Draw runs only while the overlay is visible: it
 * computes FPS and Gen0 GC rates, samples FMOD usage, and prints stacked lines plus per-faction AI
 * columns. Session start and end events attach and detach the missed-frame and world-message
 * handlers that feed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using FMOD.Studio;
using FMODUnity;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Armada.Graphics;
using Armada.Network;
using Armada.Utils;

namespace Armada
{
    /// <summary>
    /// The Dev Console shows useful information about the game performance.
    /// </summary>
    public class DevConsole
    {
        /// <summary>
        /// Whether or not to display the devconsole. Toggled with the tilde/tick key.
        /// </summary>
        public static bool Visible = false;
        /// <summary>
        /// Set together with Visible by the tilde key in Update. While true and a game session
        /// exists, Draw adds the per-faction AI debug columns.
        /// </summary>
        public static bool SessionMetricsEnabled = true;
        /// <summary>
        /// Checked only inside Draw, so FMOD CPU and buffer figures are sampled and shown only
        /// while the overlay is visible.
        /// </summary>
        public static bool FmodMetricsEnabled = true;
        
        // The horizontal line offset in pixels for drawing each line.
        private int _drawY;
        // The current font we're using to print.
        private FontManager.GameFont _font;

        // References to the main engine libraries this DevConsole depends on.
        private GameWrapper _game;
        /// <summary>
        /// Non-null only between OnSessionStarted for a SessionGameManager and OnSessionEnded. Draw
        /// uses it to decide whether to show missed frames, developer output and AI columns.
        /// </summary>
        private SessionUtil.SessionGameManager _sessionManager;

        // Calculated debug info     
        private int _missedFrames;
        private int _framesThisSecond;      // Frames rendered this second.
        private double _frameTimer;         // Accumulated time, reset every 1 second.
        private double _fps;                // Frames per second.
        private double _mspf;               // milliseconds per frame.
        /// <summary>
        /// Developer message lines, capped at the newest 30 by OnMessageEvent. Every access takes
        /// lock (_output), both when lines are queued and when Draw reads them.
        /// </summary>
        private Queue<string> _output = new Queue<string>();
        /// <summary>
        /// Latest AI debug text per key, taken from the message's PlayerIndex and drawn as a
        /// faction index in Draw. Each AI message replaces the whole list for its key.
        /// </summary>
        private Dictionary<int, List<string>> _outputAI = new Dictionary<int, List<string>>();
        /// <summary>
        /// Shared by every line Draw builds. The StringBuilder overload of DrawLine clears it after
        /// drawing, so each line is appended and drawn before the next one is started.
        /// </summary>
        private readonly StringBuilder _stringBuilder = new StringBuilder(512);

        // track the number of Gen0 garbage collections
        private int _lastCollection;
        /// <summary>
        /// Managed heap size in MB at the last observed Gen0 collection. Draw shows growth measured
        /// from this value.
        /// </summary>
        private float _lastBaseMB;
        /// <summary>
        /// Game-time ticks at the last observed change in the collection count.
        /// </summary>
        private long _lastCollectionTime;
        /// <summary>
        /// _numCollections and _numTicks accumulate collections and ticks since the baseline last
        /// moved, and _collectionRate is their ratio per second.
        /// </summary>
        private int _numCollections;
        private long _numTicks;
        private float _collectionRate;
        /// <summary>
        /// Set when GameTime reports running slowly, and cleared in the same Draw call once that
        /// frame's line has been built.
        /// </summary>
        private bool _runningSlowly;

        // FMOD Diagnostics
        private CPU_USAGE _fmodCPU;
        /// <summary>
        /// Filled by FMOD Studio getCPUUsage and getBufferUsage in Draw, and reused until the next
        /// sample.
        /// </summary>
        private BUFFER_USAGE _fmodBuffer;
        /// <summary>
        /// Countdown in drawn frames between FMOD samples.
        /// </summary>
        private float _fmodUpdateTimer;

        /// <summary>
        /// Reader task started in the constructor. It runs until stdin is redirected or reaches its
        /// end.
        /// </summary>
        private Task _processConsoleInput;
        /// <summary>
        /// Filled by the reader task under lock. Update moves its contents into _processCommands
        /// and empties it, so commands execute on the update path outside the lock.
        /// </summary>
        private List<string> _inputCommands;
        private List<string> _processCommands;

        /// <summary>
        /// Subscribes to session start and end, then starts the stdin reader task.
        /// </summary>
        public DevConsole(GameWrapper game)
        {
            _game = game;
            _game.SessionStartedEvent.Listen(OnSessionStarted);
            _game.SessionEndedEvent.Listen(OnSessionEnded);
            
            _font = FontManager.GameFont.eLargeFont;

            // Runs ProcessConsoleInput as a task, so its blocking Console.ReadLine stays off the
            // calling thread.
            _processConsoleInput = new Task(ProcessConsoleInput);
            _processConsoleInput.Start();
            _inputCommands = new List<string>();
            _processCommands = new List<string>();
        }

        /// <summary>
        /// Reads standard input line by line and queues each non-empty line for Update. The loop
        /// stops when input is redirected or when ReadLine returns null at end of stream.
        /// </summary>
        private void ProcessConsoleInput()
        {
            Console.WriteLine("Entering ProcessConsoleInput();");
            while (true)
            {
                // Checked on every pass, so redirection stops the reader before it blocks on
                // ReadLine.
                bool inputRedirected = Console.IsInputRedirected;
                Console.WriteLine("Console.IsInputRedirected={0}", !inputRedirected);
                if (inputRedirected)
                {
                    break;
                }

                string line = Console.ReadLine();
                if (line == null)
                {
                    break;
                }
                Console.WriteLine("ProcessConsoleInput(); line=\"{0}\"", line);
                
                // Empty lines are never queued.
                if (!string.IsNullOrEmpty(line))
                {
                    // Same lock as in Update, which swaps this list out each frame.
                    lock (_inputCommands)
                    {
                        _inputCommands.Add(line);
                    }
                }
            }
            Console.WriteLine("Exiting ProcessConsoleInput();");
        }
        

        /// <summary>
        /// Splits on single spaces, so repeated spaces produce empty tokens. "fire  logout" becomes
        /// ["fire", "", "logout"], and the empty second token matches no subcommand.
        /// </summary>
        private void ExecuteLine(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return;
            }

            string[] args = line.Split(' ');
            if (args.Length == 0)
            {
                return;
            }

            ExecuteArgs(args);
        }

        /// <summary>
        /// Dispatches on the first token, ignoring case. "fire" with nointernet, noservice, logout
        /// [index] or noactiveuser raises platform events as if the platform had sent them. "door"
        /// toggles door locks, and "unlock &lt;achievement&gt;" completes an achievement. Unknown
        /// commands fall through and do nothing.
        /// </summary>
        private void ExecuteArgs(string[] args)
        {
            if (args.Length == 0)
            {
                return;
            }

            int i = 0;
            string command = args[i];

            // This branch always ends in a return, so "fire" never reaches the door or unlock
            // checks, even when its subcommand is missing or unknown.
            if (string.Equals(command, "fire", StringComparison.InvariantCultureIgnoreCase))
            {
                i++;
                if (args.Length > i)
                {
                    command = args[i];
                    if (string.Equals(command, "nointernet", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Prev is read from the live ServiceState, so the event describes a change
                        // away from the current state. The sender passed is null.
                        ServiceStateChangedEventArgs eventArgs = new ServiceStateChangedEventArgs
                        {
                            Prev = PlatformManager.Use.ServiceState,
                            State = ServiceState.NoInternet
                        };

                        PlatformManager.Use.ServiceStateChange.FireEvent(null, eventArgs);
                        return;
                    }

                    if (string.Equals(command, "noservice", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ServiceStateChangedEventArgs eventArgs = new ServiceStateChangedEventArgs
                        {
                            Prev = PlatformManager.Use.ServiceState,
                            State = ServiceState.NoService
                        };

                        PlatformManager.Use.ServiceStateChange.FireEvent(null, eventArgs);
                        return;
                    }

                    if (string.Equals(command, "logout", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Defaults to 0. A non-numeric argument also gives 0, because int.TryParse
                        // sets its out value to 0 on failure. The XNA PlayerIndex enum starts at
                        // One = 0, so "fire logout 2" targets PlayerIndex.Three.
                        int playerIndex = 0;
                        i++;
                        if (args.Length > i)
                        {
                            command = args[i];
                            int.TryParse(command, out playerIndex);
                        }

                        User user = PlatformManager.Use.GetLocalUser((PlayerIndex)playerIndex);
                        // No event is fired when that index has no local user.
                        if (user != null)
                        {
                            // WasActiveUser compares this user by reference against the active
                            // user.
                            User activeUser = PlatformManager.Use.GetActiveUser();

                            UserLogoutEventArgs eventArgs = new UserLogoutEventArgs
                            {
                                User = user,
                                OfflineName = user.Name,
                                WasActiveUser = (user == activeUser)
                            };

                            PlatformManager.Use.UserLogout.FireEvent(null, eventArgs);
                            return;
                        }
                    }
                    else if (string.Equals(command, "noactiveuser", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Fires only when there is an active user, reporting a change from that
                        // user to null.
                        User user = PlatformManager.Use.GetActiveUser();
                        if (user != null)
                        {
                            ActiveUserChangedEventArgs eventArgs = new ActiveUserChangedEventArgs
                            {
                                Prev = user,
                                User = null
                            };

                            PlatformManager.Use.ActiveUserChange.FireEvent(null, eventArgs);
                        }
                    }
                }

                return;
            }
            
            if (string.Equals(command, "door", StringComparison.InvariantCultureIgnoreCase))
            {
                // Returns the new state, with true meaning unlocked, which the console message
                // below reports.
                bool unlocked = ArmadaData.SaveData.CheatFlipDoorLockState();

                var menu = _game.GameStateMgr.CurrentState as Armada.GameStates.GameStateGeneric<ArmadaMenuManager>;
                
                
                Console.WriteLine(string.Format("All doors are now {0}.\nIf you are in a hub you will need to reload the hub to see the effect.", unlocked ? "UNLOCKED": "LOCKED" ));
            }

            // Not an else-if: after the door handling this check still runs, but it cannot match
            // the same first token.
            if (string.Equals(command, "unlock", StringComparison.InvariantCultureIgnoreCase))
            {
                i++;
                if (args.Length > i)
                {
                    command = args[i];
                    AchievementsManager.AchievementType type = AchievementsManager.AchievementType.Invalid;
                    // Names are matched ignoring case first. Only text that Enum.TryParse rejects
                    // reaches the integer path, where values 0 to 37 are cast directly; anything
                    // else logs a warning and returns without completing an achievement.
                    if (!Enum.TryParse(command, true, out type))
                    {
                        int intType;
                        if (int.TryParse(command, out intType))
                        {
                            if (intType > -1 && intType < 38)
                            {
                                type = (AchievementsManager.AchievementType) intType;
                            }
                            else
                            {
                                var log = ArmadaDebug.DebugTools.Warn(ArmadaDebug.Categories.None);
                                if (log.HasValue)
                                {
                                    log.Value.Emit("Parsed int '{0}' is outside range of valid AchievementType.", command);
                                }
                                return;
                            }
                        }
                        else
                        {
                            var log = ArmadaDebug.DebugTools.Warn(ArmadaDebug.Categories.None);
                            if (log.HasValue)
                            {
                                log.Value.Emit("Could not parse arg '{0}'.", command);
                            }
                            return;
                        }
                    }
                    
                    // Reached only when an argument followed "unlock"; a bare "unlock" does
                    // nothing.
                    AchievementsManager.Use.CompleteAchievement(type);
                }
            }
        }

        /// <summary>
        /// Render targets or textures that are lost when the graphics device resets will be lost.
        /// </summary>
        public void LoadContent()
        {
        }

        /// <summary>
        /// To be called when a new session is set up.
        /// </summary>
        public void OnSessionStarted(object sender, SessionUtil.SessionManager sessionManager)
        {
            // Only game sessions are tracked. Other SessionManager types leave _sessionManager
            // null, which hides the session sections in Draw.
            _sessionManager = sessionManager as SessionUtil.SessionGameManager;
            if (_sessionManager == null)
            {
                return;
            }

            // Both subscriptions are removed in OnSessionEnded, which reaches the same world event
            // source through _sessionManager.
            _sessionManager.EventFrameMissed.Listen(OnFrameMissed);
            _sessionManager.Session.World.Events.MessageEvents.Listen(OnMessageEvent);
        }

        /// <summary>
        /// Developer messages append to the scrolling output, while AI messages replace the per-key
        /// AI text. Update also calls this directly to echo typed commands.
        /// </summary>
        private void OnMessageEvent(object sender, WorldEvents.EventArgsMessage message)
        {
            Console.WriteLine("DevConsole::OnMessageEvent( sender={0}, message={1} )", sender, message);

            if (message.MessageType == WorldEvents.WorldMessageType.Developer)
            {
                string[] lines = message.Text.Split('\n');
                lock (_output)
                {
                    foreach (string line in lines)
                    {
                        _output.Enqueue(line);
                    }

                    // Keeps only the newest 30 lines. A 5-line message arriving when 28 lines are
                    // queued makes 33, so the 3 oldest are dropped.
                    while (_output.Count > 30)
                    {
                        _output.Dequeue();
                    }
                }
            }

            else if (message.MessageType == WorldEvents.WorldMessageType.AI)
            {
                lock (_outputAI)
                {
                    // Overwrites rather than appends, so only the latest AI message for each key
                    // is shown.
                    _outputAI[message.PlayerIndex] = message.Text.Split('\n').ToList();
                }
            }
        }

        /// <summary>
        /// The current session has ended.
        /// </summary>
        private void OnSessionEnded(object sender, SessionUtil.SessionManager sessionManager)
        {
            // Nothing was subscribed if the started session was not a game session.
            if (_sessionManager == null)
            {
                return;
            }

            if (sessionManager is SessionUtil.SessionGameManager)
            {
                (sessionManager as SessionUtil.SessionGameManager).EventFrameMissed.StopListening(OnFrameMissed);
            }
            // Runs before _sessionManager is cleared below, since that field is the only reference
            // here to the world that was subscribed.
            _sessionManager.Session.World.Events.MessageEvents.StopListening(OnMessageEvent);
            
            _sessionManager = null;
            
            lock (_outputAI)
            {
                // AI columns belong to the ended session and are cleared; the developer output
                // queue is kept.
                _outputAI.Clear();
            }
        }

        /// <summary>
        /// Update metrics sampled by the DevConsole.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Copies and empties the shared list inside the lock, then executes outside it, so the
            // reader thread waits only for the copy.
            lock (_inputCommands)
            {
                _processCommands.Clear();
                _processCommands.AddRange(_inputCommands);
                _inputCommands.Clear();
            }

            for (int i = 0; i < _processCommands.Count; i++)
            {
                string cmd = _processCommands[i];
                Console.WriteLine("Processing Command Line: \"{0}\"", cmd);
                // Echoes each command with a leading '>' into the developer output before running
                // it, so the overlay shows what was typed.
                WorldEvents.EventArgsMessage tmp = new WorldEvents.EventArgsMessage
                {
                    MessageType = WorldEvents.WorldMessageType.Developer,
                    Text = ">" + cmd
                };
                OnMessageEvent(this, tmp);
                ExecuteLine(cmd);
            }

            PlayerIndex playerIndex;
            // A right-stick press from the player in charge dumps debug info unless both triggers
            // are held.
            if (_game.InputMgr.WasButtonJustPressed(Buttons.RightStick, _game.PlayerInCharge, out playerIndex))
            {
                if (!_game.InputMgr.IsButtonDown(Buttons.LeftTrigger, playerIndex)
                    || !_game.InputMgr.IsButtonDown(Buttons.RightTrigger, playerIndex))
                {
                    PrintDebugInfo();
                }
            }

            Keys key = Keys.OemTilde;
            bool keyboardPress = _game.InputMgr.WasKeyJustPressed(key);

            if (keyboardPress)
            {
                PrintDebugInfo();

                // Each tilde press moves one step through hidden, visible with session metrics,
                // visible without them, then back to hidden.
                if (!Visible)
                {
                    Visible = true;
                    SessionMetricsEnabled = true;
                }
                else if (SessionMetricsEnabled)
                {
                    SessionMetricsEnabled = false;
                }
                else
                {
                    Visible = false;
                    SessionMetricsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Render the generic on-screen debug information.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            if (!Visible)
            {
                return;
            }

            double elapsedTime = gameTime.ElapsedGameTime.TotalSeconds;

            // Calculate the frames-per-second for this frame using a simple average.
            _framesThisSecond++;
            _frameTimer += elapsedTime;

            // FPS is averaged over windows just over one second: 61 frames over 1.01 s gives about
            // 60.4, shown as 60. Frames are counted only while visible, because Draw returns early
            // otherwise.
            if (_frameTimer > 1d)
            {
                _fps = _framesThisSecond/_frameTimer;
                _mspf = 1000d/_framesThisSecond;

                _framesThisSecond = 0;
                _frameTimer = 0;
            }

            if (gameTime.IsRunningSlowly)
            {
                _runningSlowly = true;
            }

            // Set up all rendering for text.

            GraphicsManager.Begin(0);

            // Text starts 10 pixels from the top each frame, and every DrawLine call moves _drawY
            // down by the line height.
            _drawY = 10;
            StringBuilder sb = _stringBuilder;
            sb.Clear();

            User user = PlatformManager.Use.GetActiveUser();
            sb.AppendFormatEx("USER: {0}", user != null ? user.Name : "");
            DrawLine(Color.Gray, sb, 10);

            sb.AppendFormatEx("VERSION: {0}", GameWrapper.VersionHash);
            DrawLine(Color.Gray, sb, 10);
            
            sb.AppendFormatEx("CROSSPLAY: {0}", true);
            DrawLine(Color.Gray, sb, 10);

            sb.AppendFormatEx("ASSETS: {0}", GameWrapper.AssetHash);
            DrawLine(Color.Gray, sb, 10);

            // Leaves one blank line of spacing between sections.
            _drawY += FontManager.GetFont(_font).LineSpacing;
            
            // The Gen0 count and the heap size in MB (bytes divided by 1048576) are sampled on
            // every visible frame.
            int curCollection = GC.CollectionCount(0);
            float curMB = GC.GetTotalMemory(false)/1048576f;

            // Work happens only when a collection occurred since the last sample. When game time
            // has advanced, the baseline moves to now and the counters restart from this gap, so
            // the rate covers the latest interval: 2 collections over 20,000,000 ticks (2 s) gives
            // 1.0/Sec.
            if (_lastCollection != curCollection)
            {
                TimeSpan totalGameTime = gameTime.TotalGameTime;
                long ticks = totalGameTime.Ticks;
                long ticksSince = ticks - _lastCollectionTime;
                int collectionsSince = curCollection - _lastCollection;

                // When the tick gap is zero, the baseline stays put and the counts are added onto
                // the existing totals.
                if (ticksSince != 0)
                {
                    _lastCollection = curCollection;
                    _lastBaseMB = curMB;
                    _lastCollectionTime = ticks;
                    _numCollections = 0;
                    _numTicks = 0;
                }
                _numCollections += collectionsSince;
                _numTicks += ticksSince;

                _collectionRate = 0;
                double totalSeconds = _numTicks/TimeSpan.TicksPerSecond;
                if (totalSeconds > 0)
                {
                    _collectionRate = (float) (_numCollections/totalSeconds);
                }
            }

            // Only the last three digits of the collection count are shown: 1234 collections
            // display as 234.
            sb.AppendFormatEx("FPS: {0}   GC: {1} ({2:0.0}/Sec)", (int) Math.Round(_fps), _lastCollection%1000,
                (float) Math.Round(_collectionRate, 1));

            // Heap growth since the last collection: a 120.00MB base with 123.50MB now shows
            // +3.50MB.
            float deltaMB = curMB - _lastBaseMB;

            sb.AppendFormatEx("   {0:0.00}MB   +{1:0.00}MB", _lastBaseMB, deltaMB);

            Color color = Color.Yellow;
            if (_runningSlowly)
            {
                sb.Append("   [IsRunningSlowly]");
                _runningSlowly = false;
                color = Color.Red;
            }

            // The inactive check comes after the slow check, so gray replaces red when both apply.
            if (!_game.IsActive)
            {
                sb.Append("   [InActive]");
                color = Color.Gray;
            }

            DrawLine(color, sb, 10);

            if (_sessionManager != null)
            {
                // Integer percentage of missed frames out of timestamp plus missed frames.
                // Math.Max avoids dividing by zero at timestamp 0. For 50 missed at timestamp 950:
                // 5000 / 1000 = 5, shown as 5.0%.
                long missedLong = (100*_missedFrames)/Math.Max(1, (_sessionManager.GetTimeStamp() + _missedFrames));
                sb.AppendFormatEx("MISSED FRAMES: {0}/{1}({2:0.0}%)", _missedFrames, _sessionManager.GetTimeStamp(),
                    missedLong);
                DrawLine(Color.Yellow, sb, 10);
            }
            
            _drawY += FontManager.GetFont(_font).LineSpacing;

            if (FmodMetricsEnabled)
            {
                // The pre-decrement makes the first visible frame sample at once, as 0 becomes -1
                // and 60 is added. After that a sample is taken every 60 visible frames.
                if (--_fmodUpdateTimer <= 0)
                {
                    RuntimeManager.StudioSystem.getCPUUsage(out _fmodCPU);
                    RuntimeManager.StudioSystem.getBufferUsage(out _fmodBuffer);
                    _fmodUpdateTimer += 60;
                }

                sb.AppendFormatEx("FMOD - dsp: {0:0.0} geo: {1:0.0} stream: {2:0.0} studio: {3:0.0}  update: {4:0.0}",
                    (float) Math.Round(_fmodCPU.dspusage, 1),
                    (float) Math.Round(_fmodCPU.geometryusage, 1),
                    (float) Math.Round(_fmodCPU.streamusage, 1),
                    (float) Math.Round(_fmodCPU.studiousage, 1),
                    (float) Math.Round(_fmodCPU.updateusage, 1)
                );
                DrawLine(Color.White, sb, 10);

                // Shows the Studio command queue's current, peak and stall counts from the last
                // sample.
                sb.AppendFormatEx("FMOD - buffer: {0} max: {1} stalls: {2}",
                    _fmodBuffer.studiocommandqueue.currentusage,
                    _fmodBuffer.studiocommandqueue.peakusage,
                    _fmodBuffer.studiocommandqueue.stallcount);
                DrawLine(Color.White, sb, 10);
            }

            if (_sessionManager != null)
            {
                _drawY += FontManager.GetFont(_font).LineSpacing;
                
                if (PlatformManager.Use.APIOkay)
                {
                    for (int i = 0; i < PlayerGroup.Active.Players.Count; ++i)
                    {
                        Player player = PlayerGroup.Active.Players[i];
                        Color nameColor = Color.White;

                        StringBuilder output = _stringBuilder;

                        PlayerId identity = player.Identity;
                        string name = identity.Name;
                        if (string.IsNullOrEmpty(name))
                        {
                            name = "[none]";
                        }
                        output.Append(name);

                        User playerUser = PlatformManager.Use.GetLocalUser(identity.NetId, true);
                        if (playerUser != null)
                        {
                            float RealtimeMultiplayerUsedSeconds = PlatformManager.Use.ElapsedSinceRealtimeMultiplayerUsed(playerUser);
                            TimeSpan span = TimeSpan.FromSeconds(RealtimeMultiplayerUsedSeconds);
                            output.AppendFormat("[{0}]", span.ToString("ss"));
                        }
                        output.Append(": ");
                    }
                }
                
                // Developer output is drawn only while a game session exists, under the same lock
                // used when lines are queued.
                lock (_output)
                {
                    foreach (string line in _output)
                    {
                        DrawLine(Color.White, line, 10);
                    }
                }

                // _sessionManager is checked again here along with Session, because the AI columns
                // read the world's faction table.
                if (SessionMetricsEnabled && _sessionManager != null && _sessionManager.Session != null)
                {
                    const int size = 400;

                    lock (_outputAI)
                    {
                        foreach (KeyValuePair<int, List<string>> pair in _outputAI)
                        {
                            int factionIndex = pair.Key;
                            List<string> debugLines = pair.Value;

                            // Each faction column restarts at y 200 and sits 400 pixels right of
                            // the previous one, so index 2 draws at x 805. Keys with no matching
                            // faction are skipped.
                            _drawY = 200;
                            int indent = 5 + (factionIndex * size);

                            Faction faction;
                            if (_sessionManager.Session.World.Factions.TryGetValue(factionIndex, out faction))
                            {
                                Color factionColor = faction.GetColor();
                                DrawLine(factionColor, faction.Identity.Name, indent);

                                foreach (string line in debugLines)
                                {
                                    DrawLine(Color.White, line, indent);
                                }
                            }
                        }

                    }
                }
            }

            // Closes the batch opened by GraphicsManager.Begin(0) above; every draw in between
            // passes the same 0 argument.
            GraphicsManager.End(0);
        }

        /// <summary>
        /// Draw a text string using a specified color.
        /// </summary>
        private void DrawLine(Color color, string text, int x)
        {
            // Null text draws nothing and leaves _drawY unchanged.
            if (text == null)
            {
                return;
            }

            SpriteFont _spriteFont = FontManager.GetFont(_font);

            // This is inefficent however it only happens when the user has their debug console up so it
            // shouldn't affect game performance at all.
            Vector2 size = _spriteFont.MeasureString(text);
            int y = _drawY;
            int width = (int) size.X;
            int height = (int) size.Y;

            // A half-transparent black box, one pixel wider on each side, sits behind the text so
            // the text stays readable over the scene.
            GraphicsManager.Draw(0, ArmadaData.TextureManager.SimpleTexture,
                new Rectangle(x - 1, _drawY, (int) size.X + 2, (int) size.Y),
                null, Color.Black*0.5f);

            GraphicsManager.DrawString(0, _spriteFont, text, new Vector2(x, _drawY), color);
            // This string overload advances by the full measured height and leaves _stringBuilder
            // untouched.
            _drawY += height;
        }

        private void DrawLine(Color color, StringBuilder sb, int x)
        {
            if (sb == null)
            {
                return;
            }

            SpriteFont font = FontManager.GetFont(_font);

            // This is inefficent however it only happens when the user has their debug console up so it
            // shouldn't affect game performance at all.
            Vector2 size = font.MeasureString(sb);
            int y = _drawY;
            int width = (int) size.X;
            int height = (int) size.Y;
            // Trims a tenth off the height so builder lines pack tighter: a 30-pixel measure
            // advances only 27 pixels.
            height -= height/10;

            GraphicsManager.Draw(0, ArmadaData.TextureManager.SimpleTexture, new Rectangle(x - 1, y, (int) size.X + 2, height),
                null, Color.Black*0.5f);

            GraphicsManager.DrawString(0, font, sb, new Vector2(x, y), color);
            _drawY += height;
            // Clearing here lets callers append the next line straight into the shared builder.
            sb.Clear();
        }

        /// <summary>
        /// Resets the missed-frame count shown in Draw.
        /// </summary>
        public void OnNewSession(object sender, EventArgs e)
        {
            _missedFrames = 0;
        }

        /// <summary>
        /// Counts each missed frame reported by the session's EventFrameMissed.
        /// </summary>
        public void OnFrameMissed(object sender, SessionUtil.SessionGameManager.EventArgsFrameMissed e)
        {
            _missedFrames++;
        }

        /// <summary>
        /// Writes users, party, player group and lobby state to the console under divider headings.
        /// Lobby data is printed only for an online lobby.
        /// </summary>
        public void PrintDebugInfo()
        {
            Console.WriteLine(ArmadaDebug.DebugTools.FormatDivider("USERS"));
            PlatformManager.Use.PrintUsers();

            Console.WriteLine(ArmadaDebug.DebugTools.FormatDivider("PARTY"));
            Party.Active.Print();

            Console.WriteLine(ArmadaDebug.DebugTools.FormatDivider("PLAYERGROUP"));
            PlayerGroup.Active.Print();

            Console.WriteLine(ArmadaDebug.DebugTools.FormatDivider("LOBBY"));
            LobbyInterface lobby = Singleton<LobbyManager>.Use.ActiveLobby;
            if (lobby != null && lobby.IsOnlineGame)
            {
                lobby.PrintLobbyData();
            }
        }
    }
}

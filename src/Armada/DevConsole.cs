/*
 * Collects developer commands typed on the process's standard input, runs them from the game loop,
 * and draws an on-screen overlay of frame rate, garbage collection, memory, missed session frames,
 * FMOD usage and developer and AI message text. A background task reads lines into a locked list.
 * Update moves them into a second list under the same lock, echoes each one into the message log
 * and executes it, so commands only touch game state from Update. Session start and end events
 * attach and detach the frame-missed and world message listeners, and Draw reads the counters and
 * queues those listeners fill.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

using FMOD;
using FMOD.Studio;
using FMODUnity;

using ArmadaDebug;
using static ArmadaDebug.DebugTools;

using Armada.Graphics;
using Armada.Utils;
using Armada.SessionUtil;
using Armada.Network;

namespace Armada
{
    public class DevConsole
    {
        /// <summary>
        /// Static, so the overlay state is shared by every instance; Update's tilde handling steps
        /// it together with SessionMetricsEnabled.
        /// </summary>
        public static bool Visible = false;
        /// <summary>
        /// When false, Draw skips the per-faction AI columns but still draws the developer message
        /// log.
        /// </summary>
        public static bool SessionMetricsEnabled = true;

        /// <summary>
        /// Gates both the FMOD CPU and buffer lines in Draw and the periodic FMOD queries that feed
        /// them.
        /// </summary>
        public static bool FmodMetricsEnabled = true;

        GameWrapper _game;
        SessionGameManager _sessionManager;

        FontManager.GameFont _font;
        /// <summary>
        /// Incremented by OnFrameMissed and reset by OnNewSession; shown as a count and a
        /// percentage while a session is attached.
        /// </summary>
        int _missedFrames;
        /// <summary>
        /// Vertical cursor for the overlay: Draw resets it to 10 each frame, and every DrawLine
        /// moves it down by the height of the line it drew.
        /// </summary>
        int _drawY;

        /// <summary>
        /// Single buffer reused for every metrics line; the StringBuilder overload of DrawLine
        /// clears it after drawing, so each AppendFormat starts on an empty buffer.
        /// </summary>
        StringBuilder _stringBuilder = new StringBuilder(512);

        /// <summary>
        /// Frame count and time accumulated over roughly one second of drawn frames, turned into
        /// _fps once the accumulator passes one second.
        /// </summary>
        int _framesThisSecond;
        double _frameTimer;
        double _fps;
        double _mspf;

        /// <summary>
        /// Gen-0 collection count, managed memory in megabytes and game time recorded at the last
        /// collection Draw noticed; the overlay shows memory growth since then.
        /// </summary>
        int _lastCollection;
        float _lastBaseMB;
        long _lastCollectionTime;
        /// <summary>
        /// Collections and ticks accumulated since the last reset, from which _collectionRate in
        /// collections per second is derived.
        /// </summary>
        int _numCollections;
        long _numTicks;

        float _collectionRate;
        /// <summary>
        /// Latched when any drawn frame reports IsRunningSlowly and cleared once the next metrics
        /// line shows it, so a single slow frame still turns that line red once.
        /// </summary>
        bool _runningSlowly;

        CPU_USAGE _fmodCPU;
        BUFFER_USAGE _fmodBuffer;
        /// <summary>
        /// Counts drawn frames down to the next FMOD query; the cached usage structs are shown
        /// unchanged between queries.
        /// </summary>
        float _fmodUpdateTimer;

        Task _processConsoleInput;

        /// <summary>
        /// Filled by the input task and drained by Update, always under a lock on this list.
        /// </summary>
        List<string> _inputCommands;
        /// <summary>
        /// Touched only by Update, which copies the pending commands here so the lock is released
        /// before any command runs.
        /// </summary>
        List<string> _processCommands;

        /// <summary>
        /// Developer message log, newest lines at the end, capped at 30 lines by OnMessageEvent;
        /// both Draw and OnMessageEvent lock it.
        /// </summary>
        Queue<string> _output = new Queue<string>();

        /// <summary>
        /// Latest AI text per player index; each AI message replaces the whole list for its key.
        /// Cleared when the session ends.
        /// </summary>
        Dictionary<int, List<string>> _outputAI = new Dictionary<int, List<string>>();

        /// <summary>
        /// Subscribes to session start and end, and starts the task that reads console input.
        /// </summary>
        public DevConsole( GameWrapper game )
        {
            _game = game;

            _game.SessionStartedEvent.Listen( OnSessionStarted );
            _game.SessionEndedEvent.Listen( OnSessionEnded );

            _font = FontManager.GameFont.eLargeFont;

            _processConsoleInput = new Task( ProcessConsoleInput );
            _processConsoleInput.Start(  );

            _inputCommands = new List<string>();
            _processCommands = new List<string>();
            
        }

        /// <summary>
        /// Runs on the task thread until input is redirected or ends. Each non-empty line is
        /// queued for Update and never executed here.
        /// </summary>
        void ProcessConsoleInput()
        {
            System.Console.WriteLine( "Entering ProcessConsoleInput();" );
            while (true)
            {
                bool isInputRedirected = System.Console.IsInputRedirected;
                System.Console.WriteLine( "Console.IsInputRedirected={0}", !isInputRedirected );
                if ( isInputRedirected )
                    break;

                // ReadLine returns null at end of input, which ends the loop and with it the task.
                string line = System.Console.ReadLine();
                if ( line == null )
                    break;
                System.Console.WriteLine( "ProcessConsoleInput(); line=\"{0}\"", line );

                // Blank lines are dropped here, so Update never receives an empty command.
                if ( string.IsNullOrEmpty(line) )
                    continue;

                lock( _inputCommands )
                {
                    _inputCommands.Add( line );
                }
            }
            System.Console.WriteLine( "Exiting ProcessConsoleInput();" );
        }

        /// <summary>
        /// Splits on single spaces only, so repeated spaces produce empty tokens: "fire
        /// nointernet" has an empty second token and matches no subcommand.
        /// </summary>
        void ExecuteLine( string line )
        {
            if ( string.IsNullOrEmpty( line ) )
                return;

            var lineSplit = line.Split(' ');
            if ( lineSplit.Length == 0 )
                return;

            ExecuteArgs( lineSplit );
        }

        /// <summary>
        /// Compares the first token, ignoring case, with fire, door and unlock; an unknown first
        /// token does nothing.
        /// </summary>
        void ExecuteArgs( string[] args )
        {
            if ( args.Length == 0 )
                return;

            int i = 0;
            var arg = args[ i ];

            // "fire" raises platform events with a null sender to simulate losing internet or
            // service, a user logging out, or losing the active user, each carrying the current
            // state as Prev. It returns afterwards, so no other command is checked.
            if ( string.Equals( arg, "fire", StringComparison.InvariantCultureIgnoreCase ) )
            {
                i++;
                if ( args.Length > i)
                {
                    arg = args[ i ];
                    var platform = PlatformManager.Use;
                    if ( string.Equals( arg, "nointernet", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        var eventArgs = new ServiceStateChangedEventArgs
                        {
                            Prev= platform.ServiceState,
                            State= ServiceState.NoInternet,
                        };
                        platform.ServiceStateChange.FireEvent( null, eventArgs );
                    }
                    else if ( string.Equals( arg, "noservice", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        var eventArgs = new ServiceStateChangedEventArgs
                        {
                            Prev = platform.ServiceState,
                            State = ServiceState.NoService,
                        };
                        platform.ServiceStateChange.FireEvent( null, eventArgs );
                    }
                    else if ( string.Equals( arg, "logout", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        // The player index defaults to 0 and stays 0 when the third token is
                        // missing or not a number, so "fire logout" and "fire logout x" both
                        // target PlayerIndex.One, while "fire logout 1" targets PlayerIndex.Two.
                        int index = 0;
                        i++;
                        if ( args.Length > i)
                        {
                            arg = args[ i ];
                            int.TryParse( arg, out index );
                        }

                        // No event fires when no local user exists at that index; WasActiveUser
                        // records whether the user being logged out is the current active user.
                        var user = platform.GetLocalUser( (PlayerIndex)index, false );
                        if ( user != null )
                        {
                            var activeUser = platform.GetActiveUser();

                            var eventArgs = new UserLogoutEventArgs
                            {
                                User= user,
                                OfflineName= user.Name,
                                WasActiveUser= user == activeUser,
                            };
                            platform.UserLogout.FireEvent( null, eventArgs );
                        }
                    }
                    else if ( string.Equals( arg, "noactiveuser", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        // Fires only when there is an active user, reporting a change from that
                        // user to none.
                        var user = platform.GetActiveUser();
                        if ( user != null )
                        {
                            var eventArgs = new ActiveUserChangedEventArgs{
                                Prev= user,
                                User= null,
                            };

                            platform.ActiveUserChange.FireEvent( null, eventArgs );
                        }
                    }
                }
                return;
            }

            if ( string.Equals( arg, "door", StringComparison.InvariantCultureIgnoreCase ) )
            {
                // Flips the door-lock cheat in save data and prints the new state, with true shown
                // as UNLOCKED.
                var currentDoorState = ArmadaData.SaveData.CheatFlipDoorLockState();
                var mode = _game.GameStateMgr.CurrentState;
                System.Console.WriteLine( string.Format( "All doors are now {0}.\nIf you are in a hub you will need to reload the hub to see the effect.", currentDoorState ? "UNLOCKED" : "LOCKED" ) );
            }

            if ( string.Equals( arg, "unlock", StringComparison.InvariantCultureIgnoreCase ) )
            {
                i++;
                if ( args.Length > i )
                {
                    arg = args[ i ];

                    var achievementType = AchievementsManager.AchievementType.Invalid;
                    // The argument is tried first as an AchievementType name, ignoring case; a
                    // number goes to the range check below.
                    if ( int.TryParse( arg, out _ ) || !System.Enum.TryParse( arg, true, out achievementType ) )
                    {
                        int parseInt;
                        if ( !int.TryParse( arg, out parseInt ) )
                        {
                            DebugTools.Warn( Categories.None )?.Emit( "Could not parse arg '{0}'.", arg );
                            return;
                        }
                        
                        // Numeric arguments from 0 to 37 inclusive are cast directly; "unlock 38"
                        // or "unlock -1" logs a warning and unlocks nothing.
                        if ( parseInt > -1 && parseInt < 38 )
                        {
                            achievementType = (AchievementsManager.AchievementType)parseInt;
                        }
                        else
                        {
                            DebugTools.Warn( Categories.None )?.Emit( "Parsed int '{0}' is outside range of valid AchievementType.", arg );
                            return;
                        }
                    }

                    // Reached with either a name-parsed or a range-checked value; "unlock" with no
                    // second token does nothing.
                    var am = AchievementsManager.Use;
                    am.CompleteAchievement( achievementType );
                }

            }
        }

        public void LoadContent()
        {

        }

        /// <summary>
        /// Only SessionGameManager sessions are hooked. For any other type _sessionManager stays
        /// null, so the session parts of Draw stay hidden and OnSessionEnded returns early.
        /// </summary>
        public void OnSessionStarted( object sender, SessionManager sessionManager )
        {
            _sessionManager = sessionManager as SessionGameManager;
            if ( _sessionManager == null )
                return;

            _sessionManager.EventFrameMissed.Listen( OnFrameMissed );
            _sessionManager.Session.World.Events.MessageEvents.Listen( OnMessageEvent );
        }

        /// <summary>
        /// Developer text is split on newlines into separate log lines, while AI text replaces that
        /// player's entire entry.
        /// </summary>
        void OnMessageEvent( object sender, WorldEvents.EventArgsMessage message )
        {
            System.Console.WriteLine( "DevConsole::OnMessageEvent( sender={0}, message={1} )", sender, message );
            if ( message.MessageType == WorldEvents.WorldMessageType.Developer )
            {
                var messages = message.Text.Split('\n');

                lock( _output )
                {
                    foreach( var msg in messages )
                    {
                        _output.Enqueue( msg );
                    }

                    // Drops the oldest lines so at most 30 remain: a 5-line message arriving when
                    // the log holds 28 lines leaves 30 after 3 are removed.
                    while( _output.Count > 30 )
                    {
                        _output.Dequeue();
                    }
                }
            }

            if ( message.MessageType == WorldEvents.WorldMessageType.AI )
            {
                lock( _outputAI )
                {
                    _outputAI[ message.PlayerIndex ] = message.Text.Split('\n').ToList();
                }
            }
        }

        /// <summary>
        /// Detaches the listeners OnSessionStarted added and clears the AI text; the developer log
        /// is kept across sessions.
        /// </summary>
        void OnSessionEnded( object sender, SessionManager sessionManager )
        {
            if ( _sessionManager == null )
                return;

            if ( sessionManager is SessionGameManager )
                (sessionManager as SessionGameManager).EventFrameMissed.StopListening( OnFrameMissed );

            _sessionManager.Session.World.Events.MessageEvents.StopListening( OnMessageEvent );

            _sessionManager = null;

            lock ( _outputAI )
            {
                _outputAI.Clear();
            }
        }

        /// <summary>
        /// Runs queued console commands, then handles the right-stick and tilde debug inputs.
        /// </summary>
        public void Update( GameTime gameTime )
        {
            // The swap runs under the lock, so lines the input task adds during it wait for the
            // next Update and are not lost.
            lock( _inputCommands )
            {
                _processCommands.Clear();
                _processCommands.AddRange( _inputCommands );
                _inputCommands.Clear();
            }

            const WorldEvents.WorldMessageType messageType = WorldEvents.WorldMessageType.Developer;

            for (int i = 0; i < _processCommands.Count; ++i)
            {
                string cmd = _processCommands[ i ];
                System.Console.WriteLine("Processing Command Line: \"{0}\"", cmd );

                var commandEvent = new WorldEvents.EventArgsMessage
                {
                    MessageType = messageType,
                    Text = ">" + cmd,
                };
                // Each command is echoed into the developer log with a ">" prefix before it runs.
                OnMessageEvent( this, commandEvent );

                ExecuteLine( cmd );
            }

            PlayerIndex index;
            if ( _game.InputMgr.WasButtonJustPressed( Buttons.RightStick, _game.PlayerInCharge, out index ) )
            {
                // It is likely that the player trying to use the dev console is playing with a gamepad.
                // The dev console accesses the active user and adds log statements accessing it, so
                // get around the exception message that the user is unavailable by ignoring the action
                // if a gamepad had the right stick pressed, and the left and right triggers are down.
                if ( _game.InputMgr.IsButtonDown( Buttons.LeftTrigger, index ) == false ||
                    _game.InputMgr.IsButtonDown( Buttons.RightTrigger, index ) == false )
                {
                    PrintDebugInfo();
                }
            }

            // Each press also prints debug info to standard output and steps the overlay through
            // three states: hidden, then visible with AI columns, then visible without them, then
            // hidden again.
            const Keys consoleInputKey = Keys.OemTilde;
            if ( _game.InputMgr.WasKeyJustPressed( consoleInputKey ) )
            {
                PrintDebugInfo();

                if ( Visible == false )
                {
                    Visible = true;
                    SessionMetricsEnabled = true;
                }
                else if ( SessionMetricsEnabled == true )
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
        /// While hidden, Draw draws nothing and updates no metrics, so frame rate and GC rate are
        /// measured only over visible frames.
        /// </summary>
        public void Draw( GameTime gameTime )
        {
            if ( !Visible )
                return;

            double elapsedSeconds = gameTime.ElapsedGameTime.TotalSeconds;

            _framesThisSecond++;
            _frameTimer += elapsedSeconds;

            // The rate is frames divided by the measured time: 61 frames across 1.01 s gives about
            // 60.4, shown rounded as 60.
            if ( _frameTimer > 1.0 )
            {
                _fps = _framesThisSecond / _frameTimer;
                _mspf = 1000.0 / _framesThisSecond;
                _framesThisSecond = 0;
                _frameTimer = 0.0;
            }

            if ( gameTime.IsRunningSlowly )
                _runningSlowly = true;

            GraphicsManager.Begin( 0 );

            _drawY = 10;

            var sb = _stringBuilder;
            sb.Clear();

            var user = PlatformManager.Use.GetActiveUser();
            sb.AppendFormat( "USER: {0}", user != null ? user.Name : "" );
            DrawLine( Color.Gray, sb, 10 );

            sb.AppendFormat( "VERSION: {0}", GameWrapper.VersionHash );
            DrawLine( Color.Gray, sb, 10 );

            sb.AppendFormat( "CROSSPLAY: {0}", true );
            DrawLine( Color.Gray, sb, 10 );

            sb.AppendFormat( "ASSETS: {0}", GameWrapper.AssetHash );
            DrawLine( Color.Gray, sb, 10 );

            _drawY += FontManager.GetFont( _font ).LineSpacing;

            // Memory is shown in megabytes of 1048576 bytes; GetTotalMemory(false) reads the
            // current size without forcing a collection.
            const double bytesInMegabyte = 1048576;
            int currentCollection = GC.CollectionCount(0);
            float bytesOverall = GC.GetTotalMemory(false) / (float)bytesInMegabyte;
            // A changed gen-0 count means a collection happened since the recorded one. For
            // example, the count moving from 12 to 14 with 0.5 s of game time since the recorded
            // time gives 2 / 0.5 = 4.0 collections per second, and the current memory becomes the
            // new base.
            if (_lastCollection != currentCollection)
            {
                long currentOverTime = gameTime.TotalGameTime.Ticks;
                long ticks = currentOverTime - _lastCollectionTime;
                int collectionNum = currentCollection - _lastCollection;

                if ( ticks != 0 ) 
                {
                    _lastCollection = currentCollection;
                    _lastBaseMB = bytesOverall;
                    _lastCollectionTime = currentOverTime;

                    _numCollections = 0;
                    _numTicks = 0;
                }

                _numCollections += collectionNum;
                _numTicks += ticks;

                _collectionRate = 0f;
                double elapsed = _numTicks / ( (double)TimeSpan.TicksPerSecond );
                if ( elapsed > 0.0 )
                {
                    _collectionRate = (float)( _numCollections / elapsed);
                }
            }

            // The GC count is shown modulo 1000, so 1234 collections display as 234.
            sb.AppendFormat( "FPS: {0}   GC: {1} ({2:0.0}/Sec)", (int)Math.Round(_fps), _lastCollection % 1000, (float)Math.Round(_collectionRate, 1) );
            // Memory gained since the collection recorded as the base.
            var bytesSinceLastCollect = bytesOverall - _lastBaseMB;
            sb.AppendFormat( "   {0:0.00}MB   +{1:0.00}MB", _lastBaseMB, bytesSinceLastCollect );
            Color metricsColor = Color.Yellow;

            // Red marks a slow frame and gray an inactive window; gray wins when both apply
            // because it is set last.
            if (_runningSlowly)
            {
                sb.Append( "   [IsRunningSlowly]" );
                _runningSlowly = false;
                metricsColor = Color.Red;
            }

            if ( !_game.IsActive )
            {
                sb.Append( "   [InActive]" );
                metricsColor = Color.Gray;
            }
            
            DrawLine( metricsColor, sb, 10 );

            if ( _sessionManager != null )
            {
                // Integer percentage of missed frames over the timestamp plus missed frames: 5
                // missed with a timestamp of 95 gives 500 / 100 = 5. Math.Max keeps the divisor at
                // least 1.
                long missedFramesPercentage = (100 * _missedFrames) / Math.Max( 1, _sessionManager.GetTimeStamp() + _missedFrames );
                sb.AppendFormat( "MISSED FRAMES: {0}/{1}({2:0.0}%)", _missedFrames, _sessionManager.GetTimeStamp(), missedFramesPercentage );
                DrawLine( Color.Yellow, sb, 10 );
            }

            _drawY += FontManager.GetFont(_font).LineSpacing;

            if ( FmodMetricsEnabled )
            {
                // Decremented once per drawn frame, so usage is queried again every 60 visible
                // frames; adding 60 rather than assigning it keeps that cadence even after the
                // timer drops below zero.
                --_fmodUpdateTimer;
                if (_fmodUpdateTimer <= 0)
                {
                    RuntimeManager.StudioSystem.getCPUUsage(out _fmodCPU);
                    RuntimeManager.StudioSystem.getBufferUsage(out _fmodBuffer);
                    _fmodUpdateTimer += 60f;
                }

                sb.AppendFormat("FMOD - dsp: {0:0.0} geo: {1:0.0} stream: {2:0.0} studio: {3:0.0}  update: {4:0.0}",
                                 (float)Math.Round(_fmodCPU.dspusage, 1), (float)Math.Round(_fmodCPU.geometryusage, 1),
                                 (float)Math.Round(_fmodCPU.streamusage, 1), (float)Math.Round(_fmodCPU.studiousage, 1),
                                 (float)Math.Round(_fmodCPU.updateusage, 1));
                DrawLine(Color.White, sb, 10);

                var commandQueue = _fmodBuffer.studiocommandqueue;
                sb.AppendFormat("FMOD - buffer: {0} max: {1} stalls: {2}", 
                                 commandQueue.currentusage, commandQueue.peakusage, commandQueue.stallcount);
                DrawLine(Color.White, sb, 10);
            }

            if ( _sessionManager != null )
            {
                _drawY += FontManager.GetFont( _font ).LineSpacing;

                if ( PlatformManager.Use.APIOkay )
                {
                    for (int i = 0; i < PlayerGroup.Active.Players.Count; ++i)
                    {
                        var player = PlayerGroup.Active.Players[ i ];
                        Color playerColor = Color.White;

                        var sb2 = _stringBuilder;
                        var playerId = player.Identity;
                        string playerName = playerId.Name;
                        if ( string.IsNullOrEmpty( playerName ) )
                        {
                            playerName = "[none]";
                        }
                        sb2.Append( playerName );
                        var localUser = PlatformManager.Use.GetLocalUser( playerId.NetId, true );
                        if ( localUser != null )
                        {
                            var ts = TimeSpan.FromSeconds( PlatformManager.Use.ElapsedSinceRealtimeMultiplayerUsed( localUser ) );
                            sb2.AppendFormat( "[{0}]", ts.ToString( "ss" ) );
                        }
                        sb2.Append( ": " );
                    }
                }

                // The developer log is drawn under its lock, one line at a time below the metrics.
                lock( _output )
                {
                    foreach( string output in _output )
                    {
                        DrawLine( Color.White, output, 10 );
                    }
                }

                if ( SessionMetricsEnabled && _sessionManager != null && _sessionManager.Session != null )
                {
                    lock( _outputAI )
                    {
                        // Each AI entry gets its own column, starting at y 200 and x = 5 + index *
                        // 400, so index 2 is drawn at x 805, headed by the faction name in the
                        // faction's color. Entries whose index has no faction in the world are
                        // skipped.
                        foreach (var kvp in _outputAI)
                        {
                            int factionIndex = kvp.Key;
                            List<string> list= kvp.Value;
                            _drawY = 200;
                            int x = 5 + factionIndex*400;

                            Faction faction;
                            if ( _sessionManager.Session.World.Factions.TryGetValue(factionIndex, out faction ) )
                            {
                                DrawLine( faction.GetColor(), faction.Identity.Name, x );
                                foreach( string output in list )
                                {
                                    DrawLine( Color.White, output, x );
                                }
                            }
                        }
                    }
                }
            }

            GraphicsManager.End(0);
        }

        /// <summary>
        /// Draws the text over a half-transparent black box that extends one pixel past each side,
        /// then moves _drawY down by the full text height; null text draws nothing.
        /// </summary>
        void DrawLine( Color color, string text, int x )
        {
            if ( text == null )
                return;

            SpriteFont font = FontManager.GetFont( _font );

            Vector2 size = font.MeasureString(text);
            int y = _drawY;

            int height = (int)size.Y;
            GraphicsManager.Draw( 0, ArmadaData.TextureManager.SimpleTexture, new Rectangle( x - 1, _drawY, (int)size.X + 2, (int)size.Y ), null, Color.Black *0.5f );
            GraphicsManager.DrawString( 0, font, text, new Vector2( x, _drawY ), color );
            _drawY += height;
        }

        /// <summary>
        /// Works like the string overload, but the box and the line advance use nine tenths of the
        /// measured height by integer math (30 becomes 27), and the builder is cleared afterwards
        /// for the next line.
        /// </summary>
        void DrawLine( Color color, StringBuilder sb, int x )
        {
            if ( sb == null )
                return;

            SpriteFont font = FontManager.GetFont( _font );

            Vector2 size = font.MeasureString(sb);
            int y = _drawY;

            int height = (int)size.Y;
            height -= height/10;
            GraphicsManager.Draw( 0, ArmadaData.TextureManager.SimpleTexture, new Rectangle( x - 1, _drawY, (int)size.X + 2, height ), null, Color.Black *0.5f );
            GraphicsManager.DrawString( 0, font, sb, new Vector2( x, _drawY ), color );
            _drawY += height;
            sb.Clear();
        }

        /// <summary>
        /// Resets the counter that OnFrameMissed increments.
        /// </summary>
        public void OnNewSession( object sender, EventArgs e )
        {
            _missedFrames = 0;
        }

        public void OnFrameMissed( object sender, SessionGameManager.EventArgsFrameMissed e )
        {
            ++_missedFrames;
        }

        /// <summary>
        /// Writes users, party and player group to standard output, each under a divider heading,
        /// and adds lobby data only for an online lobby.
        /// </summary>
        public void PrintDebugInfo()
        {
            System.Console.WriteLine( DebugTools.FormatDivider( "USERS" ) );
            PlatformManager.Use.PrintUsers();

            System.Console.WriteLine( DebugTools.FormatDivider( "PARTY" ) );
            Party.Active.Print();

            System.Console.WriteLine( DebugTools.FormatDivider( "PLAYERGROUP" ) );
            PlayerGroup.Active.Print();

            System.Console.WriteLine( DebugTools.FormatDivider( "LOBBY" ) );
            LobbyInterface lobby = Singleton<LobbyManager>.Use.ActiveLobby;
            if ( lobby != null && lobby.IsOnlineGame == true )
            {
                lobby.PrintLobbyData();
            }
        }
    }
}

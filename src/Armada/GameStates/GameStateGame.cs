/*
 * Runs a live match. The constructor only stores the match settings, and StartWorkerThread builds
 * a Session from the custom lobby when none was passed in. Start wraps that session in a game
 * session manager, subscribes to its world events and picks a player or observer GUI through
 * SetObserver. Each frame, input handling applies debug cheats, Update drives gamepad rumble and
 * cursor visibility, and world events can swap the GUI, pause for a briefing, or replace this
 * whole state with a new one when a portal is entered. Stop undoes the subscriptions and saves
 * campaign progress.
 */
using Armada.GUI;
using Armada.Network;
using Armada.SessionUtil;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Steamworks;
using System;
using System.Linq;

namespace Armada.GameStates {
    /// <summary>
    /// Game state for playing a match.
    /// </summary>
    internal class GameStateGame : GameStateGeneric<ArmadaMenuManager> {
        /// <summary>
        /// Null when the match is not tied to a lobby; it is passed on to the GUIs and to any
        /// follow-up state built after a portal.
        /// </summary>
        private readonly LobbyInterface _netInterface;
        private readonly PlayerGroup _playerGroup;
        /// <summary>
        /// True while the observer GUI is in use. It starts false, but the first SetObserver call
        /// still builds a GUI because GUIManager is null at that point.
        /// </summary>
        private bool _isObserver;
        private readonly int _randomSeed;
        private readonly uint _inputDelay;
        private readonly bool _isRanked;
        private readonly GameRules.Usage _usage;
        private readonly bool _allowPause;

        /// <summary>
        /// Either supplied by the caller, for example after a portal transition, or built in
        /// StartWorkerThread from the lobby description.
        /// </summary>
        private Session _session;

        /// <summary>
        /// Initializes a new instance of the <see cref="GameStateGame"/> class.
        /// </summary>
        /// <param name="_game">Reference to the main game.</param>
        public GameStateGame( GameWrapper _game, LobbyInterface netInterface, Session session, PlayerGroup playerGroup, int randomSeed, uint inputDelay, bool ranked, GameRules.Usage usage, bool allowPause ) : base( _game ) {
            _netInterface = netInterface;
            _session = session;
            _playerGroup = playerGroup;
            _randomSeed = randomSeed;
            _inputDelay = inputDelay;
            _isRanked = ranked;
            _usage = usage;
            _allowPause = allowPause;
        }

        public override void StartWorkerThread( ) {
            // Only the lobby path arrives without a session. A state created after a portal
            // already holds a loaded and post-loaded session, so it skips all of this.
            if( _session == null ) {
                var lobbyController = LobbyManager.Use.CustomLobbyController;
                var lobbyModel = LobbyManager.Use.CustomLobbyModel;

                // The world description selects the source: a generated world from the lobby seed,
                // a workshop map by id, or a local map by id.
                if( lobbyModel.LobbyInfo.WorldDescription.Source == SessionDescription.SessionSource.Random ) {
                    _session = WorldGenOrganic.GenerateRandomWorld( lobbyModel.LobbyInfo.WorldRandomSeed, lobbyModel.LobbyInfo.WorldDescription );
                } else if( lobbyModel.LobbyInfo.WorldDescription.Source == SessionDescription.SessionSource.Worskhop ) {
                    _session = SessionIO.LoadWorkshop( lobbyModel.LobbyInfo.WorldDescription.Id, GameRules.Usage.Game );
                } else {
                    _session = SessionIO.Load( lobbyModel.LobbyInfo.WorldDescription.Id, GameRules.Usage.Game );
                }

                // Input delay and desync interval are set before PostLoad, so whatever PostLoad
                // prepares already sees them.
                _session.InputDelay = _inputDelay;
                _session.DesyncCheckInterval = lobbyModel.LobbyInfo.DesyncCheckInterval;
                _session.PostLoad( Game, GameRules.Usage.Game );
            }
        }

        /// <summary>
        /// Called when the state is started.
        /// </summary>
        public override void Start( ) {
            System.Console.WriteLine( "GameStateGame.Start called." );

            // The base Start subscribes to platform service and user events and shows the mouse
            // before the session manager exists.
            base.Start( );

            _sessionManager = SessionManagerFactory.StartNewGameSession( this.Game,
                                                             _session,
                                                             _playerGroup,
                                                             _randomSeed,
                                                             _inputDelay,
                                                             _isRanked,
                                                             _usage,
                                                             _allowPause );
            // These three listeners are removed again in Stop. Adding another one also needs a
            // matching StopListening there.
            _sessionManager.Session.World.Events.EnterPortalEvent.Listen( this.OnEnterPortalEvent );
            _sessionManager.Session.World.Events.MissionStartEvent.Listen( this.OnMissionStart );
            _sessionManager.Session.World.Events.FactionLostEvent.Listen( this.OnFactionLostEvent );

            // The lobby controller only gets the game manager when this match came through a lobby
            // interface.
            if( _netInterface != null && LobbyManager.Use.CustomLobbyController != null ) {
                LobbyManager.Use.CustomLobbyController.SetSessionGameManager( _sessionManager as SessionGameManager );
            }

            // If there is no local player, the state defaults to the player GUI (isObs stays
            // false). The true argument shows the chosen GUI at once.
            bool isObs = false;
            Player local = PlayerGroup.Active.LocalPlayer;
            if( local != null ) {
                isObs = local.IsObserver( _sessionManager.Session );
            }
            SetObserver( isObs, true );

            GameWrapper.FireLoadingEvent( this, "", true );

            // The Discord presence is only updated when at least one local player exists.
            var localPlayers = PlayerGroup.Active.LocalPlayers;
            if( localPlayers.Count > 0 ) {
                DiscordGameBridge.Use.SetStateFromSession( _session, localPlayers, _isRanked );
            }
        }

        public override void Stop( ) {
            System.Console.WriteLine( "GameStateGame.Stop called." );
            // The base Stop disposes the GUI and removes the platform listeners before the session
            // manager is torn down here.
            base.Stop( );

            if( _sessionManager != null ) {
                if( _sessionManager.Session != null ) {
                    _sessionManager.Session.World.Events.MissionStartEvent.StopListening( this.OnMissionStart );
                    _sessionManager.Session.World.Events.EnterPortalEvent.StopListening( this.OnEnterPortalEvent );
                    _sessionManager.Session.World.Events.FactionLostEvent.StopListening( this.OnFactionLostEvent );

                    // Campaign progress is saved asynchronously. The flag is true for a campaign
                    // mission and false for the campaign hub.
                    if( _session.Description.MissionType == SessionDescription.MissionTypes.CampaignMission || _session.Description.MissionType == SessionDescription.MissionTypes.CampaignHub ) {
                        SaveData.SaveAsync( _session.Description.MissionType == SessionDescription.MissionTypes.CampaignMission );
                    }
                }

                _sessionManager.Dispose( );
            }
        }

        public override void OnServiceStateChange( object sender, ServiceStateChangedEventArgs args ) {
            base.OnServiceStateChange( sender, args );
            // This only reacts when the service leaves the Using state for a non-default state. An
            // online match then ends locally with SERVICE_UNAVAILABLE instead of waiting on a
            // service that has gone.
            if( args.Prev == ServiceState.Using ) {
                if( args.State != default( ServiceState ) ) {
                    LobbyManager lm = LobbyManager.Use;
                    var cls = lm.CustomLobbyController;
                    if( cls != null && cls.IsOnlineMatch ) {
                        cls.EndMatchLocally( GameResult.WinState.SERVICE_UNAVAILABLE );
                    }
                }
            }
        }

        public override void OnUserLogout( object sender, UserLogoutEventArgs args ) {
            base.OnUserLogout( sender, args );
        }

        public override void OnActiveUserChange( object sender, ActiveUserChangedEventArgs args ) {
            base.OnActiveUserChange( sender, args );
        }
        #region Update

        public override void HandleInput( GameTime gameTime ) {
            base.HandleInput( gameTime );

            // The base call has already passed input to the GUI. Everything below needs a session
            // manager, which exists only after Start.
            if( _sessionManager == null ) {
                return;
            }

            // Each cheat key is checked only while the session accepts input and its rules allow
            // cheats, so a paused briefing, which turns input off, also blocks cheats.
            if( _sessionManager.Session.GetAcceptInput( ) ) {
                if( _sessionManager.Session.Rules.AllowCheats( ) ) {
                    PlayerIndex cheaterIndex;
                    bool foundCheater = HasConsoleCheater( out cheaterIndex );

                    if( ( Game.InputMgr.WasKeyJustPressed( Keys.Home ) ) ||
                       ( Game.InputMgr.WasKeyJustPressed( Keys.F6 ) ) ||
                       ( foundCheater && Game.InputMgr.WasButtonJustPressed( Buttons.DPadUp, cheaterIndex ) ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.GrantFood );
                    }

                    if( ( Game.InputMgr.WasKeyJustPressed( Keys.End ) ) ||
                       ( Game.InputMgr.WasKeyJustPressed( Keys.F7 ) ) ||
                       ( foundCheater && Game.InputMgr.WasButtonJustPressed( Buttons.DPadLeft, cheaterIndex ) ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.CompleteConstruction );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.PageUp ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.GrantHealthToCommanders );
                    }

                    if( ( Game.InputMgr.WasKeyJustPressed( Keys.PageDown ) ) ||
                       ( Game.InputMgr.WasKeyJustPressed( Keys.Delete ) ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.RemoveFood );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.OemMinus ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.Starve );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.OemPlus ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.StopStarvation );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.P ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.PredictMotion );
                    }

                    if( ( Game.InputMgr.WasKeyJustPressed( Keys.OemPeriod ) ) ||
                       ( foundCheater && Game.InputMgr.WasButtonJustPressed( Buttons.DPadRight, cheaterIndex ) ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.RevealMap );
                    }

                    if( ( Game.InputMgr.WasKeyJustPressed( Keys.I ) ) ||
                        ( foundCheater && Game.InputMgr.WasButtonJustPressed( Buttons.DPadDown, cheaterIndex ) ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.AllUnitsInvulnerable );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.J ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.AllCommandersInvulerable );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.F4 ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.ToggleSlomo );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.F9 ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.Win );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.F10 ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.Lose );
                    }
                    if( Game.InputMgr.WasKeyJustPressed( Keys.F5 ) ) {
                        _sessionManager.Session.Rules.ToggleAITools();
                    }
                    if (Game.InputMgr.WasKeyJustPressed( Keys.O ) ) {
                        // Toggling observer mode marks the session as cheated, like the faction
                        // switch below.
                        bool observer = !this._isObserver;
                        this.SetObserver( observer, true );
                        _sessionManager.Session.Rules.HasCheated = true;
                    }
                    if (Game.InputMgr.WasKeyJustPressed( Keys.Enter ) && !this._isObserver )
                    {
                        Player player = PlayerGroup.Active.LocalPlayer;
                        if( player != null && !player.IsObserver( this._sessionManager.Session ) ) {
                            this._sessionManager.Session.Rules.HasCheated = true;
                            int index = PlayerGroup.Active.Players.IndexOf( player );
                            // This cycles control to the next player in the group and wraps at the
                            // end. For example, with 3 players and the local one at index 2, (2 +
                            // 1) % 3 = 0 picks the first player.
                            this._sessionManager.Session.Rules.SwitchPlayerFaction( PlayerGroup.Active.LocalPlayer, PlayerGroup.Active.Players[( index += 1 ) % PlayerGroup.Active.Players.Count] );
                        }
                    }
                    if( Game.InputMgr.WasKeyJustPressed( Keys.F3 ) ) {
                        _sessionManager.Session.Rules.Cheat( GameRules.CheatType.ToggleWeather );
                    }

                    if( Game.InputMgr.WasKeyJustPressed( Keys.H ) ) {
                        _sessionManager.Session.Rules.ToggleHud();
                    }
                }
            }
        }

        public override void Update( GameTime gameTime ) {
            base.Update( gameTime );
            UpdateRumble();
            // The mouse shows only in keyboard-mouse mode with the menu closed. While the menu is
            // open, the cursor is kept inside the window.
            this.Game.IsMouseVisible = ( !this.GUIManager.MenuScreen.IsActive && ( this.GUIManager.CurrentControlMode == UIControlMode.KeyboardMouse ) );
            this.Game.ConstrainCursor = this.GUIManager.MenuScreen.IsActive;
        }

        private bool HasConsoleCheater( out PlayerIndex cheaterIndex ) {
            cheaterIndex = PlayerIndex.One;
            return false;
        }

        protected void UpdateRumble( ) {
            SessionGameManager gameManager = _sessionManager as SessionGameManager;
            // Every one of the four gamepad slots gets a vibration value every frame. Whenever a
            // condition fails, the strength stays 0, so rumble stops as soon as the game pauses,
            // rumble is suppressed or switched off, or no matching player or camera is found.
            for( int pidx = 0; pidx < 4; ++pidx ) {
                float rumbleStrength = 0f;
                if( OptionsData.Active.Other.ControllerRumble && gameManager != null && !_sessionManager.Session.GetPaused() && !gameManager.SuppressRumble ) {
                    Player player = PlayerGroup.Active.FindByGamepad( pidx );
                    if( player != null ) {
                        // The camera is matched to the player by army index. Observers get no
                        // rumble even when they have a camera.
                        Camera camera = _sessionManager.Session.World.Cameras.Find( c => c.PlayerIndex == player.ArmyIndex );
                        if( camera != null && !player.IsObserver( _sessionManager.Session ) ) {
                            rumbleStrength = camera.GetRumble( );
                        }
                    }
                }
                Game.InputMgr.SetVibration( (PlayerIndex) pidx, rumbleStrength, rumbleStrength );
            }
        }

        #endregion

        #region Drawing

        public void SetObserver( bool o, bool show ) {
            // Asking for the mode already in use does nothing once a GUI exists.
            if( _isObserver == o && GUIManager != null ) {
                return;
            }

            if( GUIManager is GUIObserver ) {
                ( GUIManager as GUIObserver )?.Hide();
            } else if( GUIManager is GUIGame ) {
                ( GUIManager as GUIGame )?.Dispose();
                ( GUIManager as GUIGame )?.Hide( );
            }

            // The old GUI has been hidden or disposed above before a new one is built for the
            // chosen mode.
            _isObserver = o;

            if( _isObserver ) {
                if( !( GUIManager is GUIObserver ) ) {
                    GUIManager = new GUIObserver( this.Game, Content, _sessionManager, _netInterface );
                    if( show ) {
                        ( GUIManager as GUIObserver ).Show( );
                    }
                }
            } else {
                GUIManager = new GUIGame( this.Game, Content, _sessionManager as SessionGameManager, _netInterface );
            }

            if( show ) {
                if( GUIManager is GUIObserver ) {
                    ( GUIManager as GUIObserver ).Show( );
                } else if( GUIManager is GUIGame ) {
                    ( GUIManager as GUIGame ).Show( );
                }
            }
        }

        private void CloseObjectiveWindow( ) {
            _sessionManager.Session.SetPaused( false );
        }

        #endregion

        private void OnEnterPortalEvent( object sender, WorldEvents.EventArgsEnterPortal args ) {
            // A loading message appears first. The 0.5 second fade of the player GUI then starts
            // the transition when it finishes.
            GameWrapper.FireLoadingEvent( this, ArmadaData.Localization.Get( ArmadaData.LocString.LOAD_Loading ), false );
            ( GUIManager as GUIGame ).Fade( 0.5f, ( ) => this.CreateNewSessionAndGameState( args.Session, args.WorldSeed, args.SessionSeed ) );
        }

        private void CreateNewSessionAndGameState( SessionDescription desc, string worldSeed, int sessionSeed ) {
            ( _sessionManager as SessionGameManager ).StopSession();
            PlayerGroup.Active.Reset( );
            foreach( SessionDescription.PlayerDescription p in desc.Players ) {
                Player player = new Player( );
                if( !p.Bot ) {
                    // Every player, human or bot, takes the identity of the first party member.
                    // Humans get an empty name and bots get their faction's commander name.
                    player.Identity = Party.Active.Members[0].Id;
                    player.Identity.Name = "";
                } else {
                    player.Identity = Party.Active.Members[0].Id;
                    player.Identity.Name = p.Faction.Data.CommanderName;
                }
                player.Local = true;
                player.Team = p.Team;
                player.FactionId = (int) p.Faction.Data.Faction;
                // The army index is the count before adding, so players are numbered 0, 1, 2 and
                // so on in description order. The main-thread step below uses this index to find
                // each faction.
                player.ArmyIndex = PlayerGroup.Active.Players.Count;
                if( p.Personality != null ) {
                    player.Personality = p.Personality;
                }
                // The deck is cloned so the new player does not share the description's deck
                // object.
                player.Deck = p.Deck.Clone( );
                player.IsBot = p.Bot;
                PlayerGroup.Active.Add( player );
            }
            Session newSession = null;
            // The world is generated or loaded on a thread-pool task, which keeps the main thread
            // running during the fade.
            System.Threading.Tasks.Task.Factory.StartNew( ( ) => {
                if( desc.WorldGen != null ) {
                    newSession = WorldGenOrganic.GenerateRandomWorld( worldSeed, desc );
                } else {
                    newSession = SessionIO.Load( desc.Filename, GameRules.Usage.Game );
                }
            } ).ContinueWith( ( task ) => {
                // A failed load is logged and its exception rethrown from the continuation. In
                // that case no new state is queued.
                if( task.Exception != null ) {
                    ArmadaDebug.DebugTools.Error( ArmadaDebug.DebugTools.Categories.None )?.Emit( "GameStateGame worker thread crashed while trying to transition to a new GameStateGame." );
                    throw task.Exception;
                } else {
                    // Faction teams, PostLoad and the state switch all happen on the main thread.
                    // The follow-up state gets input delay 0, is unranked, allows pause and keeps
                    // the same lobby interface.
                    Game.GameStateMgr.QueueActionToMainThread( ( ) => {
                        foreach( Player p in PlayerGroup.Active.Players ) {
                            newSession.World.Factions[p.ArmyIndex].Team = p.Team;
                        }
                        newSession.PostLoad( Game, GameRules.Usage.Game );
                        var state = new GameStateGame( Game, _netInterface, newSession, PlayerGroup.Active, sessionSeed, 0, false, GameRules.Usage.Game, true );
                        Game.GameStateMgr.SwitchState( state );
                    } );
                }
            } );
        }

        private void OnMissionStart( object sender, SessionDescription sessionDescription ) {
            MissionBriefing briefing = new MissionBriefing( GUIManager, sessionDescription, _sessionManager.Session );
            // The session is paused and stops accepting input while the briefing is on the GUI
            // stack. This also turns off the cheat keys in HandleInput.
            _sessionManager.Session.SetPaused( true );
            _sessionManager.Session.SetAcceptInput( false );
            GUIManager.Push( briefing );
        }

        private void OnFactionLostEvent( object sender, WorldEvents.EventArgsFactionLost args ) {
            // This only applies to a player who is not already observing, while the match has no
            // results yet.
            if( !_isObserver && _sessionManager.Session != null && _sessionManager.Session.Results == null && _sessionManager.Session.World != null ) {
                // The GUI switches to observer mode only when no local player-controlled faction
                // is alive but a remote player-controlled one still is. If every player faction is
                // gone, the GUI stays as it is.
                if( !_sessionManager.Session.World.Factions.Values.Any( faction =>
                    faction.IsLocal &&
                    faction.PlayerControlled &&
                    faction.Alive ) ) {
                    if( _sessionManager.Session.World.Factions.Values.Any( faction =>
                        !faction.IsLocal &&
                        faction.PlayerControlled &&
                        faction.Alive ) ) {
                        SetObserver( true, true );
                    }
                }
            }
        }
    }
}

/*
 * Plays back a recorded match. StartWorkerThread rebuilds the recorded world from the history's
 * description: generated from the world seed, loaded from the workshop, or read from a file. Start
 * feeds that session and the event history to a replay session manager and builds the replay GUI.
 * If either step throws, the state instead shows a load error through the shell state. Stop
 * disposes the session manager after the base teardown.
 */
using Armada.GUI;
using Armada.SessionUtil;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using Steamworks;
using System;

namespace Armada.GameStates {
    /// <summary>
    /// Game state for watching a replay.
    /// </summary>
    internal class GameStateReplay : GameStateGeneric<GUIReplay> {
        private readonly EventHistory _history;
        private Session _session;
        /// <summary>
        /// Passed to the replay GUI, which is told whether playback was opened from the replay
        /// list.
        /// </summary>
        private readonly bool _cameFromReplayList;

        /// <summary>
        /// Initializes a new instance of the <see cref="GameStateReplay"/> class.
        /// </summary>
        /// <param name="_game">Reference to the main game.</param>
        public GameStateReplay(GameWrapper _game, EventHistory history, bool cameFromReplayList=false)
            : base( _game ) {
            _history = history;
            _cameFromReplayList = cameFromReplayList;
        }

        public override void StartWorkerThread() {
            base.StartWorkerThread();

            if( _history.Description.Source == SessionDescription.SessionSource.Random ) {
                _session = WorldGenOrganic.GenerateRandomWorld( _history.WorldSeed, _history.Description );
            } else if( _history.Description.Source == SessionDescription.SessionSource.Worskhop ) {
                _session = SessionIO.LoadWorkshop( _history.Description.MapId, GameRules.Usage.Game );
            } else {
                // File-based replays load the map with Replay usage, while generated and workshop
                // maps load with Game usage.
                _session = SessionIO.Load( _history.Description.Filename, GameRules.Usage.Replay );
            }
        }

        /// <summary>
        /// Reads the workshop ID from the map's file path, falling back to the description's ID.
        /// </summary>
        private ulong GetWorkshopID( SessionDescription description ) {
            // convert workshop url to array
            string slash = description.Filename.Contains( "/" ) ? "/" : @"\";
            string[] parsedURL = description.Filename.Split( slash.ToCharArray() );

            // get ID from url
            int length = parsedURL.Length;
            if( length > 2 ) {
                string id = parsedURL[ length - 2 ];
                ulong value;

                if( ulong.TryParse( id, out value ) ) {
                    return value;
                }
            }

            ArmadaDebug.DebugTools.WriteLine( "Could not parse Workshop ID from: " + description.Filename, ArmadaDebug.DebugTools.Categories.None );

            return description.Id;
        }

        /// <summary>
        /// Called when the state is started.
        /// </summary>
        public override void Start( ) {
            GameWrapper game = this.Game;
            base.Start( );

            try {
                // The GUI is only created if the session manager started. Any exception here
                // switches to the shell state with a replay load error.
                _sessionManager = SessionManagerFactory.StartNewReplaySession(game,
                                                                             _history,
                                                                             _session,
                                                                             false);

                GUIManager = new GUIReplay( game, Content, _sessionManager, _cameFromReplayList );
            } catch {
                Game.StateShell.TransitionToErrorMessage(LocString.MM_ReplaySelection_ReplayLoadError);
                Game.GameStateMgr.SwitchState(Game.StateShell);
            } finally {
                // The loading event fires whether or not the replay started, and the Discord
                // presence is set to replay after it in both cases.
                GameWrapper.FireLoadingEvent( this, Localization.Get( ArmadaData.LocString.Loading ), true );
            }
            DiscordGameBridge.Use.SetStateReplay();
        }

        public override void Stop( ) {
            base.Stop( );

            _sessionManager?.Dispose();
        }

        /// <summary>
        /// Allows the game state to handle input appropriately.
        /// </summary>
        /// <param name="gameTime">The current game time.</param>
        public override void HandleInput( GameTime gameTime ) {
            base.HandleInput( gameTime );

            // Here the HUD toggle depends on the global cheats option, not on the session rules
            // used in a live match.
            if( OptionsData.Active.Other.EnableCheats ) {
                if( Game.InputMgr.WasKeyJustPressed( Keys.H ) ) {
                    _sessionManager.Session.Rules.ToggleHud();
                }
            }
        }

        public override void OnServiceStateChange( object sender, ServiceStateChangedEventArgs args ) {
            base.OnServiceStateChange( sender, args );
        }

        public override void OnUserLogout( object sender, UserLogoutEventArgs args ) {
            base.OnUserLogout( sender, args );
        }

        public override void OnActiveUserChange( object sender, ActiveUserChangedEventArgs args ) {
            base.OnActiveUserChange( sender, args );
        }
    }
}

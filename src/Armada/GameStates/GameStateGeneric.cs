/*
 * Base for the game states that pair a menu-manager GUI of type T with an optional session
 * manager. Start subscribes to platform service and user events and to graphics device resets, and
 * Stop removes these again and disposes the GUI. Each frame passes a clamped time step to the GUI,
 * hands simulation, camera and world drawing to the session manager, and draws the GUI on top.
 * When the active user signs out, control goes back to the shell state's splash screen with a
 * message.
 */
using Armada.Graphics;
using Armada.Network;
using Armada.SessionUtil;
using ArmadaData;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.GameFlow;
using NuclearWinter.UI;
using System;

namespace Armada.GameStates {
    /// <summary>
    /// Represents a state of the game flow, in which the game is performing some behavior.
    /// </summary>
    internal class GameStateGeneric<T> : GameStateFadeTransition<GameWrapper> where T : ArmadaMenuManager {
        #region Member Variables

        /// <summary>
        /// Set by derived states. Every use here checks for null, so a state without a session only
        /// runs its GUI.
        /// </summary>
        protected SessionManager _sessionManager;

        public T GUIManager { get; protected set; }
        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="GameStateGeneric&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="_game">Reference to the main game.</param>
        public GameStateGeneric( GameWrapper _game )
            : base( _game ) {
        }

        /// <summary>
        /// Called when the state is started.
        /// </summary>
        public override void Start( ) {
            PlatformManager.Use.ServiceStateChange.Listen( this.OnServiceStateChange );
            PlatformManager.Use.UserLogout.Listen( this.OnUserLogout );
            PlatformManager.Use.ActiveUserChange.Listen( this.OnActiveUserChange );

            this.Game.IsMouseVisible = true;
            this.Game.GraphicsDevice.DeviceReset += GraphicsDevice_DeviceReset;
            base.Start( );
        }

        /// <summary>
        /// Called when the state is stopped.
        /// </summary>
        public override void Stop( ) {
            this.Game.GraphicsDevice.DeviceReset -= GraphicsDevice_DeviceReset;
            PlatformManager.Use.ServiceStateChange.StopListening( this.OnServiceStateChange );
            PlatformManager.Use.UserLogout.StopListening( this.OnUserLogout );
            PlatformManager.Use.ActiveUserChange.StopListening( this.OnActiveUserChange );
            // The GUI is disposed only after the base Stop has run, and is then cleared so later
            // Draw calls fall back to a black screen.
            base.Stop( );
            ( GUIManager as MenuManager<GameWrapper> )?.Dispose();
            GUIManager = null;
        }

        public virtual void OnServiceStateChange( object sender , ServiceStateChangedEventArgs args ) {
            Console.WriteLine( "[{0}]GameStateGeneric.OnServiceStateChange; {1} -> {2}", GetType( ).Name, args.Prev, args.State );
            // Leaving the Using service state for any non-default state brings up a loading
            // message.
            if( args.Prev == ServiceState.Using ) {
                if( args.State != default( ServiceState ) ) {
                    GameWrapper.FireLoadingEvent( this, ArmadaData.Localization.Get( LocString.LOAD_Loading ), true );
                }
            }
        }

        /// <summary>
        /// Ensures that we deal with a user logging out gracefully.
        /// </summary>
        /// <param name="args">Details of the user who just logged out.</param>
        public virtual void OnUserLogout( object sender, UserLogoutEventArgs args ) {
            Console.WriteLine( "[{0}]GameStateGeneric.OnUserLogout; {1}", GetType( ).Name, ObjToStr.Format( args, ObjToStr.Style.TypeAndMembersSingleLine ) );
            User user = args.User;
            bool isActiveUser = args.WasActiveUser;

            // The active user's own logout is ignored here. Only a non-active user who holds a
            // party member's gamepad clears the active user.
            if( isActiveUser ) {
                return;
            }
            Party.Member partyMember = Party.Active.GetMemberUsingGamepad( (int) user.PlayerIndex );
            if( partyMember != null ) {
                PlatformManager.Use.ClearActiveUser( null );
            }
        }

        public virtual void OnActiveUserChange( object sender , ActiveUserChangedEventArgs args ) {
            Console.WriteLine( "[{0}]GameStateGeneric.OnActiveUserChange; {1}", GetType( ).Name, ObjToStr.Format( args, ObjToStr.Style.TypeAndMembersSingleLine ) );
            // Changes raised by the GameWrapper itself are ignored. Otherwise, going from a user
            // to none sends the game back to the splash screen.
            if( sender != null && sender is GameWrapper ) {
                return;
            }
            if( args.User == null && args.Prev != null ) {
                string message = Localization.Get( ArmadaData.LocString.ServiceStatus_ActiveUserLogout );
                ReturnToSplashWithMessage( message );
            }
        }

        private void ReturnToSplashWithMessage( string msg ) {
            GameStateShell shell = Game.StateShell;
            // The error message is set and the shell's fade reset before the shell is told to
            // return to the splash screen and made the current state.
            shell.TransitionToErrorMessage( msg );
            if( shell.GUIManager != null ) {
                shell.GUIManager.ResetFade( );
            }
            shell.ReturnToSplash( );
            Game.GameStateMgr.SwitchState( shell );
        }

        /// <summary>
        /// Content now loads in a background thread, but in some cases we still need to have it on the main thread.
        /// </summary>
        public override void LoadContent( ) {
            GUIManager.LoadContent( );
        }
        #endregion

        #region Update
        private void GraphicsDevice_DeviceReset( object sender , EventArgs e ) {
            OptionsData.Active.Graphics.IsFullscreen( );
        }

        /// <summary>
        /// Allows the game state to handle input appropriately.
        /// </summary>
        /// <param name="gameTime">The current game time.</param>
        public override void HandleInput( GameTime gameTime ) {
            float elapsedTime = gameTime.ElapsedGameTime.Ticks / (float) TimeSpan.TicksPerSecond;
            GUIManager?.HandleInput( elapsedTime );

            // All four modifier keys must be held together, and developer text must be enabled,
            // for this deliberate crash to fire.
            if( Game.InputMgr.KeyboardState.IsKeyDown( Keys.RightControl ) ) {
                if( Game.InputMgr.KeyboardState.IsKeyDown( Keys.RightAlt ) ) {
                    if( Game.InputMgr.KeyboardState.IsKeyDown( Keys.LeftControl ) ) {
                        if( Game.InputMgr.KeyboardState.IsKeyDown( Keys.LeftAlt ) && OptionsData.Active.Debugging.ShowDeveloperText ) {
                            throw new Exception( "Control-Alt-Control-Alt - Force Crash" );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Executed every frame, updates the game state according to user input, background events, etc.
        /// </summary>
        /// <param name="gameTime">The current game time.</param>
        public override void Update( GameTime gameTime ) {
            long ticks = gameTime.ElapsedGameTime.Ticks;
            // A long frame is capped at 333333 ticks, which is about 1/30 second, so after a stall
            // the GUI advances at most 0.033 s.
            if( ticks > 333333L ) {
                ticks = 333333L;
            }
            float elapsedTime = ticks / (float) TimeSpan.TicksPerSecond;

            GUIManager?.Update( elapsedTime );
        }

        public override void UpdateSimulation( GameTime gameTime ) {
            _sessionManager?.Update( gameTime );
        }
        #endregion

        #region Drawing

        public override void UpdateCameras( float elapsedTime ) {
            _sessionManager?.Session.UpdateCameras( elapsedTime );
        }

        public override void PrepDrawWorld( float elapsedTime ) {
            if( _sessionManager != null ) {
                // While the session is paused, world preparation and drawing get zero elapsed
                // time. Only DrawWorld also scales the time by the game's time scale.
                if( _sessionManager.Session.GetPaused( ) ) {
                    elapsedTime = 0.0f;
                }
                _sessionManager.Session.PrepDraw( elapsedTime );
            }
        }

        public override void DrawWorld( float elapsedTime ) {
            if( _sessionManager != null ) {
                if( _sessionManager.Session.GetPaused( ) ) {
                    elapsedTime = 0.0f;
                }
                _sessionManager.Session.Draw( elapsedTime * Game.TimeScale );
            }
        }

        public override void Draw( float elapsedTime ) {
            if( GUIManager != null ) {
                GUIManager.PrepDrawGUI( elapsedTime );
                GUIManager.Draw( elapsedTime );
            } else {
                // Without a GUI, the frame is simply cleared to black.
                GraphicsManager.Clear( Color.Black );
            }
        }
        #endregion
    }
}

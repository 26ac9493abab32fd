using Armada.GUI;
using Armada.GUI.Screens.Editor;
using ArmadaData;
using Microsoft.Xna.Framework;
using NuclearWinter.GameFlow;
using System;


namespace Armada.GameStates {

    /// <summary>
    /// Game state for the map editor.
    /// </summary>
    internal class GameStateEditor : GameStateGeneric<EditorView> {
        /// <summary>
        /// Owned by this state from construction until Stop disposes it and sets it to null.
        /// </summary>
        private Session _session;
        private EditorController _controller;

        /// <summary>
        /// Initializes a new instance of the <see cref="GameStateEditor"/> class.
        /// </summary>
        /// <param name="_game">Reference to the main game.</param>
        public GameStateEditor( GameWrapper _game, Session session ) : base( _game ) {
            _session = session;
        }

        /// <summary>
        /// Called when the state is started.
        /// </summary>
        public override void Start( ) {
            // The session must hold the running game before the controller and view are built on
            // top of it.
            _session.Game = this.Game;
            _controller = new EditorController( this.Game, _session );
            GUIManager = new EditorView( this.Game, Content, _controller );
            // The editor plays no music, so any track left playing by the previous state is
            // stopped here.
            Singleton<MusicManager>.Use.Stop( true );
            base.Start( );
        }


        /// <summary>
        /// Called when the state is stopped.
        /// </summary>
        public override void Stop( ) {
            // The null check lets Stop run more than once without disposing the session twice.
            if( _session != null ) {
                _session.Dispose( );
                _session = null;
            }
            base.Stop( );
        }

        /// <summary>
        /// Allows the game state to handle input appropriately.
        /// </summary>
        /// <param name="gameTime">The current game time.</param>
        public override void HandleInput( GameTime gameTime ) {
            float elapsedTime = gameTime.ElapsedGameTime.Ticks / (float) TimeSpan.TicksPerSecond;
            // Editor tools get no input while a popup is open, so clicks meant for a dialog never
            // reach the map; the GUI itself always gets input.
            if( GUIManager.TopMostPopup == null ) {
                _controller.HandleInput( elapsedTime );
            }
            GUIManager.HandleInput( elapsedTime );
        }
        #region Drawing

        public override void UpdateCameras( float elapsedTime ) {
            _controller.Session.UpdateCameras( elapsedTime );
        }

        public override void PrepDrawWorld( float elapsedTime ) {
            _controller.Session.PrepDraw( elapsedTime );

            // With no render targets allocated there is nothing to draw highlights into, so the
            // overlay steps are skipped.
            if( _controller.Session.World.Renderer.WorldRenderTargets.Count == 0 ) {
                return;
            }

            if( _controller.CurrentTool != null && _controller.CurrentTool.DrawTileHighlight ) {
                // A faint black pass is drawn first and a stronger magenta pass on top of it, so
                // the hovered tile stays visible on both light and dark ground. Both go into the
                // decal batch of the editor's single camera (14 + 13 * 0), which PrepDraw leaves open.
                _controller.Session.World.Renderer.DrawDottedTileHighlight( 14, _controller.MouseGridPosition, Color.Black * .15f );
                _controller.Session.World.Renderer.DrawDottedTileHighlight( 14, _controller.MouseGridPosition, Color.Magenta * .8f, 1.0f, true );
            }

            if( _controller.HighlightTiles.Count > 0 ) {
                foreach( System.Tuple<ArmadaData.Point2, Color, bool> tuple in _controller.HighlightTiles ) {
                    // Highlights that fall outside the world bounds are skipped rather than drawn.
                    if( _session.World.IsInWorld( tuple.Item1 ) ) {
                        // The third tuple item chooses between the outline texture (true) and the
                        // filled texture (false).
                        _controller.Session.World.Renderer.DrawHighlight( 14, tuple.Item1, tuple.Item2, (tuple.Item3) ? TextureManager.GetTexture( "ui/world/tile_highlight" ) : TextureManager.GetTexture( "ui/world/tile_full" ) );
                    }
                }
            }
        }

        public override void DrawWorld( float elapsedTime ) {
            // Drawing can run before Start has created the controller, so a null controller simply
            // means nothing is drawn.
            if( _controller != null ) {
                _controller.Session.Draw( elapsedTime );
            }
        }

        public override void Draw( float elapsedTime ) {
            base.Draw( elapsedTime );
        }

        #endregion
    }
}

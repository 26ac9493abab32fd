/*
 * Shows the game world inside the level editor as an observer view and passes mouse and keyboard
 * input on to the editor controller. Each frame, PrepDraw draws the HUD into a separate batch
 * once. Draw then renders the world through the base view, closes the screen batch, flushes the
 * HUD on top of it, and reopens the screen batch. PrepDraw must therefore run before Draw in each
 * frame, because Draw only flushes the HUD when PrepDraw has begun its batch. Button state is
 * recorded on press and release, so mouse moves can tell the controller whether a drag is under
 * way and with which button.
 */
using Armada.GUI;
using NuclearWinter.UI;
using ArmadaData;
using Glide;
using Color = Microsoft.Xna.Framework.Color;
using Microsoft.Xna.Framework;
using Armada.Graphics;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Armada.GUI.Core
{
    public class GameViewEditor : GameView
    {
        Screens.Editor.EditorController _controller;

        public GameViewEditor(Screen screen, Screens.Editor.EditorController controller, Session session)
            : base(screen, session)
        {
            _controller = controller;
            ObserverMode = true;
        }

        private bool _isDown;
        /// <summary>
        /// Set to -1 on release, so -1 means no button is held. It starts at 0 until the first
        /// press.
        /// </summary>
        private int _lastMouseButton;
       
        public override void PrepDraw(float elapsedTime)
        {
            base.PrepDraw(elapsedTime);

            // Guards against a second call within the same frame beginning the HUD batch twice;
            // Draw clears the flag.
            if (!_prepped)
            {
                _prepped = true;

                _hudBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, DepthStencilState.Default, null, null, Screen.Game.SpriteMatrix);
                DrawHUD(_hudBatch, elapsedTime);
            }
        }

        bool _prepped;
        public override void Draw()
        {
            base.Draw();

            if (_prepped)
            {
                // The HUD batch is flushed after the world so that it appears above it. The screen
                // batch is suspended first and then restarted with the sprite matrix.
                Screen.SuspendBatch();
                _hudBatch.End();

                GraphicsManager.Begin(0, SpriteSortMode.Deferred, null, null, null, null, null, Screen.Game.SpriteMatrix);
            }

            _prepped = false;
        }

        void DrawHUD(GuardedSpriteBatch spriteBatch, float elapsedTime)
        {
            _session.World.Renderer.DrawHud(ActiveCamera, ObserverMode, elapsedTime);

            // Entities that are not drawable, or that have no renderer, are skipped.
            foreach (var entity in _session.World.Entities)
            {
                (entity as DrawableEntity)?.Renderer?.DrawHUD(spriteBatch, ActiveCamera, ObserverMode, Screen.CurrentControlMode);
            }

            foreach (var ghostEntity in _session.World.GhostEntities)
            {
                ghostEntity?.Renderer?.DrawHUD(spriteBatch, ActiveCamera, ObserverMode, Screen.CurrentControlMode);
            }

            foreach (var dialog in _session.World.EntityDialog)
            {
                dialog?.Renderer?.DrawHUD(spriteBatch, ActiveCamera, ObserverMode, Screen.CurrentControlMode);
            }
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            _isDown = true;
            _lastMouseButton = _iButton;
            // A click on the world gives it the keys, so the tools' keys reach OnKeyPress.
            Screen.Focus(this);
            // The controller sees the press before the base view handles it, and the base view's
            // result is what gets returned.
            _controller.OnMouseDown(_hitPoint, _iButton);

            return base.OnMouseDown(_hitPoint, _iButton);
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            base.OnMouseUp(_hitPoint, _iButton);
            // Cleared before the controller is told of the release, though the controller still
            // receives the released button as an argument.
            _lastMouseButton = -1;
            _isDown = false;
            _controller.OnMouseUp(_hitPoint, _iButton);
        }

        protected internal override void OnMouseWheel(Point _hitPoint, int _iDelta)
        {
            _controller.OnMouseWheel(_hitPoint, _iDelta);
            base.OnMouseWheel(_hitPoint, _iDelta);
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            base.OnMouseMove(_hitPoint);
            // The controller receives the held state and the button with every move, which lets it
            // tell a drag from a hover.
            _controller.OnMouseMove(_hitPoint, _isDown, _lastMouseButton);
        }

        protected internal override bool OnKeyPress(Keys _key)
        {
            // Every key reaches the editor tools before the base view handles it.
            _controller.OnKeyPress(_key);
            return base.OnKeyPress(_key);
        }

        // The world has no neighbours to hand the focus to: the arrow keys stay with the tools.
        protected internal override void OnPadMove(NuclearWinter.UI.Direction _direction, int _iGamepadIndex)
        {
        }
    }
    
}

/*
 * Base class for lobby popups. It holds the lobby model, view and controller, keeps a copy of the
 * player it shows, and records where its slide animation ends. The virtual layout, dispose and
 * input hooks do nothing here and return false where a result is needed, so a subclass overrides
 * only what it handles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Glide;
using Armada.Network;

namespace Armada
{
    public class LobbyPopup : AnimatedGroup
    {
        public int DestX; // Draw location since the X value in AnchoredRect is used for animation
        public int DestY;
        protected CustomLobbyModel _model { get; private set; }
        protected CustomLobbyView _view { get; private set; }
        protected CustomLobbyController _controller { get; private set; }
        protected PlayerInfo _player { get; private set; }

        public bool Hiding = true;
        public LobbyPopup(Screen screen, CustomLobbyModel model, CustomLobbyView view, CustomLobbyController controller)
            : base(screen)
        {
            HasDynamicHeight = true;
            _model = model;
            _view = view;
            _controller = controller;

        }

        public virtual void OnLobbyDataUpdate(PlayerInfo info)
        {
            // Just save off the player for this thing to display
            if(info == null)
            {
                // A null info clears the stored player instead of cloning.
                _player = null;
                return;
            }
            _player = info.Clone();
        }

        public override Tween AnimateTo(int endX, int endY, float duration, float delay = 0)
        {
            // Stores the end point before the tween starts, so DestX and DestY hold the final
            // position while AnchoredRect is still moving.
            DestX = endX;
            DestY = endY;
            return base.AnimateTo(endX, endY, duration, delay);
        }

        public virtual void Layout()
        {

        }

        public virtual void Dispose()
        {
            //Do nothing
        }

        public virtual void OnPadMoveInternal(Direction _direction)
        {

        }

        public virtual bool OnKeyPressInternal(Keys _key)
        {
            return false;
        }

        public virtual bool OnActivateDownInternal()
        {
            return false;
        }

        public virtual void OnBackPressed(int gamepadIndex)
        {
        }

        public virtual void OnPadAPress(int gamepadIndex)
        {
        }
    }
}

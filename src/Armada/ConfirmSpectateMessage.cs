/*
 * Shows a confirmable message that closes itself once the active lobby is left. The constructor
 * subscribes a one-time handler to the lobby's left event. The handler marks the message for
 * closing and pops it, and each later Update pops it again for as long as it is still on the
 * manager's popup stack.
 */
namespace Armada
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    using NuclearWinter.UI;

    using ArmadaData;
    using ArmadaData.Entities;

    using Armada.Graphics;

    public class ConfirmSpectateMessage : ScreenMessage<ArmadaMenuManager>
    {
        bool _shouldSelfClose;

        public ConfirmSpectateMessage(ArmadaMenuManager gameManager, string messageText, PaneStyle paneStyle, Action onConfirm = null, Action onCancel = null, string confirmText = "", string cancelText = "", int gamepadIndex = -1, string messageTitle = "")
            : base(gameManager, messageText, paneStyle, onConfirm, onCancel, confirmText, cancelText, gamepadIndex, messageTitle)
        {
            Armada.Network.LobbyManager.Use.ActiveLobby.EventLobbyLeft.ListenOnce(OnLobbyLeft);
        }

        private void OnLobbyLeft(object sender, Network.EventArgsLobbyLeft args)
        {
            _shouldSelfClose = true;
            Manager.Pop(this);
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            // Once set, the flag is never cleared, so the pop is retried every frame until the
            // message leaves PopupStack.
            if (this._shouldSelfClose)
            {
                if (Manager.PopupStack.Contains(this))
                {
                    Manager.Pop(this);
                }
            }
        }
    }
}

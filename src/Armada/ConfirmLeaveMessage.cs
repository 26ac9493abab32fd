/*
 * A confirmation popup that closes itself when the active lobby is left. The constructor
 * subscribes once to the lobby-left event. That event sets a flag and pops the popup straight
 * away, and later updates keep popping it while it remains on the popup stack.
 */
using ArmadaData;
using NuclearWinter.UI;
using System;
using System.Linq;
using static Armada.Network.LobbyManager;

namespace Armada
{
    public class ConfirmLeaveMessage : ScreenMessage<ArmadaMenuManager>
    {
        bool _shouldSelfClose;
        public ConfirmLeaveMessage(ArmadaMenuManager gameManager, string messageText, PaneStyle paneStyle, Action onConfirm = null, Action onCancel = null, string confirmText = "", string cancelText = "", int gamepadIndex = -1, string messageTitle = "") : base(gameManager, messageText, paneStyle, onConfirm, onCancel, confirmText, cancelText, gamepadIndex, messageTitle)
        {
            Singleton<Network.LobbyManager>.Use.ActiveLobby.EventLobbyLeft.ListenOnce(OnLobbyLeft);
        }

        private void OnLobbyLeft(object sender, Network.EventArgsLobbyLeft args)
        {
            _shouldSelfClose = true;
            Manager.Pop(this);
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            // This repeats the pop from OnLobbyLeft on every update until the popup is no longer
            // on the stack. The flag is never cleared afterwards.
            if(_shouldSelfClose && Manager.PopupStack.Contains(this))
            {
                Manager.Pop(this);
            }
        }
    }

}

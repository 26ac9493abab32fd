/*
 * Modal message popup with optional confirm and cancel actions, built generic over the menu
 * manager type. The constructor wires the inner message widget so that each button exists only
 * when its callback is non-null. Each button handler pops the screen before running its callback.
 * When the widget is dismissed by other means, the popup dismisses itself unless the caller has
 * marked it closed externally.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using NuclearWinter;
using Steamworks;
using ArmadaData;
using Microsoft.Xna.Framework.Media;
using Armada.GUI.Core;

namespace Armada
{
    public class ScreenMessage<T> : FullscreenPopup<T> where T : ArmadaMenuManager
    {
        // ===============================================================================================================
        // Public Variables
        // ===============================================================================================================
        public WidgetMessage Contents;

        // ===============================================================================================================
        // Private Variables
        // ===============================================================================================================
        Action _onConfirm;
        Action _onCancel;

        /// <summary>
        /// Set by code that closes this screen itself, so the widget's dismiss callback does not
        /// dismiss it a second time.
        /// </summary>
        public bool ScreenClosedExternally = false;

        // ===============================================================================================================
        // Constructors
        // ===============================================================================================================
        public ScreenMessage(T gameManager, string messageText, PaneStyle paneStyle) : this(gameManager, messageText, paneStyle, () => { }) { }

        /// <summary>
        /// gamepadIndex -1 means the message listens to PlayerInCharge. Empty confirm or cancel
        /// text falls back to the localized OK and Cancel strings.
        /// </summary>
        public ScreenMessage(T gameManager, string messageText, PaneStyle paneStyle, Action onConfirm, Action onCancel = null, string confirmText = "", string cancelText = "", int gamepadIndex = -1, string messageTitle = "") : base(gameManager, paneStyle)
        {
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            int index = gamepadIndex == -1 ? (int)PlayerInCharge : gamepadIndex;

            if (string.IsNullOrEmpty(confirmText))
            {
                confirmText = Localization.Get(LocString.OKAY);
            }
            if (string.IsNullOrEmpty(cancelText))
            {
                cancelText = Localization.Get(LocString.CANCEL);
            }
            // The title is set only when a non-empty messageTitle is given.
            if (!string.IsNullOrEmpty(messageTitle))
            {
                SetTitle(messageTitle);
            }
            HideBackground = true;
            CancelInputs = true;

            // A null callback yields a null widget action, which keeps that button unwired.
            Contents = new WidgetMessage(Screen, messageText, index, WidgetMessage.Size.Small, _onConfirm != null ? Confirm : (Action) null, _onCancel != null ? Cancel : (Action ) null, confirmText, cancelText);
            Contents.OnDismiss = OnMessageDismissed;
            // Starts above the screen, horizontally centered, with the screen center as the target
            // position.
            Contents.SetPosition(new Rectangle((Screen.Width - Contents.Width) / 2, -Contents.Height, Contents.Width, Contents.Height), new Point2((Screen.Width - Contents.Width) / 2, (Screen.Height - Contents.Height) / 2));
            AddChild(Contents);
        }

        // ===============================================================================================================
        // Event handlers
        // ===============================================================================================================
        public void ChangeGamepadIndex(PlayerIndex gamepadIndex, bool respectListenIndex)
        {
            Contents.ChangeGamepadIndex(gamepadIndex, respectListenIndex);
        }

        /// <summary>
        /// Pops before invoking, so the callback runs with this screen already removed and can push
        /// a new screen.
        /// </summary>
        private void Confirm()
        {
            Manager.Pop(this);
            if (_onConfirm != null)
            {
                _onConfirm();
            }
        }

        private void Cancel()
        {
            Manager.Pop(this);
            // Cancel is handed to the widget only when _onCancel is non-null.
            _onCancel();
        }

        private void OnMessageDismissed()
        {
            if (!ScreenClosedExternally)
                Dismiss();
        }

        // ===============================================================================================================
        // Non-Public Methods
        // ===============================================================================================================
        public override Glide.Tween Show()
        {
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            // Input is enabled only after the message finishes its show animation, so presses
            // during the slide-in are not taken.
            return Contents.Show().OnComplete(() => AllowInput());
        }

        public override Glide.Tween Hide()
        {
            Contents.Hide();
            HideTitle(DEFAULT_TITLE_FADE_DURATION);

            // A 0.25 s empty tween that sets how long the hide lasts while the message and title
            // animate out.
            return _popupTweener.Tween(this, null, 0.25f);
        }
    }
}

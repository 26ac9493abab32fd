/*
 * Wraps a WidgetTextEntry in a fullscreen popup, passing through its confirm, cancel and
 * validation-error callbacks, and dismisses itself when the widget raises DismissEvent.
 * CreateReplayNameTextbox builds the replay-naming variant with a filename-style rule.
 */
using Armada.GUI;
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace Armada
{
    public class ScreenTextEntry : FullscreenPopup<ArmadaMenuManager>
    {
        public WidgetTextEntry Contents;

        public const int MAX_TEXT_LENGTH = 30;
        public const int MAX_LOBBY_PASSWORD_LEN = 12;

        public ScreenTextEntry(ArmadaMenuManager gameManager, string messageText, Rectangle anchoredRect, Point2 animateToPos,
                                Action<string> onConfirm, Action<string> onInvalid, PaneStyle paneStyle, string defaultText = "", Action onCancel = null)
            : base(gameManager, paneStyle)
        {
            var cancelString = Localization.Get(LocString.TextEntry_Cancel);
            var confirmString = Localization.Get(LocString.TextEntry_Confirm);
            Contents = new WidgetTextEntry(Screen, messageText, anchoredRect, animateToPos, onConfirm, defaultText, onCancel, confirmString, cancelString);
            Contents.OnValidationError = onInvalid;
            Contents.DismissEvent.Listen(OnDismiss);
            AddChild(Contents);
        }

        public static ScreenTextEntry CreateReplayNameTextbox(ArmadaMenuManager manager, Action<string> onConfirm, Action<string> onError, string defaultText = "")
        {
            var textbox = new ScreenTextEntry(
                manager,
                Localization.Get(LocString.GR_ChooseNameForReplay),
                new Rectangle(manager.MenuScreen.Width / 2 - 205, -684, 411, 684),
                new ArmadaData.Point2((manager.MenuScreen.Width - 411) / 2, (manager.MenuScreen.Height - 684) / 2),
                onConfirm,
                onError,
                PaneStyle.Small,
                defaultText
            );
            // Accepts 1 to 30 word characters, hyphens, dots or spaces: "Final match-2" passes,
            // "a/b" fails.
            textbox.Contents.RegexValidationString = "^[\\w\\-. ]{1," + MAX_TEXT_LENGTH + "}$";
            textbox.Contents.MaxLength = MAX_TEXT_LENGTH;
            return textbox;
        }

        public override Tween Show()
        {
            return Contents.Show().OnComplete(delegate
            {
                AllowInput();
                // Input and focus are enabled only after the show animation, for the keyboard
                // player index, or 0 when it has none.
                Focus((int)Manager.GameManager.InputMgr.KeyboardPlayerIndex.GetValueOrDefault());
            });
        }

        public override Tween Hide()
        {
            Contents.Hide();
            return _popupTweener.Tween(this, null, 0.25f);
        }

        void OnDismiss(object sender, EventArgs e)
        {
            Dismiss();
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
        }
    }
}

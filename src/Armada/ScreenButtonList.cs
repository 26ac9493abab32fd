/*
 * Hosts a vertical WidgetButtonList inside a full-screen popup and keeps the popup's anchor in
 * step with the list. Each Add method passes the new entry to the list. It then re-anchors the
 * list top-centred at its current Top, using the list's new content size, and moves the button
 * hints to match. Show fades the title in and calls AllowInput only when the list's own show tween
 * completes. Hide starts the list's hide and returns a fixed 0.25 s tween. Callers add every
 * button first, then may call CenterContentsOnScreen, and only then show the popup.
 */
using ArmadaData;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;

namespace Armada
{
    public class ScreenButtonList<T> : FullscreenPopup<T> where T : ArmadaMenuManager
    {
        protected WidgetButtonList Contents;

        public ScreenButtonList(T menuManager, PaneStyle paneStyle, Point2 returnToPos, Point2 animateToPos, bool showBackHint = true, string title = "") : 
            base(menuManager, paneStyle)
        {
            HideBackground = true;
            if (!string.IsNullOrEmpty(title))
            {
                SetTitle(title);
            }

            Contents = new WidgetButtonList(Screen, returnToPos, animateToPos);
            // The first Top comes from returnToPos.Z. Later Add calls keep whatever Top is current
            // and change only the width and height.
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(returnToPos.Z, Contents.ContentWidth, Contents.ContentHeight);
            AddChild(Contents);

            if (showBackHint)
            {
                // Back dismisses the popup without running any button's action.
                AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (x, gp) => Dismiss()));
            }
        }

        public Widget AddButton(string text, AudioManager.ButtonStyle audioType, Action<Button> action)
        {
            Widget added = Contents.AddButton(text, audioType, action);
            // Re-anchoring after every add lets the rect follow the list as it grows. Without it
            // the rect would keep the old content size.
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(AnchoredRect.Top.Value, Contents.ContentWidth, Contents.ContentHeight);
            UpdateButtonHintPositions();
            return added;
        }

        /// <summary>
        /// Adds a DisplayString as well as a tag
        /// </summary>
        public Widget AddButton(string text, object tag, AudioManager.ButtonStyle audioType, Action<Button, object> action)
        {
            Widget added = Contents.AddButton(text, tag, audioType, action);
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(AnchoredRect.Top.Value, Contents.ContentWidth, Contents.ContentHeight);
            UpdateButtonHintPositions();
            return added;
        }

        public OptionSelector<TOpt> AddOptions<TOpt>(string text, TOpt initValue, List<TOpt> list, object tag, AudioManager.ButtonStyle audioType, Action<TOpt> action, Func<TOpt, string> transformFunc)
        {
            OptionSelector<TOpt> added = Contents.AddOptions<TOpt>(text, initValue, list, tag, audioType, action, transformFunc);
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(AnchoredRect.Top.Value, Contents.ContentWidth, Contents.ContentHeight);
            UpdateButtonHintPositions();
            return added;
        }

        /// <summary>
        /// Hidden above the screen and shown vertically centred. With a 1080 screen and 400 of
        /// content, it shows at y = 340. Must run after all buttons are added, because the vertical
        /// centre uses the final content height.
        /// </summary>
        public void CenterContentsOnScreen()
        {
            UpdateContentSize();
            Contents.ReturnToPos = new Point2(0, -Screen.Height);
            Contents.AnimateToPos = new Point2(0, (Screen.Height - Contents.ContentHeight) / 2);
        }

        public override Glide.Tween Show()
        {
            ShowTitle(0.45f);
            // AllowInput is attached to the completion of the list's show tween, not called when
            // the show starts.
            return Contents.Show().OnComplete(new Action(AllowInput));
        }

        public override Glide.Tween Hide()
        {
            Contents.Hide();
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            // The returned 0.25 s tween is separate from the list's hide tween. Callers waiting on
            // it wait that fixed time.
            return _popupTweener.Tween(this, null, 0.25f);
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return Contents.GetFirstFocusableDescendant(_direction, gamepadIndex);
        }
    }
}

/*
 * Wraps a WidgetButtonList in a full-screen popup with an optional title and an optional Back hint
 * that dismisses it. Each time a button or option selector is added, the list's rect is rebuilt
 * from its current content size around the existing top coordinate, and the button hints are
 * repositioned. Show fades in the title and accepts input only once the list's own show tween
 * completes; Hide animates the list away and returns a 0.25 s tween on the popup.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ArmadaData;
using NuclearWinter.UI;


namespace Armada
{
    public class ScreenButtonList<T> : FullscreenPopup<T> where T : ArmadaMenuManager
    {

        protected WidgetButtonList Contents;

        /// <summary>
        /// The list moves between returnToPos and animateToPos, and its first top offset is
        /// returnToPos.Z.
        /// </summary>
        public ScreenButtonList(T menuManager, PaneStyle paneStyle, Point2 returnToPos, Point2 animateToPos, bool showBackHint = true, String title = "") : base(menuManager, paneStyle)
        {
            HideBackground = true;

            if (String.IsNullOrEmpty(title) == false)
                SetTitle(title);

            Contents = new WidgetButtonList(Screen, returnToPos, animateToPos);
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(returnToPos.Z, Contents.ContentWidth, Contents.ContentHeight);
            AddChild(Contents);

            if (showBackHint)
            {
                AddButtonHint(new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, delegate(Button x, int gp) { Dismiss(); }));

            }
        }

        public Widget AddButton(String text, AudioManager.ButtonStyle audioType, Action<Button> action)
        {
            Widget button = Contents.AddButton(text, audioType, action);
            // Reads the top from this popup's own AnchoredRect, which must have a value, and sizes
            // Contents to fit the new button.
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(AnchoredRect.Top.Value, Contents.ContentWidth, Contents.ContentHeight);
            UpdateButtonHintPositions();
            return button;
        }

        public Widget AddButton(String text, Object tag, AudioManager.ButtonStyle audioType, Action<Button, Object> action)
        {
            Widget button = Contents.AddButton(text, tag, audioType, action);
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(AnchoredRect.Top.Value, Contents.ContentWidth, Contents.ContentHeight);
            UpdateButtonHintPositions();
            return button;
        }
        public OptionSelector<OptionType> AddOptions<OptionType>(String text, OptionType initValue, System.Collections.Generic.List<OptionType> list, Object tag, AudioManager.ButtonStyle audioType, Action<OptionType> action, Func<OptionType, string> transformFunc)
        {
            OptionSelector<OptionType> button = Contents.AddOptions(text, initValue, list, tag, audioType, action, transformFunc);
            Contents.AnchoredRect = AnchoredRect.CreateTopCentered(AnchoredRect.Top.Value, Contents.ContentWidth, Contents.ContentHeight);
            UpdateButtonHintPositions();
            return button;
        }
        /// <summary>
        /// Changes only where the next Show and Hide animate, so call it after every button has
        /// been added. For a 1080-pixel screen with 400 pixels of content, the list enters from y =
        /// -1080 and stops at y = 340.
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
            // AllowInput runs only after the list finishes animating in, so input given during the
            // animation is not accepted.
            return Contents.Show().OnComplete(AllowInput);
        }
        public override Glide.Tween Hide()
        {
            Contents.Hide();
            HideTitle(DEFAULT_TITLE_FADE_DURATION);
            return _popupTweener.Tween(this, null, 0.25f, 0);
        }


        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return Contents.GetFirstFocusableDescendant(_direction, gamepadIndex);
        }
    }
}

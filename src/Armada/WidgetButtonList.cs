/*
 * Builds a vertical menu of buttons and option selectors that slides in and out as one animated
 * group. Each add places the new control 100 pixels below the previous one inside an inner group
 * and widens every control to the widest content, so the column lines up. DoLayout derives the
 * list's hit box from the children's hit boxes, and the content size follows the widest child and
 * the inner group's height. Show and Hide toggle input on the menu buttons and tween the list
 * between its two stored positions. Focus handling remembers the last clicked button and wraps up
 * and down navigation at the ends.
 */
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
    public class WidgetButtonList : AnimatedGroup
    {
        /// <summary>
        /// Show moves the list here and Hide moves it to ReturnToPos; both pass the point's X and Z
        /// as the X and Y of AnimateTo.
        /// </summary>
        public Point2 AnimateToPos;
        public Point2 ReturnToPos;
        public bool ScaleButtonBackgrounds;

        private Group _buttonGroup;
        /// <summary>
        /// Top offset for the next control; it grows by VERTICAL_SPACING after each add.
        /// </summary>
        private int _y;
        private const int VERTICAL_SPACING = 100;

        /// <summary>
        /// Index within the inner group of the last clicked button; OnFocus returns focus to it.
        /// </summary>
        private int _lastSelected = 0;

        public WidgetButtonList(Screen screen, Point2 returnToPos, Point2 animateToPos) : base(screen)
        {
            AnimateToPos = animateToPos;
            ReturnToPos = returnToPos;
            ScaleButtonBackgrounds = true;
            
            HasDynamicHeight = true;

            _buttonGroup = new Group(Screen);
            _buttonGroup.HasDynamicHeight = true;
            _buttonGroup.AnchoredRect = AnchoredRect.CreateFull();

            AddChild(_buttonGroup);
            
            // No children exist yet, so this sets content width to 0 and takes the inner group's
            // initial height.
            UpdateContentSize();
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);

            // set hitbox based on child button hit boxes
            int width = 0, height = 0;
            // The minimum search starts at the screen size. Example: hit boxes (200, 300, 250, 80)
            // and (210, 400, 230, 80) give HitBox (200, 300, 250, 160). Height is the sum of the
            // child heights, so gaps are not counted. With no children the hit box is
            // (Screen.Width, Screen.Height, 0, 0).
            int x = Screen.Width, y = Screen.Height;
            foreach (Widget b in _buttonGroup.mlChildren)
            {
                x = Math.Min(b.HitBox.X, x);
                y = Math.Min(b.HitBox.Y, y);
                // Content width also counts, so a child whose content is wider than its hit box
                // still widens the list.
                width = Math.Max(width, Math.Max(b.HitBox.Width, b.ContentWidth));
                height += b.HitBox.Height;
            }
            HitBox = new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Called before the new control joins the inner group, which is why it is sized separately
        /// after the loop over the existing children.
        /// </summary>
        void ReorganizeButtonGroup(MainMenuButton newlyAdded)
        {
            // increase y
            _y += VERTICAL_SPACING;

            // set new max button width
            int maxButtonWidth = newlyAdded.ContentWidth;
            // Example: an existing width of 180, a new width of 240 and horizontal padding of 20
            // give every control a width of 260 and a minimum width of 260.
            foreach (Widget child in _buttonGroup.mlChildren)
                maxButtonWidth = Math.Max(child.ContentWidth, maxButtonWidth);

            // set anchored rect of children based on new width
            foreach (Widget child in _buttonGroup.mlChildren)
            {
                child.AnchoredRect.Width = maxButtonWidth + child.Padding.Horizontal;
                if (child is MainMenuButton)
                    (child as MainMenuButton).SetMinimumWidth(maxButtonWidth + child.Padding.Horizontal);
            }

            // anchored rect for newly added also needs updating
            newlyAdded.AnchoredRect.Width = maxButtonWidth + newlyAdded.Padding.Horizontal;
            newlyAdded.SetMinimumWidth(maxButtonWidth + newlyAdded.Padding.Horizontal);

            UpdateContentSize();
        }
        
        /// <summary>
        /// The base size is computed first, then overwritten: width becomes the widest child's
        /// content width and height comes from the inner group.
        /// </summary>
        protected internal override void UpdateContentSize()
        {
            int maxWidth = 0;
            int maxHeight = 0;
            foreach (Widget child in _buttonGroup.mlChildren)
            {
                maxWidth = Math.Max(child.ContentWidth, maxWidth);
                maxHeight = Math.Max(child.ContentHeight, maxHeight);
            }

            base.UpdateContentSize();
            ContentWidth = maxWidth;
            ContentHeight = _buttonGroup.ContentHeight;
        }

        public Widget AddButton(string text, AudioManager.ButtonStyle audioType, Action<Button> action)
        {
            MainMenuButton b = new MainMenuButton(Screen, text, null,
                FontManager.GameFont.SnowstormRegular26,
                FontManager.GameFont.SnowstormRegular22,
                audioType, GUIManager.Use.LargeButtonPog, GUIManager.Use.LargeButtonLockPog, GUIManager.Use.LargeButtonPogHighlight, ScaleButtonBackgrounds);
            b.Anchor = Anchor.Center;
            b.ClickHandler = (Button btn) =>
            {
                // The action runs first, then the index is looked up in the inner group, so it
                // reflects the button's position at click time.
                action.Invoke(btn);
                _lastSelected = _buttonGroup.mlChildren.IndexOf(b);
            };
            b.Scale = 1f;
            // Anchored at the current _y before ReorganizeButtonGroup advances it, so the first
            // control sits at 0, the second at 100, and so on.
            b.AnchoredRect = AnchoredRect.CreateTopCentered(_y, b.ContentWidth, b.ContentHeight);
            ReorganizeButtonGroup(b);

            _buttonGroup.AddChild(b);
            return b;
        }

        public Widget AddButton(string text, object tag, AudioManager.ButtonStyle audioType, Action<Button, object> action)
        {
            MainMenuButton b = new MainMenuButton(Screen, text, null,
                FontManager.GameFont.SnowstormRegular26,
                FontManager.GameFont.SnowstormRegular22,
                audioType, GUIManager.Use.LargeButtonPog, GUIManager.Use.LargeButtonLockPog, GUIManager.Use.LargeButtonPogHighlight, ScaleButtonBackgrounds);
            b.Anchor = Anchor.Center;
            b.ClickHandler = (Button btn) =>
            {
                // Passes this button and the tag captured when it was added.
                action.Invoke(b, tag);
                _lastSelected = _buttonGroup.mlChildren.IndexOf(b);
            };
            b.Scale = 1f;
            b.AnchoredRect = AnchoredRect.CreateTopCentered(_y, b.ContentWidth, b.ContentHeight);
            ReorganizeButtonGroup(b);

            _buttonGroup.AddChild(b);
            return b;
        }

        /// <summary>
        /// Adds a selector over the given values, starting at initValue. transformFunc turns each
        /// value into display text, and action runs with each newly chosen value. Clicks here do
        /// not update _lastSelected.
        /// </summary>
        public OptionSelector<T> AddOptions<T>(string text, T initValue, List<T> list, object tag, AudioManager.ButtonStyle audioType, Action<T> action, Func<T, string> transformFunc)
        {
            OptionSelector<T> b = new OptionSelector<T>(Screen, text,
                FontManager.GameFont.SnowstormRegular20,
                FontManager.GameFont.SnowstormBold34,
                audioType, ScaleButtonBackgrounds);

            b.SetOptions(list);
            b.SetSelection(initValue);
            b.Anchor = Anchor.Center;
            b.TextTransformFunc = transformFunc;
            b.EventValueChanged = (T v) =>
            {
                action.Invoke(v);
            };

            b.Scale = 1f;
            b.AnchoredRect = AnchoredRect.CreateTopCentered(_y, b.ContentWidth, b.ContentHeight);
            ReorganizeButtonGroup(b);

            _buttonGroup.AddChild(b);
            return b;
        }

        public Tween Show()
        {
            // Input is re-enabled before the list slides in over 0.5 s with bounce easing.
            foreach (Widget w in _buttonGroup.mlChildren)
            {
                if(w is MainMenuButton)
                    (w as MainMenuButton).IgnoreInput = false;
            }

            return AnimateTo(AnimateToPos.X, AnimateToPos.Z, 0.5f).Ease(UIUtils.EaseBounce);
        }

        public Tween Hide()
        {
            // Input is disabled before the 0.2 s slide out, so presses during the slide are
            // ignored.
            foreach (Widget w in _buttonGroup.mlChildren)
            {
                if (w is MainMenuButton)
                    (w as MainMenuButton).IgnoreInput = true;
            }

            return AnimateTo(ReturnToPos.X, ReturnToPos.Z, 0.2f).Ease(Glide.Ease.QuadIn);
        }

        internal protected override void OnFocus(int gamepadIndex)
        {
            base.OnFocus(gamepadIndex);
            // Focus moves to the remembered control rather than staying on the list itself.
            _buttonGroup.GetChild(_lastSelected).Focus();
        }

        public override Widget GetSibling(Direction _direction, Widget _child, int gamepadIndex)
        {
            // First and Last throw on an empty list, so at least one control must have been added.
            Widget first = _buttonGroup.mlChildren.First();
            Widget last = _buttonGroup.mlChildren.Last();
            int index = 0;
            Widget selected = null;
            // Finds the focused control. If none has focus, the loop ends at Count and
            // ElementAtOrDefault returns null.
            for(; index < _buttonGroup.mlChildren.Count; index++)
            {
                selected = _buttonGroup.mlChildren.ElementAt(index);
                if (selected.HasFocus)
                    break;
            }

            // Up from the first control wraps to the last, and Down from the last wraps to the
            // first; any other case returns the focused control itself.
            if (_direction == Direction.Up && index == 0)
                return last;
            if (_direction == Direction.Down && index == _buttonGroup.mlChildren.Count - 1)
                return first;

            return _buttonGroup.mlChildren.ElementAtOrDefault(index);
        }
    }
}

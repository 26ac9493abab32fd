/*
 * Stacks MainMenuButtons vertically. Each button's Y is the sum of the heights of the buttons
 * before it, each reduced by 7 pixels. Update slides the focused button 10 pixels left and slides
 * the others back to X 0. GetSibling moves gamepad focus up or down with wrap-around, skipping
 * locked or invisible buttons. It uses _lastHoveredButton as a cursor that Update and OnFocus also
 * read and write. Preview, Show, Hide and HideAllBut switch focusability, icon visibility and
 * fades for the whole stack. The content height is the Y just past the last button.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
    public class MainMenuButtonStack : AnimatedGroup
    {
        /// <summary>
        /// List order is display order, and each button's index is what GetYPosition uses.
        /// </summary>
        private List<MainMenuButton> _buttons = new List<MainMenuButton>();
        /// <summary>
        /// This is the focus cursor. Update sets it to the focused button, GetSibling steps it, and
        /// OnFocus uses it to restore focus. It starts at 0.
        /// </summary>
        private int _lastHoveredButton;
        private MainMenuButton _previewButton;

        public enum ButtonSize
        {
            Small,
            Medium,
            Large
        }

        public MainMenuButtonStack(Screen screen) : base(screen) { }

        public void SetPreviewButton(MainMenuButton p)
        {
            _previewButton = p;
        }

        /// <summary>
        /// This overload always uses the large icons and font, applies the given scale, and starts
        /// the button at opacity 0. The button stays invisible until a fade such as Show brings it
        /// in.
        /// </summary>
        public MainMenuButton AddButton(string text, string subtitle, AudioManager.ButtonStyle audioType, float scale,
            int heightVersion, bool locked, System.Action<Button> clickHandler)
        {
            var button = new MainMenuButton(Screen, text, null, FontManager.GameFont.eMainMenuLargeButtonFont, FontManager.GameFont.SnowstormRegular22, audioType,
                GUIManager.Use.LargeButtonPog, GUIManager.Use.LargeButtonLockPog, GUIManager.Use.LargeButtonPogHighlight, true, heightVersion);
            button.SetTooltip(subtitle, FontManager.GameFont.eMainMenuSmallButtonFont);
            button.Scale = scale;
            // Locked buttons get no click handler, so clicking them does nothing even apart from
            // the focus rules.
            button.ClickHandler = locked ? null : clickHandler;
            button.Locked = locked;
            button.CanFocus = !locked;
            button.Opacity = 0f;

            // The Y is computed before the button is added, so _buttons.Count is this button's own
            // index. The size is read after Scale has resized it.
            button.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, GetYPosition(_buttons.Count),
                        button.ContentWidth, button.ContentHeight);

            _buttons.Add(button);
            AddChild(button);

            return button;
        }

        public MainMenuButton AddButton(string text, string subtitle, bool locked, ButtonSize size, int heightVersion,
            AudioManager.ButtonStyle audioType, System.Action<Button> clickHandler)
        {
            FontManager.GameFont font;
            DataTexture buttonPog;
            DataTexture pogHighlight;
            DataTexture lockPog;

            switch (size)
            {
                case ButtonSize.Large:
                    buttonPog = GUIManager.Use.LargeButtonPog;
                    // Every size uses the small lock icon.
                    lockPog = GUIManager.Use.SmallButtonLockPog;
                    pogHighlight = GUIManager.Use.LargeButtonPogHighlight;
                    font = FontManager.GameFont.SnowstormBlack50;
                    break;
                case ButtonSize.Medium:
                    buttonPog = GUIManager.Use.MediumButtonPog;
                    lockPog = GUIManager.Use.SmallButtonLockPog;
                    pogHighlight = GUIManager.Use.MediumButtonPogHighlight;
                    font = FontManager.GameFont.SnowstormBold40;
                    break;
                default:
                    buttonPog = GUIManager.Use.SmallButtonPog;
                    lockPog = GUIManager.Use.SmallButtonLockPog;
                    pogHighlight = GUIManager.Use.SmallButtonPogHighlight;
                    font = FontManager.GameFont.SnowstormRegular32;
                    break;
            }

            // This overload does not set Scale or Opacity, so the button keeps Scale 1 from Init
            // and its default opacity.
            var button = new MainMenuButton(Screen, text, null, font, FontManager.GameFont.SnowstormRegular22, audioType,
                buttonPog, lockPog, pogHighlight, true, heightVersion);
            button.SetTooltip(subtitle, FontManager.GameFont.eMainMenuSmallButtonFont);
            button.ClickHandler = locked ? null : clickHandler;

            button.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, GetYPosition(_buttons.Count),
                        button.ContentWidth, button.ContentHeight);
            button.Locked = locked;
            button.CanFocus = !button.Locked;

            _buttons.Add(button);
            AddChild(button);

            return button;
        }

        /// <summary>
        /// For example, with button heights 60 and 60, index 2 gets Y = 53 + 53 = 106.
        /// </summary>
        private int GetYPosition(int index)
        {
            var y = 0;
            for (var i = 0; i < index; i++)
            {
                // Subtracting 7 makes each button overlap the one above it by 7 pixels.
                y += _buttons[i].ContentHeight - 7;
            }

            return y;
        }

        public override void Update(float elapsedTime)
        {
            base.Update(elapsedTime);

            for (var i = 0; i < _buttons.Count; i++)
            {
                var y = GetYPosition(i);

                if (!_buttons[i].HasFocus)
                {
                    // An unfocused button left of X 0 slides back. Buttons with ShowPog off, as
                    // set by Preview and HideAllBut, are left alone.
                    if (!_buttons[i].IsAnimating && _buttons[i].X < 0 && _buttons[i].ShowPog)
                    {
                        _buttons[i].AnimateTo(0, y, 0.1f).Ease(Glide.Ease.CubeOut);
                    }
                }
                else
                {
                    // Recording the focused index lets keyboard or gamepad navigation continue
                    // from whichever button gained focus, including through the mouse.
                    _lastHoveredButton = i;
                    // The focused button is nudged to X -10, but only once: the X check stops it
                    // from restarting the animation each frame.
                    if (!_buttons[i].IsAnimating && _buttons[i].X > -10 && _buttons[i].ShowPog)
                    {
                        _buttons[i].AnimateTo(-10, y, 0.1f).Ease(Glide.Ease.CubeOut);
                    }
                }
            }
        }

        /// <summary>
        /// This cancels running animations on each button, fades the given button to its current
        /// opacity with its icon hidden, and fades all the others out. Hide then makes the whole
        /// stack unfocusable.
        /// </summary>
        public void HideAllBut(MainMenuButton button)
        {
            foreach (var b in _buttons)
            {
                if (b == button)
                {
                    b.ShowPog = false;
                    if (b.IsAnimating)
                    {
                        b.Cancel();
                    }
                    b.FadeIn(b.Opacity, 0.25f).Ease(Glide.Ease.CubeOut);
                }
                else
                {
                    if (b.IsAnimating)
                    {
                        b.Cancel();
                    }
                    b.FadeOut(0.25f).Ease(Glide.Ease.CubeOut);
                }
            }

            Hide();
        }

        public void HideAll()
        {
            // Passing null matches no button, so every button fades out.
            HideAllBut(null);
        }

        public override Widget GetSibling(Direction _direction, Widget _child, int gamepadIndex)
        {
            if (_buttons.Count <= 0)
            {
                // With no buttons, focus stays on the current widget.
                return Screen.FocusedWidget[gamepadIndex];
            }

            switch (_direction)
            {
                case Direction.Right:
                case Direction.Left:
                    // Left and right never leave the current widget.
                    return Screen.FocusedWidget[gamepadIndex];
                case Direction.Up:
                    // Up moves back one place and wraps from 0 to the last index, repeating until
                    // it reaches an unlocked, visible button. For example, with three buttons at
                    // index 0 and index 2 locked, Up lands on 1.
                    do
                    {
                        _lastHoveredButton--;

                        if (_lastHoveredButton < 0)
                        {
                            _lastHoveredButton = _buttons.Count - 1;
                        }
                    }
                    while (_buttons[_lastHoveredButton].Locked || !_buttons[_lastHoveredButton].Visible);

                    return _buttons[_lastHoveredButton];
                case Direction.Down:
                    // Down moves forward one place and wraps from the last index back to 0, with
                    // the same skipping rule.
                    do
                    {
                        _lastHoveredButton++;

                        if (_lastHoveredButton > _buttons.Count - 1)
                        {
                            _lastHoveredButton = 0;
                        }
                    }
                    while (_buttons[_lastHoveredButton].Locked || !_buttons[_lastHoveredButton].Visible);

                    return _buttons[_lastHoveredButton];
            }

            return null;
        }

        protected internal override void OnFocus(int gamepadIndex)
        {
            base.OnFocus(gamepadIndex);

            // If the remembered button cannot take focus, the cursor moves to the first button
            // that is focusable and unlocked. If none exists, the cursor stays where it was.
            if (!_buttons[_lastHoveredButton].CanFocus)
            {
                for (int i = 0; i < _buttons.Count; i++)
                {
                    if (_buttons[i].CanFocus && !_buttons[i].Locked)
                    {
                        _lastHoveredButton = i;
                        break;
                    }
                }
            }

            if (_lastHoveredButton < _buttons.Count)
            {
                var y = GetYPosition(_lastHoveredButton);
                // Focus is given with index -1, and the button is slid to the focused X offset at
                // once instead of waiting for Update.
                _buttons[_lastHoveredButton].Focus(-1);
                _buttons[_lastHoveredButton].AnimateTo(-10, y, 0.1f).Ease(Glide.Ease.CubeOut);
            }
        }

        public override Widget HitTest(Point _point)
        {
            if (!Visible)
            {
                return null;
            }

            // While the stack is unfocusable, as in Preview or Hide, mouse hit tests return
            // nothing, so its buttons cannot be hovered or clicked.
            if (!CanFocus)
            {
                return null;
            }

            return base.HitTest(_point);
        }

        /// <summary>
        /// Preview leaves the buttons dimmed to 55% opacity, without icons, and unfocusable.
        /// </summary>
        public void Preview()
        {
            CanFocus = false;

            foreach (var button in _buttons)
            {
                button.ShowPog = false;
                button.CanFocus = false;
                button.Cancel();
                button.FadeTo(0.55f, 0.25f).Ease(Glide.Ease.CubeIn);
            }
        }

        public void Show()
        {
            CanFocus = true;

            foreach (var button in _buttons)
            {
                button.ShowPog = true;
                // Show restores focusability only to unlocked buttons and fades each one in from
                // its current opacity.
                button.CanFocus = !button.Locked;
                button.Cancel();
                button.FadeIn(button.Opacity, 0.25f).Ease(Glide.Ease.CubeOut);
            }
        }

        public void Hide()
        {
            CanFocus = false;

            for (var i = 0; i < _buttons.Count; i++)
            {
                var y = GetYPosition(i);

                var button = _buttons[i];
                // Hide disables focus and slides every button back to X 0 at its stacked Y.
                button.CanFocus = false;
                button.Cancel();

                _buttons[i].AnimateTo(0, y, 0.1f).Ease(Glide.Ease.CubeOut);
            }
        }

        protected internal override void UpdateContentSize()
        {
            base.UpdateContentSize();
            // The height equals the Y a button would get if appended. That is the sum of each
            // button's height minus 7.
            ContentHeight = GetYPosition(_buttons.Count);
        }
    }
}

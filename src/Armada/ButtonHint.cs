/*
 * Shows a gamepad button icon or keyboard key next to a hint label on a wood strip, and runs a
 * click action when that button or key is pressed or the hint is clicked. The control mode is
 * worked out again on every size calculation and draw from the forced-controller flag, the
 * shared-keyboard option and the listen index, and UpdateContentSize and Draw derive the key slot
 * width the same way. The mouse, pad and key handlers all share one guard: visible, screen active,
 * parent visible, not covered, and past the first Update after creation or a visibility change.
 * SetClickHandler wraps the caller's action so the activate cue plays first, and routes clicks on
 * the inner Button through that same wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
    public class ButtonHint : AnimatedGroup
    {
        /// <summary>
        /// Primary gamepad button. When null there is no icon texture, and keyboard lookups fall
        /// back to default(Buttons).
        /// </summary>
        private Buttons? _button;
        /// <summary>
        /// Extra gamepad button that also triggers the hint. Only OnPadButtonPressed checks it, and
        /// it plays no part in sizing or drawing.
        /// </summary>
        private Buttons? _altButton;
	    protected ArmadaData.DataTexture _background;
	    protected ArmadaData.DataTexture _buttonTex;
        protected ArmadaData.DataTexture _hoverBackground;
        public bool LeftAligned;

        /// <summary>
        /// Player whose pad presses are accepted while RespectListenIndex is set. The constructor
        /// starts it at the player in charge, or PlayerIndex.One when nobody is in charge.
        /// </summary>
        public PlayerIndex ListenIndex;
	    /// <summary>
	    /// Set by OnCovered and cleared by OnUncovered. While set, the hint neither draws nor
	    /// reacts to input.
	    /// </summary>
	    protected bool _covered;
        /// <summary>
        /// Holds the hint text and is the Button passed to click handlers. The hint draws the text
        /// itself instead of relying on this child.
        /// </summary>
        protected Button _buttonWidget;
        public bool RespectListenIndex = true;

        protected AudioManager.ButtonStyle _buttonAudioStyle;

        /// <summary>
        /// True at construction and after every real Visible change, and cleared at the end of
        /// Update. This stops input arriving before that Update from activating a hint that has
        /// only just appeared.
        /// </summary>
        private bool _ignoreOneFrame = true;
        private bool _visible = true;
        private bool _forceControllerMode = false;
        private bool _hideButtonHintInKeyboardMode = false;
        private Keys? _altKey;
        /// <summary>
        /// Receives the inner Button and a player index. SetClickHandler replaces it with a wrapper
        /// that plays the activate cue.
        /// </summary>
        public Action<Button, int> ClickHandler;

	    SpriteFont _font
	    {
		    get
		    {
			    return FontManager.GetFont(FontManager.GameFont.eTinyFont);
		    }
	    }
        SpriteFont _kbmModeFont
        {
            get
            {
                return FontManager.GetFont(FontManager.GameFont.SnowstormRegular22);
            }
        }

        /// <summary>
        /// A forced controller mode wins. Otherwise, when controller 1 does not share the keyboard
        /// and the listen index is respected, the mode depends on whether ListenIndex is the
        /// keyboard player: ListenIndex Two with keyboard player Two gives KeyboardMouse. In every
        /// other case the screen's global mode is used.
        /// </summary>
        private UIControlMode _controlMode
        {
            get
            {
                if (_forceControllerMode)
                {
                    return UIControlMode.Gamepad;
                }
                else if (!ArmadaData.OptionsData.Active.Other.Controller1SharesKeyboard && RespectListenIndex)
                {
                    return ListenIndex == Screen.Game.InputMgr.KeyboardPlayerIndex ? UIControlMode.KeyboardMouse : UIControlMode.Gamepad;
                }
                else
                {
                    return Screen.CurrentControlMode;
                }
            }
        }


        public override bool Visible 
        {
            get 
            {
                // In keyboard mode a hint flagged by HideHintIfControllingWithKeyboard reads as
                // hidden whatever _visible holds, so hit tests, input and drawing all skip it.
                if (_controlMode == UIControlMode.KeyboardMouse && _hideButtonHintInKeyboardMode)
                {
                    return false;
                }
                return _visible;
            }
            set
            {
                bool oldVisible = _visible;

                // Only a real change re-arms the one-frame guard and asks the grandparent group to
                // reposition its hints, so setting the same value again does nothing.
                if (oldVisible != value)
                {
                    _ignoreOneFrame = true;
                    _visible = value;

                    if ((Parent != null) && (Parent.Parent is Group))
                    {
                        (Parent.Parent as Group).UpdateButtonHintPositions();
                    }
                }
            }
        }

        public void ForceControllerMode(bool force)
        {
            _forceControllerMode = force;
        }

        public void HideHintIfControllingWithKeyboard(bool force)
        {
            _hideButtonHintInKeyboardMode = force;
        }

        /// <summary>
        /// The inner Button is created and the handler set before SetButton, because SetButton
        /// writes the button's text and measures it. The audio style is assigned last; the wrapper
        /// reads it only when invoked.
        /// </summary>
        public ButtonHint(Screen screen, Buttons? button, string hint, Color textColor, AudioManager.ButtonStyle audioType, Action<Button, int> clickHandler)
            : base(screen)
        {
            ListenIndex = Screen.Game.PlayerInCharge ?? 0;
            LeftAligned = true;
            CanHover = true;
            CanFocus = false;

	        _background = new ArmadaData.DataTexture("ui/menus/buttonhint_woodbg");
            _hoverBackground = new ArmadaData.DataTexture("btn_active");

            _buttonWidget = new Button(Screen, "", null, Anchor.Center);
            AddChild(_buttonWidget);
            SetClickHandler(clickHandler);

            SetButton(button, hint);
            UpdateContentSize();
            _buttonAudioStyle = audioType;
        }
        /// <summary>
        /// A null handler still gives a wrapper that plays the activate cue. Clicks that reach the
        /// inner Button report ListenIndex as the player.
        /// </summary>
        public virtual void SetClickHandler(Action<Button, int> handler)
        {
            ClickHandler = (b, i) => {
                if (_buttonAudioStyle.Activate != null)
                {
                    Singleton<AudioManager>.Use.PlayCue(_buttonAudioStyle.Activate, 1f, 0f, 1f);
                }
                if (handler != null)
                {
                    handler(b, i);
                }
            };
            _buttonWidget.ClickHandler = (Button b) => {
                if (ClickHandler != null)
                {
                    ClickHandler(b, (int)ListenIndex);
                }
            };
        }

        /// <summary>
        /// Width is the hint text width plus the slot width plus 25. The slot is the metal
        /// background texture's width, and in keyboard mode it widens to the key label width plus
        /// 32. For example, text 100, metal 64 and label 50 give a slot of max(64, 82) = 82 and a
        /// width of 207. Height is the wood texture's height.
        /// </summary>
        protected internal override void UpdateContentSize()
        {
            ArmadaData.RectTexture buttonBg = ArmadaData.TextureManager.MetalBackground.Get();
            Vector2 textLength = _font.MeasureString(_buttonWidget.Text);
            int metalWidth = buttonBg.Texture.Width;

            if (_controlMode == UIControlMode.KeyboardMouse)
            {
                var button = _button.GetValueOrDefault();
                var key = ArmadaData.TextureManager.GetKeyboardKeyFromButton(button, _altKey);
                metalWidth = Math.Max(metalWidth, (int)_kbmModeFont.MeasureString(ArmadaData.TextureManager.GetKeyLabel(key)).X + 32);
            }
            ContentWidth = (int)textLength.X + metalWidth + 25;
            ContentHeight = _background.Get().Texture.Height;
        }
        public override void DoLayout(Rectangle _rect)
        {
            // Forces the laid-out rect to the content size and makes the HitBox match it.
            _rect.Height = ContentHeight;
            _rect.Width = ContentWidth;
            base.DoLayout(_rect);

            HitBox = LayoutRect;
        }

        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            // Returning null keeps gamepad focus navigation from ever landing on a hint. Hints
            // answer button presses directly instead.
            return null;
        }

        public void Hide()
        {
            Visible = false;
        }
        public void Show()
        {
            Visible = true;
        }
        public void SetHint(string hint)
        {
            if (_buttonWidget != null)
            {
                _buttonWidget.Text = hint;
                UpdateContentSize();
            }
        }
        /// <summary>
        /// A null button clears the icon texture. The width is recalculated because the text
        /// changes.
        /// </summary>
        public void SetButton(Buttons? button, string hint)
        {
            _buttonWidget.Text = hint;
            _button = button;
            if (_button != null)
            {
                _buttonTex = ArmadaData.TextureManager.GetGamepadButtonImage(button);
            }
            else
            {
                _buttonTex = null;
            }
            UpdateContentSize();
        }
        /// <summary>
        /// Does not recalculate the size, because only the primary button feeds the key mapping
        /// used for width.
        /// </summary>
        public void SetAltButton(Buttons button)
        {
            _altButton = button;
        }
        public void SetAltKey(Keys key)
        {
            _altKey = key;
        }
        /// <summary>
        /// Any point inside the HitBox resolves to the hint itself before base.HitTest is tried. A
        /// hidden hint is never hit.
        /// </summary>
        public override Widget HitTest(Point _point)
        {
            if (!Visible)
            {
                return null;
            }
            if(HitBox.Contains(_point))
            {
                return this;
            }
            return base.HitTest(_point);
        }
	    protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
	    {
            if (!Visible || !Screen.IsActive || (Parent != null && !Parent.Visible) || _ignoreOneFrame || _covered)
            {
                return;
            }
            // The reported player is the player in charge, unless controller 1 does not share the
            // keyboard and the listen index is ignored; in that case it is the keyboard player.
            // Missing indices become 0.
            var keyboardIndex = (int)(Screen.Game.InputMgr.KeyboardPlayerIndex ?? 0);
            var playerInCharge = (int)(Screen.Game.PlayerInCharge ?? 0);
            var index = playerInCharge;
            if (!ArmadaData.OptionsData.Active.Other.Controller1SharesKeyboard && !RespectListenIndex)
            {
                index = keyboardIndex;
            }
            // The click fires only when the release falls inside the HitBox, and Draw clears that
            // box when there is no ClickHandler.
            if (HitBox.Contains(_hitPoint))
            {
                ClickHandler(_buttonWidget, index);
		    }
		    base.OnMouseUp(_hitPoint, _iButton);
	    }

        /// <summary>
        /// Returns true only when a matching button ran the handler. With RespectListenIndex set,
        /// presses from any other pad are ignored. A null _button never equals the pressed button.
        /// </summary>
        protected internal override bool OnPadButtonPressed(Buttons button, int index)
        {
            if (!Visible || !Screen.IsActive || (Parent != null && !Parent.Visible) || _ignoreOneFrame || _covered)
            {
                return false;
            }

            if (RespectListenIndex && (index != (int)ListenIndex))
            {
                return false;
            }

            if (button == _button || button == _altButton)
            {
                if (ClickHandler != null)
                {
                    ClickHandler(_buttonWidget, index);
                    return true;
                }
            }
            return false;
        }

        protected internal override bool OnKeyPress(Keys _key)
        {
            if (!Visible || !Screen.IsActive || (Parent != null && !Parent.Visible) || _ignoreOneFrame || _covered)
            {
                return false;
            }
            if (RespectListenIndex && Screen.Game.InputMgr.KeyboardPlayerIndex != ListenIndex)
            {
                return false;
            }
            // Ignored while a text-entry widget has keyboard focus, so typing a key that is mapped
            // to a hint does not trigger it.
            if (Screen.KeyboardFocusedWidget is EditBox || Screen.KeyboardFocusedWidget is TextArea || Screen.KeyboardFocusedWidget is LobbyChatWidget)
            {
                return false;
            }

            // The key comes from the primary button combined with _altKey. _altButton is not
            // considered for keys.
            if (_button != null && _key == ArmadaData.TextureManager.GetKeyboardKeyFromButton(_button.Value, _altKey))
            {
                if (ClickHandler != null)
                {
                    ClickHandler(_buttonWidget, (int)(Screen.Game.InputMgr.KeyboardPlayerIndex ?? 0));
                    return true;
                }
            }
            return false;
        }

        public override void Draw()
        {
            if (!Visible || _covered)
            {
                return;
            }
            // Without a ClickHandler the hit box is emptied, so the hint can no longer be hovered
            // or clicked.
            if (ClickHandler == null)
            {
                HitBox = new Rectangle();
            }

            var buttonBg = ArmadaData.TextureManager.MetalBackground;
            var buttonIcon = _buttonTex != null ? _buttonTex.Get().Texture : null;
            Color iconColor = Color.White * Opacity;
            var currentlyUsingKeyboard = _controlMode == UIControlMode.KeyboardMouse;
            // Keyboard mode drops the gamepad icon and swaps in the key background that matches
            // the mapped key.
            if (currentlyUsingKeyboard)
            {
                buttonIcon = null;
                buttonBg = ArmadaData.TextureManager.GetKeyboardButtonBg(_button.GetValueOrDefault(), _altKey);
                if (IsHovered)
                {
                    iconColor = Color.Red * Opacity;
                }
            }

            // Draw Metal Background + Woodbg //
            int x = LayoutRect.X;
            int metalWidth = buttonBg.Width;
            // The wood strip starts under the centre of the slot and runs to the right edge. With
            // ContentWidth 207 and a 64-wide slot, it is 175 wide, starting at x+32 and ending at
            // x+207.
            int woodbgWidth = ContentWidth - metalWidth / 2;
            var button = _button.GetValueOrDefault();

            if (_controlMode == UIControlMode.Gamepad)
            {
                // When right-aligned, the slot is centred on the far end of the wood strip, using
                // the icon width when there is one.
                int metalBackgroundX = LeftAligned ? x : x + woodbgWidth - (_buttonTex != null ? _buttonTex.Width : metalWidth) / 2;

                DrawWoodBackground(metalWidth, x, woodbgWidth);

                // Only buttons the texture manager allows get the metal plate, drawn at its source
                // size.
                if (ArmadaData.TextureManager.CanHaveMetalBackground(button))
                {
                    Screen.Game.Draw(buttonBg.Get().Texture, new Rectangle(metalBackgroundX, LayoutRect.Center.Y - buttonBg.Get().SrcRect.Height / 2, buttonBg.Get().SrcRect.Width, buttonBg.Get().SrcRect.Height), buttonBg.Get().SrcRect, Color.White * Opacity);
                }
            }
            else
            {
                var key = ArmadaData.TextureManager.GetKeyboardKeyFromButton(button, _altKey);
                var label = ArmadaData.TextureManager.GetKeyLabel(key);
                var labelSize = _kbmModeFont.MeasureString(label);
                // Recomputes the slot width exactly as UpdateContentSize does, so the stretched
                // key background always covers the label.
                metalWidth = Math.Max(buttonBg.Get().SrcRect.Width, (int)labelSize.X + 32);
                woodbgWidth = ContentWidth - metalWidth / 2;
                int metalBackgroundX = LeftAligned ? x : x + woodbgWidth - metalWidth / 2;

                DrawWoodBackground(metalWidth, x, woodbgWidth);
                Screen.Game.Draw(buttonBg.Get().Texture, new Rectangle(metalBackgroundX, LayoutRect.Center.Y - buttonBg.Get().SrcRect.Height / 2, metalWidth, buttonBg.Get().SrcRect.Height), buttonBg.Get().SrcRect, Color.White * Opacity);

                // Centres the key label inside the slot on both axes.
                Screen.Game.DrawString(_kbmModeFont, label, new Vector2(metalBackgroundX + metalWidth / 2 - labelSize.X / 2f, LayoutRect.Center.Y - labelSize.Y / 2f), GUIManager.ButtonHintKeyboardLabelColor * Opacity);
            }

            // Draw Button Icon //
            if (buttonIcon != null)
             {
                 // Left-aligned icons are centred in the slot at the left; right-aligned ones are
                 // centred on the strip's far end.
                 if (LeftAligned)
                 {
                     Screen.Game.Draw(buttonIcon, new Rectangle(x + metalWidth / 2 - buttonIcon.Width / 2, LayoutRect.Center.Y - buttonIcon.Height / 2, buttonIcon.Width, buttonIcon.Height), iconColor);
                 }
                 else
                 {
                     Screen.Game.Draw(buttonIcon, new Rectangle(x + woodbgWidth - buttonIcon.Width / 2, LayoutRect.Center.Y - buttonIcon.Height / 2, buttonIcon.Width, buttonIcon.Height), iconColor);
                 }
             }

            // Draw Button Hint //
            if (_buttonWidget.Text != string.Empty)
            {
                if (LeftAligned)
                {
                    Screen.Game.DrawString(_font, _buttonWidget.Text, new Vector2(x + metalWidth, LayoutRect.Center.Y - 11), (IsHovered ? GUIManager.ButtonHoverColor : GUIManager.MenuTextColor) * Opacity);
                }
                else
                {
                    // Right-aligned text is centred within the wood strip instead of starting
                    // after the slot.
                    Vector2 size = _font.MeasureString(_buttonWidget.Text);
                    Screen.Game.DrawString(_font, _buttonWidget.Text, new Vector2(x + (woodbgWidth - size.X) / 2, LayoutRect.Center.Y - 11), (IsHovered ? GUIManager.ButtonHoverColor : GUIManager.MenuTextColor) * Opacity);
                }
            }
        }

        /// <summary>
        /// An empty hint draws no wood strip. Right-aligned strips start at x and are mirrored
        /// horizontally.
        /// </summary>
        private void DrawWoodBackground(int metalWidth, int x, int woodbgWidth)
        {
            var woodbg = _background.Get().Texture;
            if (_buttonWidget.Text != string.Empty)
            {
                if (LeftAligned)
                {
                    Screen.Game.Draw(woodbg, new Rectangle(x + metalWidth / 2, LayoutRect.Center.Y - woodbg.Height / 2, woodbgWidth, woodbg.Height), Color.White * Opacity);
                }
                else
                {
                    Screen.Game.Draw(woodbg, new Rectangle(x, LayoutRect.Center.Y - woodbg.Height / 2, woodbgWidth, woodbg.Height), null, Color.White * Opacity, 0f, new Vector2(), SpriteEffects.FlipHorizontally, 0f);
                }
            }
        }

        public override void OnCovered()
        {
            _covered = true;
        }

        public override void OnUncovered()
        {
            _covered = false;
        }

        public override void Update(float _fElapsedTime)
	    {
            base.Update(_fElapsedTime);
            // Cleared only after base.Update, so handlers that run before this point in the first
            // frame still see the guard.
            _ignoreOneFrame = false;
        }

        /// <summary>
        /// The hover cue needs the hint visible, the base call to have marked it hovered, and
        /// CanHover set.
        /// </summary>
        public override void OnMouseEnter(Point _hitPoint)
        {
            if (!Visible)
            {
                return;
            }
            base.OnMouseEnter(_hitPoint);
            if(IsHovered && CanHover && _buttonAudioStyle.Hover != null)
            {
                Singleton<AudioManager>.Use.PlayCue(_buttonAudioStyle.Hover, 1f, 0f, 1f);
            }
        }

        /// <summary>
        /// Focus plays the hover cue without checking CanHover or visibility.
        /// </summary>
        protected internal override void OnFocus(int gamepadIndex)
        {
            base.OnFocus(gamepadIndex);
            if (_buttonAudioStyle.Hover != null)
            {
                Singleton<AudioManager>.Use.PlayCue(_buttonAudioStyle.Hover, 1f, 0f, 1f);
            }
        }
    }
}

/*
 * Shows a message box that drops from above the screen to near the top while fading in, with
 * optional confirm and cancel gamepad hints. The constructor sizes the box from the background
 * image width and the wrapped text height, stacks the background, text and overlay, and starts the
 * box off-screen and fully transparent. Show and Hide each run one combined move-and-fade tween
 * between the stored drop and return positions. The ButtonsEnabled flags decide which of the
 * created hints are visible and usable, and the hint callbacks run the caller's action followed by
 * OnDismiss.
 */
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;

namespace Armada
{
    public class WidgetMessage : AnimatedGroup
    {
        /// <summary>
        /// Bit flags that can be combined; All is Confirm and Cancel together.
        /// </summary>
        public enum ButtonsEnabledEnum
        {
            None = 0,
            Confirm = 1 << 0,
            Cancel = 1 << 1,
            All = Confirm | Cancel,
        }

        public ButtonsEnabledEnum ButtonsEnabled
        {
            get { return _buttonsEnabled; }
            set
            {
                // Runs only on change. Both hints are first hidden and made unfocusable and
                // unhoverable, then each hint whose flag is set is restored. Example: going from
                // All to Confirm leaves only the confirm hint active. A hint that was never
                // created is skipped.
                if (value != _buttonsEnabled)
                {
                    if (_confirmHint != null)
                    {
                        _confirmHint.Visible = false;
                        _confirmHint.CanFocus = false;
                        _confirmHint.CanHover = false;
                    }

                    if (_cancelHint != null)
                    {
                        _cancelHint.Visible = false;
                        _cancelHint.CanFocus = false;
                        _cancelHint.CanHover = false;
                    }

                    _buttonsEnabled = value;

                    if ((_buttonsEnabled & ButtonsEnabledEnum.Confirm) != 0)
                    {
                        if (_confirmHint != null)
                        {
                            _confirmHint.Visible = true;
                            _confirmHint.CanFocus = true;
                            _confirmHint.CanHover = true;
                        }
                    }

                    if ((_buttonsEnabled & ButtonsEnabledEnum.Cancel) != 0)
                    {
                        if (_cancelHint != null)
                        {
                            _cancelHint.Visible = true;
                            _cancelHint.CanFocus = true;
                            _cancelHint.CanHover = true;
                        }
                    }
                }
            }
        }

        public string Text
        {
            get { return _messageLabel.Text; }
            set { _messageLabel.SetText(value); }
        }

        /// <summary>
        /// Invoked after the confirm or cancel action has run.
        /// </summary>
        public Action OnDismiss;

        public enum Size
        {
            Small, Large
        }
        
        protected ButtonHint _confirmHint;
        protected ButtonHint _cancelHint;

        /// <summary>
        /// Starts as All, so assigning All later changes nothing.
        /// </summary>
        private ButtonsEnabledEnum _buttonsEnabled = ButtonsEnabledEnum.All;

        Point2 _animateToPos;
        Point2 _returnToPos;
        
        TextArea _messageLabel;

        public WidgetMessage(Screen screen, string messageText, int gamepadIndex, Size size,
            Action onConfirm = null, Action onCancel = null, string confirmText = "", string cancelText = "") : base(screen)
        {
            _messageLabel = new TextArea(Screen, messageText);

            TextArea.TextAreaStyle messageStyle = new TextArea.TextAreaStyle();
            _messageLabel.Style = messageStyle;
            
            _messageLabel.IsReadOnly = true;
            _messageLabel.CanFocus = false;
            _messageLabel.CanHover = false;
            _messageLabel.EnableScrolling = false;
            _messageLabel.Caret.AllowSelection = false;
            
            messageStyle.BackgroundTint = Color.Transparent;
            messageStyle.Font = Screen.Style.LargeFont;

            ArmadaImage bgImage;
            ArmadaImage overlayImage = null;

            // Margin between the box edge and the text: 20 pixels, or 40 pixels for Large.
            int clientBorder = 20;
            if (size == Size.Large)
                clientBorder = 40;

            bgImage = new ArmadaImage(Screen, "ui/menus/genericmessagebg", true);
            overlayImage = new ArmadaImage(Screen, "ui/menus/genericmessagebg_overlay", true);

            // Text wraps to the background width minus both margins. Its height is the padding,
            // plus one line height per wrapped line, plus one spare line. Example: a width of 600
            // with a border of 20 gives 560. Padding of 10, a line height of 30 and 3 lines give
            // 130, so the box is 600 by 180 including the extra 10.
            int messageWidth = bgImage.ContentWidth - (clientBorder * 2);
            _messageLabel.DoWrap(messageWidth);
            int messageHeight = _messageLabel.Padding.Vertical + (_messageLabel.LineHeight * _messageLabel.WrappedLines.Count) + _messageLabel.LineHeight;
            Width = messageWidth + (clientBorder * 2);
            Height = messageHeight + (clientBorder * 2) + 10;

            // Background and overlay get the same rectangle covering the whole box; the overlay is
            // added after the text.
            bgImage.AnchoredRect = (overlayImage.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, 0, Width, Height));
            AddChild(bgImage);
            
            _messageLabel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(clientBorder, clientBorder, messageWidth, messageHeight);

            messageStyle.StringColor = GUIManager.MenuTextColor;

            // Centered horizontally with its top at minus Height, so the box starts fully above
            // the screen. The return point is that same spot, and the drop point puts the top at
            // 50.
            AnchoredRect = AnchoredRect.CreateTopLeftAnchored(Screen.Width / 2 - Width / 2, -Height, Width, Height);
            _animateToPos = new Point2(Screen.Width / 2 - Width / 2, 50);
            _returnToPos = new Point2(Screen.Width / 2 - Width / 2, -Height);

            AddChild(_messageLabel);

            if (overlayImage != null)
            {
                AddChild(overlayImage);
            }

            if (onCancel != null)
            {
                // Listens on B; the cancel hint hides the box, runs onCancel, then OnDismiss.
                _cancelHint = new ButtonHint(Screen, Buttons.B, cancelText, GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back,
                        (Button x, int gp) =>
                        {
                            Hide();
                            onCancel();
                            if (OnDismiss != null)
                                OnDismiss();
                        });

                _cancelHint.ListenIndex = (PlayerIndex)gamepadIndex;

                AddButtonHint(_cancelHint);
            }

            if (onConfirm != null || onCancel != null)
            {
                // A confirm hint exists only when onConfirm is given. It listens on A, runs
                // onConfirm then OnDismiss, and does not hide the box itself.
                if (onConfirm != null)
                {
                    _confirmHint = new ButtonHint(Screen, Buttons.A, confirmText, GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal,
                        (Button x, int gp) =>
                        {
                            if (onConfirm != null)
                                onConfirm();
                            if (OnDismiss != null)
                                OnDismiss();
                        });

                    _confirmHint.ListenIndex = (PlayerIndex)gamepadIndex;

                    AddButtonHint(_confirmHint);
                }
            }

            // Both start invisible. The label is set directly because the group only pushes
            // Opacity to its children during Update.
            Opacity = 0f;
            _messageLabel.Opacity = 0f;
        }

        public void ChangeGamepadIndex(PlayerIndex gp, bool respectListenIndex)
        {
            // A negative index is replaced by the player in charge, or by the first player index
            // when there is none.
            if ((int)gp < 0)
                gp = Screen.Game.PlayerInCharge.GetValueOrDefault();

            if (_confirmHint != null)
            {
                _confirmHint.RespectListenIndex = respectListenIndex;
                _confirmHint.ListenIndex = gp;
            }

            if (_cancelHint != null)
            {
                _cancelHint.RespectListenIndex = respectListenIndex;
                _cancelHint.ListenIndex = gp;
            }
        }

        public void SetPosition(Rectangle newStartPos, Point2 newAnimateToPos)
        {
            // Replaces the start rectangle and the drop target; the return point becomes the new
            // start's top-left corner.
            AnchoredRect = AnchoredRect.CreateFixed(newStartPos);
            _animateToPos = newAnimateToPos;
            _returnToPos = new Point2(newStartPos.X, newStartPos.Y);
        }

        public Tween Show()
        {
            // Fades to 1 and moves to the drop point over 0.5 s with bounce easing;
            // FadeAndAnimateTo first cancels any move still running.
            return FadeAndAnimateTo(1f, _animateToPos.X, _animateToPos.Z, 0.5f).Ease(UIUtils.EaseBounce);
        }

        public Tween Hide()
        {
            // Fades to 0 and moves back to the return point over 0.2 s with quadratic ease-in.
            return FadeAndAnimateTo(0, _returnToPos.X, _returnToPos.Z, 0.2f).Ease(Glide.Ease.QuadIn);
        }
    }
}

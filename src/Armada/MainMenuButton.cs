/*
 * Draws a menu button made of a background texture, an optional icon ("pog") on its left, its text
 * with an optional title above, a tooltip to its right and an overlay texture. The constructor
 * stores the styling and calls Init. Init picks one of six backgrounds from the text width and the
 * height version, then sizes the button. Draw chooses a text color from the focus and hover state,
 * and gets the background and layout rectangles from DrawBackgroundAndComputeRects. It then draws
 * the text, overlay, tooltip and icon in that order. The input overrides play audio cues and call
 * two replaceable callbacks on focus or hover and on blur or mouse-out.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NuclearWinter.UI;

using Armada.Graphics;

using ArmadaData;

namespace Armada
{
    public class MainMenuButton : AnimatedButton
    {
        /// <summary>
        /// These are the normal, hovered-or-focused and locked icon textures. While Locked is set,
        /// PogLocked replaces both of the other two.
        /// </summary>
        public DataTexture Pog;
        public DataTexture PogHighlighted;
        public DataTexture PogLocked;

        public string Tooltip { get; set; }
        public Color Color { get; set; }
        public Color HoverColor { get; set; }
        public Color FocusColor { get; set; }
        public Color CantFocusColor { get; set; }
        public Color TooltipColor { get; set; }

        /// <summary>
        /// This is static, so all buttons share one title color, and the title never changes color
        /// with hover or focus.
        /// </summary>
        private static Color _titleColor = GUIManager.GrayLabelColor;
        private FontManager.GameFont _titleFont;
        public UIFont Font { get; private set; }
        public UIFont TooltipFont { get; private set; }

        protected DataTexture _background;
        protected DataTexture _overlay;

        /// <summary>
        /// When true, the button's width follows the scaled text plus the scaled icon. When false,
        /// the button takes the background texture's native size.
        /// </summary>
        protected bool _scaleBackground;
        /// <summary>
        /// Zero means no override. Only the background rectangle in DrawBackgroundAndComputeRects
        /// reads this value; UpdateContentSize does not.
        /// </summary>
        protected int _contentWidthOverride;

        /// <summary>
        /// Changing Scale re-measures the text and resizes the button immediately.
        /// </summary>
        public float Scale {
            get { return _scale; }
            set {
                _scale = value;
                UpdateContentSize();
            }
        }

        private bool _locked;
        /// <summary>
        /// Locking also clears CanFocus. Draw then uses CantFocusColor and tints the background and
        /// overlay gray.
        /// </summary>
        public bool Locked
        {
            get { return _locked; }
            set {
                _locked = value;
                CanFocus = !_locked;
            }
        }

        public bool ShowPog = true;
        /// <summary>
        /// Init replaces this default with 1.
        /// </summary>
        private float _scale = 0.6f;

        protected int _textWidth;
        protected int _textHeight;

        public bool CenterText;

        /// <summary>
        /// These padding pixels are added both to ContentWidth and to the scaled background
        /// rectangle's width.
        /// </summary>
        protected const int EXTRA_WIDTH = 45;

        public string Title;

        /// <summary>
        /// The array is indexed [widthVersion][heightVersion]: row 0 holds the small widths and row
        /// 1 the big ones. heightVersion must be 0, 1 or 2 for the lookup in Init to succeed.
        /// </summary>
        string[][] menuBGVersions = new string[2][] { new string[3] { "buttonbg1_small", "buttonbg2_small", "buttonbg3_small" }, new string[3] { "buttonbg1_big", "buttonbg2_big", "buttonbg3_big" } };

        AudioManager.ButtonStyle _buttonAudioStyle;
        private Action _blurOrMouseOutHandler;
        private Action _focusOrMouseEnterHandler;
        /// <summary>
        /// The base class gets an empty string. The real text is assigned in Init once Font is
        /// known, so all measuring uses this class's font.
        /// </summary>
        public MainMenuButton(Screen screen, string text, string title, FontManager.GameFont fontStyle, FontManager.GameFont titleFont, AudioManager.ButtonStyle audioType, DataTexture pog, DataTexture lockPog, DataTexture pogHighlight,
            bool scaleBackground, int heightVersion = 0) : base(screen, "", null)
        {

            _buttonAudioStyle = audioType;
            _scaleBackground = scaleBackground;
            Title = title;
            _titleFont = titleFont;
            PogLocked = lockPog;

            Init(pog, pogHighlight, fontStyle, text, heightVersion);
        }

        private void Init(DataTexture pog, DataTexture pogHighlight, FontManager.GameFont fontStyle, string text, int heightVersion)
        {
            // The Scale setter calls UpdateContentSize while Font is still null, so that early
            // call skips text measuring. The call at the end of Init does the real sizing.
            Scale = 1f;

            Text = text;
            Font = Screen.Style.Fonts[(int)fontStyle];
            Pog = pog;
            PogHighlighted = pogHighlight;

            // The no-op defaults let the event overrides call the handlers without setup. The
            // overrides still null-check, because the setters accept null.
            _blurOrMouseOutHandler = () => { };
            _focusOrMouseEnterHandler = () => { };
            Color = GUIManager.MenuTextColor;
            HoverColor = GUIManager.ButtonHoverColor;
            FocusColor = GUIManager.ButtonHoverLightColor;
            TooltipColor = Color.FromNonPremultiplied(115, 97, 87, 255);
            CantFocusColor = Color.FromNonPremultiplied(115, 97, 87, 255);

            //get width version of button background 
            int widthVersion = 0;
            // Measuring uses the unscaled font. For example, text 300 pixels wide gives 320, which
            // exceeds 315 and picks the big background row.
            if (Font.MeasureString(Text).X + 20 > 315)
                widthVersion = 1;

            // For example, width version 0 with height version 1 loads "ui/menus/buttonbg2_small".
            // The overlay uses the same name with "_overlay" appended.
            _background = new DataTexture("ui/menus/" + menuBGVersions[widthVersion][heightVersion]); 
            _overlay = new DataTexture("ui/menus/" + menuBGVersions[widthVersion][heightVersion] + "_overlay");

            // Font, Text and the background are all set at this point, so this call computes the
            // real size.
            UpdateContentSize();
        }

        public void SetTooltip(string tooltipText, FontManager.GameFont fontStyle) {
            Tooltip = tooltipText;
            TooltipFont = Screen.Style.Fonts[(int)fontStyle]; 
        }

        public void SetBlurOrMouseOutHandler(Action a)
        {
            _blurOrMouseOutHandler = a;
        }

        public void SetFocusOrMouseEnterHandler(Action a)
        {
            _focusOrMouseEnterHandler = a;
        }

        protected internal override void UpdateContentSize()
        {
            base.UpdateContentSize();

            if (Font != null && Text != null)
            {
                // The text size is stored already scaled. The text's vertical position in Draw and
                // the background width depend on it.
                _textWidth = (int)(Font.MeasureString(Text).X * Scale);
                _textHeight = (int)(Font.MeasureString(Text).Y * Scale);
            }

            if (_scaleBackground)
            {
                DataTexture pog = Locked ? PogLocked : Pog;

                // With no icon for the current lock state, the method returns early and the size
                // stays whatever the base computed.
                if (pog == null)
                {
                    return;
                }

                // The icon width is multiplied by Scale twice. For example, text 200, icon 40 and
                // Scale 1 give 200 + (int)(40 × 1.15) = 246, plus 45, for 291.
                ContentWidth = (int)(_textWidth + (int)(pog.Width * Scale * 1.15f) * Scale) + EXTRA_WIDTH;

                ContentHeight = (int)(_background.Height * Scale);
            }
            else if (_background != null)
            {
                // The button uses the background's native size, with no scaling.
                ContentWidth = _background.Width;
                ContentHeight = _background.Height;
            }
        }

        public void SetMinimumWidth(int minWidth)
        {
            _contentWidthOverride = minWidth;
            UpdateContentSize();
        }

        public override void Draw()
        {
            // The method skips all drawing, including audio-free visuals, when the button is
            // hidden or fully transparent.
            if (!Visible || Opacity == 0) {
                return;
            }

            Color c = Color;
            bool hover = false;

            // Color precedence is: unfocusable first, then mouse-hovered, then focused. Only the
            // hover color sets the hover flag, and that flag gates the tooltip.
            if (!CanFocus)
            {
                c = CantFocusColor;
            }
            else if (IsHovered)
            {
                c = HoverColor;
                hover = true;
            }
            else if (HasFocus)
            {
                // A focused button yields the hover look while the mouse is over another focusable
                // button. It uses FocusColor and shows no tooltip, so only the hovered button
                // appears highlighted.
                if (Screen.HoveredWidget != null && Screen.HoveredWidget != this && Screen.HoveredWidget.CanFocus && Screen.HoveredWidget is Button)
                {
                    c = FocusColor;
                }
                else
                {
                    c = HoverColor;
                    hover = true;
                }
            }

            Rectangle pogDestRect, destRect;
            DrawBackgroundAndComputeRects(out pogDestRect, out destRect);

            // The text starts 5 pixels right of the icon rectangle. It is centered vertically on
            // the background and shifted 2 pixels down.
            Vector2 position = new Vector2(pogDestRect.X + pogDestRect.Width + 5, destRect.Center.Y - _textHeight / 2 + 2);
            // Center the text in the button if specified
            if (CenterText)
            {
                // Centering uses the unscaled text width, and replaces only X.
                position.X = destRect.Center.X - Font.MeasureString(Text).X / 2;
            }

            if (Title != null)
            {
                Vector2 titleSize = FontManager.GetFont(_titleFont).MeasureString(Title) * Scale;
                Vector2 textSize = Font.MeasureString(Text) * Scale;
                // The title and text form one block, titleSize.Y + textSize.Y - 10 high, centered
                // on LayoutRect. For example, a title 20 high and text 30 high give a block 40
                // high: the title sits at center - 20 and the text at center - 5.
                Vector2 titlePosition = new Vector2(position.X, LayoutRect.Center.Y - (titleSize.Y + textSize.Y - 10f) / 2f);
                position.Y = LayoutRect.Center.Y - (titleSize.Y + textSize.Y - 10f) / 2f + titleSize.Y - 5f;

                GraphicsManager.DrawString(0, FontManager.GetFont(_titleFont), Title, titlePosition, _titleColor, 0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
                GraphicsManager.DrawString(0, Font, Text, position, c * Opacity, 0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
            }
            else
            {
                GraphicsManager.DrawString(0, Font, Text, position, c * Opacity, 0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
            }

            // Draw menu button overlay
            GraphicsManager.Draw(0, _overlay.Get().Texture, destRect, null, (CanFocus ? Color.White : Color.Gray) * Opacity);

            // Draw button tooltip
            if (!string.IsNullOrEmpty(Tooltip) && (IsHovered || HasFocus) && CanFocus && hover)
            {
                // The tooltip shows only when the hover color was chosen. That means a focused
                // button loses its tooltip while another focusable button is under the mouse.
                Vector2 tooltipSize = TooltipFont.MeasureString(Tooltip) * Scale;
                int verticalOffset = destRect.Center.Y - (int)(TooltipFont.MeasureString(Tooltip).Y / 2 - 2);
                Vector2 tooltipPosition = new Vector2(destRect.Right, verticalOffset);
                // The tooltip box starts 2.5% of the tooltip's width left of its text and is 110%
                // as wide. It is then inflated by 8 pixels on every side.
                Rectangle tooltipRect = new Rectangle((int)tooltipPosition.X - (int)(tooltipSize.X * 0.025f), (int)tooltipPosition.Y - 3, (int)(tooltipSize.X * 1.1f), (int)tooltipSize.Y);
                tooltipRect.Inflate(8, 8);
                GraphicsManager.Draw(0, GUIManager.Use.MainMenuButtonBackground.Get().Texture, tooltipRect, Color.White * Opacity);
                GraphicsManager.DrawString(0, TooltipFont, Tooltip, tooltipPosition, TooltipColor * Opacity, 0f, Vector2.Zero, Scale, SpriteEffects.None, 0f);
            }

            if (ShowPog)
            {
                //Draw button pog / icon
                DataTexture pogHighlight = Locked ? PogLocked : PogHighlighted;
                // When the button is locked, the lock icon is used in both the highlighted and
                // normal branches.
                DataTexture pog = Locked ? PogLocked : Pog;
                if ((IsHovered || HasFocus) && pogHighlight != null)
                {
                    GraphicsManager.Draw(0, pogHighlight.Get().Texture, pogDestRect, null, Color.White * Opacity);
                }
                else if (pog != null)
                {
                    GraphicsManager.Draw(0, pog.Get().Texture, pogDestRect, null, Color.White * Opacity);
                }
            }
        }

        /// <summary>
        /// This draws the background and reports where the icon and text go. It must run before the
        /// text and icon are drawn, so they appear on top and can use the returned rectangles.
        /// </summary>
        protected void DrawBackgroundAndComputeRects(out Rectangle pogDestRect, out Rectangle backgroundRect)
        {
            DataTexture pog = Locked ? PogLocked : Pog;

            pogDestRect = new Rectangle();
            if (pog != null)
            {
                pogDestRect = new Rectangle(LayoutRect.X, LayoutRect.Y + (LayoutRect.Height - (int)(pog.Height * Scale)) / 2, (int)(pog.Width * Scale), (int)(pog.Height * Scale));
            }
            else
            {
                // With no icon, a 100 by 100 placeholder rectangle still pushes the text 105
                // pixels right.
                pogDestRect = new Rectangle(LayoutRect.X, LayoutRect.Y + LayoutRect.Height / 2, 100, 100);
            }

            if (_scaleBackground)
            {

                if (_contentWidthOverride != 0)
                {
                    // With an override, the background width is the override plus EXTRA_WIDTH, and
                    // the text width is ignored.
                    backgroundRect = new Rectangle(LayoutRect.X, LayoutRect.Center.Y - (int)(_background.Height * Scale) / 2, _contentWidthOverride + EXTRA_WIDTH, (int)(_background.Height * Scale));
                }
                else
                {
                    // The width here is the scaled text width plus the icon rectangle's width plus
                    // EXTRA_WIDTH. The height is the background height scaled and centered on
                    // LayoutRect.
                    backgroundRect = new Rectangle(LayoutRect.X, LayoutRect.Center.Y - (int)(_background.Height * Scale) / 2, _textWidth + pogDestRect.Width + EXTRA_WIDTH, (int)(_background.Height * Scale));

                }
            }
            else
            {
                // Without scaling, the background fills the whole layout rectangle.
                backgroundRect = LayoutRect;
            }

            GraphicsManager.Draw(0, _background.Get().Texture, backgroundRect, null, (CanFocus ? Color.White : Color.Gray) * Opacity);
        }

        protected internal override void OnActivateUp()
        {
            // In mouse mode the activation cue plays on release; in gamepad mode it plays on
            // press. Either way, one activation plays one cue.
            if (!IgnoreInput && CanFocus && _buttonAudioStyle.Activate != null && Screen.CurrentControlMode == UIControlMode.Mouse)
            {
                AudioManager.Use.PlayCue(_buttonAudioStyle.Activate);
            }
            base.OnActivateUp();
        }

        protected internal override bool OnActivateDown()
        {
            if (!IgnoreInput && CanFocus && _buttonAudioStyle.Activate != null && Screen.CurrentControlMode == UIControlMode.Gamepad)
            {
                AudioManager.Use.PlayCue(_buttonAudioStyle.Activate);
            }

            var result = base.OnActivateDown();
            return result;
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            base.OnMouseEnter(_hitPoint);
            // The hover cue is skipped when the button already has focus, since OnFocus plays the
            // same cue.
            if (IsHovered && CanFocus && _buttonAudioStyle.Hover != null && !HasFocus)
            {
                AudioManager.Use.PlayCue(_buttonAudioStyle.Hover);
            }
            if (_focusOrMouseEnterHandler != null)
            {
                _focusOrMouseEnterHandler();
            }
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            base.OnMouseOut(_hitPoint);
            if (_blurOrMouseOutHandler != null)
            {
                _blurOrMouseOutHandler();
            }
        }

        protected internal override void OnFocus(int gamepadIndex)
        {
            base.OnFocus(gamepadIndex);
            // Every focus plays the hover cue, with no hover or focus check, and then calls the
            // same callback as mouse-enter.
            if (_buttonAudioStyle.Hover != null)
            {
                AudioManager.Use.PlayCue(_buttonAudioStyle.Hover);
            }
            if (_focusOrMouseEnterHandler != null)
            {
                _focusOrMouseEnterHandler();
            }
        }

        protected internal override void OnBlur(int gamepadIndex)
        {
            base.OnBlur(gamepadIndex);
            // Blur and mouse-out share a single callback.
            if (_blurOrMouseOutHandler != null)
            {
                _blurOrMouseOutHandler();
            }
        }
    }
}

/*
 * Draws a main-menu checkbox: a background texture picked by text width and a height version, the
 * label, an overlay, then the checkbox frame and its state glyph, and plays audio cues on hover,
 * focus and toggle. Init sets fonts, colours and textures, then sizes the widget.
 * UpdateContentSize either builds the size from scaled text plus the pog texture or copies the
 * background texture size. Changing Scale re-runs that sizing, and Draw reuses the cached text
 * size it stores.
 */
using System;
using Armada.Graphics;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
namespace Armada
{
	public class MainMenuCheckbox : CheckBox
	{
		protected DataTexture _pog = null;
		protected DataTexture _highlightedPog = null;
		protected DataTexture _background;
		protected DataTexture _overlay;
		protected bool _scaleBackground;
		protected int _textWidth;
		protected int _textHeight;
		/// <summary>
		/// Holds the cue names for hover, activate and deactivate; a null name skips that cue.
		/// </summary>
		private AudioManager.ButtonStyle _audioStyle;

		public string Tooltip { get; set; }
		public Color Color { get; set; }
		public Color HoverColor { get; set; }
		public Color FocusColor { get; set; }
		public Color CantFocusColor { get; set; }
		public UIFont Font { get; private set; }

		public float Scale
		{
			get
			{ 
				return _scale; 
			}

			set
			{ 
				_scale = value; 
				UpdateContentSize ();
			}
		}

		private static int _backgroundVersion = 1;
		private float _scale = 0.6f;
		/// <summary>
		/// Rows are width versions (small, then big) and columns are the heightVersion index, so
		/// heightVersion must be 0, 1 or 2 or the lookup throws.
		/// </summary>
		private string[][] menuBGVersions = new string[][]{
			new string[]{"buttonbg1_small","buttonbg2_small","buttonbg3_small"},
			new string[]{"buttonbg1_big","buttonbg2_big","buttonbg3_big"}
		};
		private static Color _titleColor = GUIManager.GrayLabelColor;

		public MainMenuCheckbox (NuclearWinter.UI.Screen screen, FontManager.GameFont fontStyle, string text, AudioManager.ButtonStyle audioType, bool scaleBackground, int heightVersion)
			: base (screen, "", null)
		{
			_scaleBackground = scaleBackground;
			_audioStyle = audioType;
			Init (fontStyle, text, heightVersion);
		}

		private void Init (FontManager.GameFont fontStyle, string text, int heightVersion)
		{
			// Setting Scale runs UpdateContentSize while Font and _background are still null, so
			// that first call only does the base sizing.
			Scale = 1.0f;
			Text = text;
			Font = Screen.Style.Fonts [(int)fontStyle];
			Color = GUIManager.MenuTextColor;
			HoverColor = GUIManager.ButtonHoverColor;
			FocusColor = GUIManager.ButtonHoverLightColor;
			CantFocusColor = Color.FromNonPremultiplied (115, 97, 87, 255);

			int wVersion = 0;
			// The threshold is 600 × 0.525 = 315 px: text measuring 296 px plus the 20 px margin
			// gives 316 and selects the big background.
			if (Font.MeasureString(Text).X+20>600.0f*0.525f)
			{
				wVersion = 1;
			}
			_background = new DataTexture ("ui/menus/" + menuBGVersions [wVersion] [heightVersion]);
			// The overlay texture shares the background's name with an "_overlay" suffix and is
			// drawn over the text in Draw.
			_overlay = new DataTexture ("ui/menus/" + menuBGVersions [wVersion] [heightVersion] + "_overlay");

			UpdateContentSize ();
		}

		protected internal override void UpdateContentSize ()
		{
			base.UpdateContentSize ();
			if (Font != null && Text != null)
			{
				// The scaled text size is cached here because Draw uses it to size the background
				// and centre the label.
				_textWidth = (int)(Font.MeasureString (Text).X * Scale);
				_textHeight = (int)(Font.MeasureString (Text).Y * Scale);
			}
			if (_scaleBackground) {
				// With background scaling on and no pog texture, the size stays as the base
				// computed it.
				if (_pog == null)
					return;
				
				// Example: text 200 px, pog 40 px, Scale 1 gives (int)(40 × 1.15) = 46, so the
				// content width is 246.
				ContentWidth = (int)(_textWidth + (int)(_pog.Width * Scale * 1.15f) * Scale);
				ContentHeight = (int)((float)(_background.Height) * Scale);
			} else {
				if (_background != null) {
					ContentWidth = _background.Width;
					ContentHeight = _background.Height;
				}
			}
		}
		public override void Draw ()
		{
			if (!Visible)
			{
				return;
			}

			// Colour priority is unfocusable, then hovered, then focused. A focused box uses the
			// lighter FocusColor only while another focusable Button is hovered.
			Color color = Color;
			if (!CanFocus)
			{
				color = CantFocusColor;
			}
			else if (IsHovered)
			{
				color = HoverColor;
			}
			else if (HasFocus)
			{
				if (Screen.HoveredWidget != null && Screen.HoveredWidget != this && Screen.HoveredWidget.CanFocus && Screen.HoveredWidget is Button)
				{
					color = FocusColor;
				}
				else
				{
					color = HoverColor;
				}
			}
			Rectangle rect;
			if (_scaleBackground) {
				// The scaled background is centred vertically on the layout rect, and is as wide
				// as the text plus the checkbox plus 45 px.
				rect = new Rectangle(this.LayoutRect.X, this.LayoutRect.Center.Y - ((int)((float)(_background.Height)*Scale))/ 2, _textWidth + mCheckBoxRect.Width +45, (int)((float)(_background.Height)*Scale));
			} else {
				rect = LayoutRect;
			}
			GraphicsManager.Draw (0, _background.Get ().Texture, rect, null, CanFocus ? Color.White : Color.Gray, 0f, Vector2.Zero, SpriteEffects.None, 1f);

			// The label starts 5 px right of the checkbox and is centred on the background rect,
			// shifted down 2 px.
			Vector2 textPos = new Vector2 ((float)(mCheckBoxRect.X + mCheckBoxRect.Width + 5), (float)(rect.Center.Y - _textHeight / 2 + 2));
			GraphicsManager.DrawString(0 , Font, Text, textPos, color, 0f, Vector2.Zero, Scale, SpriteEffects.None, 1f);

			GraphicsManager.Draw (0, _overlay.Get ().Texture, rect, null, CanFocus ? Color.White : Color.Gray, 0f, Vector2.Zero, SpriteEffects.None, 1f);

			Rectangle checkBoxRect = mCheckBoxRect;
			this.Screen.DrawBox(this.Screen.Style.CheckBoxFrame, checkBoxRect, FrameCornerSize, Color.White);

			Texture2D t;

			switch (CheckState)
			{
			case CheckBoxState.Checked:
				t = this.Screen.Style.CheckBoxChecked;
				break;
			case CheckBoxState.Unchecked:
				t = this.Screen.Style.CheckBoxUnchecked;
				break;
			case CheckBoxState.Inconsistent:
				t = this.Screen.Style.CheckBoxInconsistent;
				break;
			default:
				// Any other state throws, ending this Draw call.
				throw new NotSupportedException();
			}

			if (HasFocus) {
				var focused = this.Screen.Style.CheckBoxFocused;
				// The origin is half the texture size, so both the focus glyph and the state glyph
				// are centred on the checkbox.
				this.Screen.Game.Draw (focused, new Vector2 ((float)(checkBoxRect.Center.X), (float)(checkBoxRect.Center.Y)), null, Color.White, 0f, new Vector2 ((float)(focused.Width), (float)(focused.Height)) / 2f, 1f, SpriteEffects.None, 1f);
			}

			this.Screen.Game.Draw (t, new Vector2 ((float)(checkBoxRect.Center.X), (float)(checkBoxRect.Center.Y)), null, Color.White, 0f, new Vector2 ((float)(t.Width), (float)(t.Height)) / 2f, 1f, SpriteEffects.None, 1f);
		}

		/// <summary>
		/// Left empty so the base focus drawing is skipped; focus shows through the text colour and
		/// the CheckBoxFocused glyph in Draw.
		/// </summary>
		protected internal override void DrawFocused ()
		{
		}

		public override Widget HitTest (Point _point)
		{
			// The whole layout rect counts as this widget, with no child widgets tested.
			if (!Visible || !this.LayoutRect.Contains (_point)) {
				return null;
			}
			return this;
		}
		protected internal override void OnActivateUp()
		{
			base.OnActivateUp ();
			// CheckState is read after the base handler, so the cue matches the state the base
			// leaves.
			if (CheckState == CheckBoxState.Checked)
			{
				if (_audioStyle.Activate != null)
				{
					Singleton<AudioManager>.Use.PlayCue (_audioStyle.Activate);
				}
			}
			else
			{
				if (_audioStyle.Deactivate != null)
				{
					Singleton<AudioManager>.Use.PlayCue (_audioStyle.Deactivate);
				}
			}
		}

		public override void OnMouseEnter (Point _hitPoint)
		{
			base.OnMouseEnter (_hitPoint);
			// A hover cue plays only if the entered widget is hovered and focusable.
			if (IsHovered && CanFocus)
			{
				if (_audioStyle.Hover != null) {
					Singleton<AudioManager>.Use.PlayCue (_audioStyle.Hover);
				}
			}
		}

		protected internal override void OnFocus (int gamepadIndex)
		{
			base.OnFocus (gamepadIndex);
			if (_audioStyle.Hover != null)
			{
				Singleton<AudioManager>.Use.PlayCue (_audioStyle.Hover);
			}
		}
	}
}

/*
 * Draws a fixed text label over the shared main-menu button background. Content size is the
 * measured text at unscaled size, and Draw renders the text at scale 1.
 */
using Armada.Graphics;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada
{
	public class MainMenuLabel : AnimatedGroup
	{
		private DataTexture _background;

		private int _textWidth;
		private int _textHeight;

		public string Text { get; set; }
		public Color Color { get; set; }
		public NuclearWinter.UI.UIFont Font { get; private set; }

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

		private float _scale = 0.6f;

		public MainMenuLabel (NuclearWinter.UI.Screen screen, FontManager.GameFont fontStyle, string text)
			: base (screen)
		{
			Text = text;
			Font = Screen.Style.Fonts [(int)fontStyle];
			Color = GUIManager.MenuTextColor;

			_textWidth = (int)(Font.MeasureString (text).X);
			_textHeight = (int)(Font.MeasureString (text).Y);

			// Reuses the single background texture held by GUIManager instead of loading one per
			// label.
			_background = Singleton<GUIManager>.Use.MainMenuButtonBackground;

			UpdateContentSize ();
		}

		protected internal override void UpdateContentSize ()
		{
			base.UpdateContentSize ();
			// Text has a public setter, so sizes are measured again on each layout pass.
			_textWidth = (int)(Font.MeasureString (Text).X);
			_textHeight = (int)(Font.MeasureString (Text).Y);

			ContentWidth = (int)(Font.MeasureString (Text).X);
			ContentHeight = (int)(Font.MeasureString (Text).Y);
		}

		public override void Draw ()
		{
			Color color = Color;
			int heightOffset = 4;

			// Example: text 100×30 gives a rect 120 wide and 34 tall, starting 5 px left of the
			// layout and centred on its middle.
			Rectangle rect = new Rectangle (this.LayoutRect.X - 5, this.LayoutRect.Center.Y - (_textHeight + heightOffset) / 2, _textWidth + 20, _textHeight + heightOffset);
			// This places the text 4 px below the rect top, which is the bottom-aligned position.
			Vector2 textPos = new Vector2 ((float)this.LayoutRect.X, rect.Top + (rect.Height - _textHeight));

			GraphicsManager.Draw (0, _background.Get ().Texture, rect, null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 1f);
			GraphicsManager.DrawString (0, Font, Text, textPos, color, 0f, Vector2.Zero, 1f, SpriteEffects.None, 1f);
		}
	}
}

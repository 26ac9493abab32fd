/*
 * Draws a button with an optional icon texture. The icon sits at the left edge beside the hint
 * text, or is centred when there is no text. The constructor reserves padding of half the icon
 * width. Draw lets the base button render first and then paints the icon over it. Hidden buttons
 * neither draw nor answer hit tests. Setting SourceRect draws one region of the texture, and
 * ChunkyPixels draws the icon in its own point-sampled batch.
 */
using System;
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter;
using NuclearWinter.UI;

namespace Armada
{
	public class IconButton : Button
	{
		private Buttons _button;
		private DataTexture _background;
		private DataTexture _iconTexture = null;
		private string _hint;
		public Rectangle? SourceRect = null;

		// Don't animate the icon, just draw the first image, scaled to the height
		private bool _iconScale = false;
		public bool ChunkyPixels = false;

		public IconButton(Screen screen, DataTexture IconTexture, string hint, Action<Button> clickHandler, Color textColor,
			bool iconScale = false)
			: base(screen, "", null, Anchor.Center, "", null, false)
		{
			_background = new DataTexture("ui/leadtofire/buttonhintbg");
			ClickHandler = clickHandler;
			TextColor = textColor;
			Text = hint;

			// Sets the icon
			_iconTexture = IconTexture;
			_iconScale = iconScale;
			if (_iconTexture != null)
			{
				Point size = new Point(_iconTexture.Width, _iconTexture.Height);
				if (_iconScale)
				{
					// With iconScale the icon keeps its aspect ratio at the content height: a
					// 64x32 texture with ContentHeight 48 becomes 96x48, and the padding below
					// gets 48. The padding is computed from the whole texture, not from
					// SourceRect.
					size.X = (size.X * this.ContentHeight) / _iconTexture.Height;
					size.Y = (size.Y * this.ContentHeight) / _iconTexture.Height;
				}
				this.Padding = new Box(0, 0, 0, size.X / 2);
			}

		}

		/// <summary>
		/// Returning null keeps gamepad focus navigation from landing on this button.
		/// </summary>
		public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
		{
			return null;
		}

		public override Widget HitTest(Point _point)
		{
			if (!this.Visible)
			{
				return null;
			}
			return base.HitTest(_point);
		}

		public override void Draw()
		{
			if (!this.Visible)
			{
				return;
			}

			// Without a click handler the hit box is reset to an empty rectangle every frame,
			// before the base draw.
			if (ClickHandler == null)
			{
				this.HitBox = new Rectangle();
			}

			base.Draw();

			// ... and the icon!
			if (_iconTexture == null)
				return;

			Point iconSize = new Point(_iconTexture.Width, _iconTexture.Height);
			if (this.SourceRect.HasValue)
			{
				iconSize = new Point(this.SourceRect.Value.Width, this.SourceRect.Value.Height);
				if (_iconScale)
				{
					// A source rectangle is scaled by its own height rather than by the texture's
					// height.
					iconSize.X = (iconSize.X * this.ContentHeight) / this.SourceRect.Value.Height;
					iconSize.Y = (iconSize.Y * this.ContentHeight) / this.SourceRect.Value.Height;
				}
			}
			else if (_iconScale)
			{
				iconSize.X = (iconSize.X * this.ContentHeight) / _iconTexture.Height;
				iconSize.Y = (iconSize.Y * this.ContentHeight) / _iconTexture.Height;
			}

			if (ChunkyPixels)
			{
				// PointClamp sampling in a separate batch keeps scaled pixels hard-edged. The
				// screen batch is suspended first and resumed after End, so the two batches never
				// run at once.
				Screen.SuspendBatch();
				Screen.Game.GraphicsDevice.ScissorRectangle = Screen.ScissorRectangle;
				Armada.Graphics.GraphicsManager.Begin(0, SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, Screen.Game.ScissorRasterizerState, null, Screen.Game.SpriteMatrix);
			}

			// See if there's any text
			int iconX = LayoutRect.X;

			if (Text == null || Text == "")
			{
				iconX = LayoutRect.Center.X - iconSize.X / 2;
			}
			// Draw it
			Rectangle position = new Rectangle(iconX, LayoutRect.Center.Y - iconSize.Y / 2, iconSize.X, iconSize.Y);
			if (!SourceRect.HasValue)
			{
				Screen.Game.Draw((_iconTexture.Get(true)).Texture, position, Color.White);
			}
			else
			{
				Screen.Game.Draw((_iconTexture.Get(true)).Texture, position, new Rectangle(SourceRect.Value.X, SourceRect.Value.Y, SourceRect.Value.Width, SourceRect.Value.Height), Color.White);
			}

			if (ChunkyPixels)
			{
				Armada.Graphics.GraphicsManager.End(0);
				Screen.ResumeBatch();
			}
		}
	}
}

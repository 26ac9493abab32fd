/*
 * Image widget whose content size is its source size times a scale factor, plus padding. During
 * layout it turns a left-and-right stretch into horizontal centring and drops both vertical
 * anchors. It can also draw through its own point-sampled sprite batch.
 */
using System;
using NuclearWinter;
using NuclearWinter.UI;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Armada.GUI.Core;
using Armada.GUI.Widgets;
using Armada.Graphics;

namespace Armada
{
	public class ScaledImage : ArmadaImage
	{
		/// <summary>
		/// Changing this through SetScale recomputes the content size at once.
		/// </summary>
		public float Scale { get; protected set; }
		public bool ChunkyPixels;

		public ScaledImage(NuclearWinter.UI.Screen screen, DataTexture textureFile, float scale) :
			base(screen, textureFile, false)
		{
			Scale = scale;
		}

		public void SetScale(float s)
		{
			Scale = s;
			UpdateContentSize();
		}

		protected internal override void UpdateContentSize()
		{
			base.UpdateContentSize();
			if (Texture == null)
				return;

			// Real textures, and the white pixel, take their size from the texture data. For
			// example, 100x40 at Scale 1.5 with 10 horizontal padding gives ContentWidth 160.
			// Otherwise the anchored rectangle's own size is scaled.
			if (!Texture.Equals(TextureManager.SimpleTexture) || DataTex.Equals(ArmadaData.DataTexture.WhitePixel))
			{
				ContentWidth = (int)(DataTex.Width * Scale) + Padding.Horizontal;
				ContentHeight = (int)(DataTex.Height * Scale) + Padding.Vertical;
			}
			else
			{
				ContentWidth = (int)(AnchoredRect.Width * Scale) + Padding.Horizontal;
				ContentHeight = (int)(AnchoredRect.Height * Scale) + Padding.Vertical;
			}
		}

		public override void DoLayout(Rectangle _rect)
		{
			if (Texture == null)
				return;
			if (AnchoredRect.Right.HasValue && AnchoredRect.Left.HasValue)
			{
				// A parent 800 wide and an image 200 wide give Left and Right both 300, which
				// centres the image.
				AnchoredRect.Left = Parent.LayoutRect.Width / 2 - AnchoredRect.Width / 2;
				AnchoredRect.Right = AnchoredRect.Left;
			}
			if (AnchoredRect.Top.HasValue && AnchoredRect.Bottom.HasValue)
			{
				AnchoredRect.Top = null;
				AnchoredRect.Bottom = null;
			}
			base.DoLayout(_rect);
		}

		public override void Draw()
		{
			if (ChunkyPixels)
			{
				// The screen's batch is flushed and a PointClamp batch begun so scaled pixels stay
				// sharp. It must be ended, and the screen batch resumed, after drawing.
				Screen.SuspendBatch();
                GraphicsManager.Begin(blendState: null, samplerState: SamplerState.PointClamp, rasterizerState: Screen.Game.ScissorRasterizerState, matrix: Screen.Game.SpriteMatrix);
			}
			base.Draw();
			if (ChunkyPixels)
			{
				GraphicsManager.End();
				Screen.ResumeBatch();
			}
		}
	}
}

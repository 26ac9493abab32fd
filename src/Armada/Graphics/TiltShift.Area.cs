using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics
{
    public partial class TiltShift
    {
        /// <summary>
        /// Drawing the passes on a batch of its own leaves GraphicsManager's batches as they are.
        /// </summary>
        private static SpriteBatch _areaBatch;

        /// <summary>
        /// The two-pass blur on GraphicsManager's device, limited to area when one is given (the
        /// same rectangle in every target) and otherwise over the whole targets. The first pass
        /// reads a margin of Radius texels around the area so its edges blur like the inside.
        /// clearDestination clears destTarget before the second pass, which is needed when it is
        /// also srcTexture; without it the blur is drawn over what destTarget holds. Afterwards the
        /// device is still bound to destTarget, which is returned.
        /// </summary>
        public Texture2D PerformGaussianBlur(Texture2D srcTexture, Rectangle? area, RenderTarget2D tempTarget,
            RenderTarget2D destTarget, bool clearDestination)
        {
            if (effect == null)
                throw new InvalidOperationException("GaussianBlur.fx effect not loaded.");

            GraphicsDevice graphics = GraphicsManager.Device;
            if (_areaBatch == null || _areaBatch.GraphicsDevice != graphics)
                _areaBatch = new SpriteBatch(graphics);

            Rectangle firstSrc = new Rectangle(0, 0, srcTexture.Width, srcTexture.Height);
            Rectangle firstDest = new Rectangle(0, 0, tempTarget.Width, tempTarget.Height);
            Rectangle secondSrc = firstDest;
            Rectangle secondDest = new Rectangle(0, 0, destTarget.Width, destTarget.Height);
            if (area.HasValue)
            {
                Rectangle wide = area.Value;
                wide.Inflate(radius, radius);
                firstSrc = firstDest = wide;
                secondSrc = secondDest = area.Value;
            }

            graphics.SetRenderTarget(tempTarget);
            graphics.Clear(Color.Transparent);
            effect.CurrentTechnique = effect.Techniques["GaussianBlur"];
            effect.SetParameter("weights", kernel);
            effect.SetParameter("offsets", offsetsHoriz);
            _areaBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, effect);
            _areaBatch.Draw(srcTexture, firstDest, firstSrc, Color.White);
            _areaBatch.End();

            graphics.SetRenderTarget(destTarget);
            if (clearDestination)
                graphics.Clear(Color.Transparent);
            effect.SetParameter("offsets", offsetsVert);
            _areaBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, effect);
            _areaBatch.Draw(tempTarget, secondDest, secondSrc, Color.White);
            _areaBatch.End();

            return destTarget;
        }
    }
}

/*
 * Blurs a texture with a separable Gaussian filter run by a shader from the shaders folder.
 * ComputeKernel builds normalized weights from a radius and an amount. ComputeOffsets then reads
 * that radius to build per-texel steps along each axis, so it runs after the kernel and again
 * whenever either changes. PerformGaussianBlur makes a horizontal pass into the first render
 * target, then a vertical pass into the second. The effect reloads on each content-load event
 * until Dispose unsubscribes.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Armada;
using Armada.Graphics;
using Armada.Utils;

namespace Armada.Graphics
{
    public partial class TiltShift
    {
        /// <summary>
        /// Gaussian Blur shader
        /// </summary>
        private Effect effect;
        private int radius;
        private float amount;
        private float sigma;
        private float[] kernel;
        private Vector2[] offsetsHoriz;
        private Vector2[] offsetsVert;
        string _name;

        public int Radius { get { return radius; } }
        public float Amount { get { return amount; } }
        public float Sigma { get { return sigma; } }
        public float[] Kernel { get { return kernel; } }
        public Vector2[] TextureOffsetsX { get { return offsetsHoriz; } }
        public Vector2[] TextureOffsetsY { get { return offsetsVert; } }

        public TiltShift()
        {

        }

        public TiltShift(ContentManager content, string name)
        {
            _name = name;
            // Loads the effect at once, then subscribes so it reloads on later content loads. The
            // parameterless constructor does neither, so effect stays null until OnLoadContent is
            // called.
            OnLoadContent(this, content);
            GameWrapper.OnLoadContent.Listen(OnLoadContent);
        }

        public void Dispose()
        {
            GameWrapper.OnLoadContent.StopListening(OnLoadContent);
        }

        public void OnLoadContent(object sender, ContentManager content)
        {
            effect = ArmadaData.Filesystem.LoadContent<Effect>(content, "shaders\\" + _name);
        }

        public void ComputeKernel(int blurRadius, float blurAmount)
        {
            radius = blurRadius;
            amount = blurAmount;

            kernel = null;
            kernel = new float[radius * 2 + 1];
            // Sigma shrinks as amount grows, so a larger amount gives a steeper falloff within the
            // same radius.
            sigma = radius / amount;

            float twoSigmaSquare = 2.0f * sigma * sigma;
            float sigmaRoot = (float)Math.Sqrt(twoSigmaSquare * Math.PI);
            float total = 0.0f;
            float distance = 0.0f;
            int index = 0;

            for (int i = -radius; i <= radius; ++i)
            {
                distance = i * i;
                index = i + radius;
                kernel[index] = (float)Math.Exp(-distance / twoSigmaSquare) / sigmaRoot;
                total += kernel[index];
            }

            // Dividing by the sum makes the weights add up to 1, which also cancels the sigmaRoot
            // factor. For radius 2 and amount 2, sigma is 1 and the five weights come out near
            // 0.055, 0.244, 0.403, 0.244 and 0.055.
            for (int i = 0; i < kernel.Length; ++i)
                kernel[i] /= total;
        }

        public void ComputeOffsets(float textureWidth, float textureHeight)
        {
            offsetsHoriz = null;
            offsetsHoriz = new Vector2[radius * 2 + 1];

            offsetsVert = null;
            offsetsVert = new Vector2[radius * 2 + 1];

            int index = 0;
            float xOffset = 1.0f / textureWidth;
            // Offsets are in texture coordinates, where one texel is 1/width or 1/height. With
            // radius 2 and width 256, the horizontal steps run from -2/256 to 2/256.
            float yOffset = 1.0f / textureHeight;

            for (int i = -radius; i <= radius; ++i)
            {
                index = i + radius;
                offsetsHoriz[index] = new Vector2(i * xOffset, 0.0f);
                offsetsVert[index] = new Vector2(0.0f, i * yOffset);
            }
        }

        public Texture2D PerformGaussianBlur(GraphicsDevice graphics, Texture2D srcTexture, RenderTarget2D renderTarget1,
            RenderTarget2D renderTarget2, SpriteBatch spriteBatch, float alpha)
        {
            if (effect == null)
                throw new InvalidOperationException("GaussianBlur.fx effect not loaded.");

            Rectangle src = new Rectangle(0, 0, srcTexture.Width, srcTexture.Height);
            Rectangle rt1 = new Rectangle(0, 0, renderTarget1.Width, renderTarget1.Height);
            Rectangle rt2 = new Rectangle(0, 0, renderTarget2.Width, renderTarget2.Height);

            //First pass: horizontal blur
            graphics.SetRenderTarget(renderTarget1);
            // Clearing to transparent stops earlier contents of the target from showing through
            // the alpha-blended draw.
            graphics.Clear(Color.Transparent);

            effect.CurrentTechnique = effect.Techniques["GaussianBlur"];
            effect.SetParameter("weights", kernel);
            effect.SetParameter("offsets", offsetsHoriz);
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, effect);
            // The source is stretched to fill the whole first target, so a size difference also
            // rescales it.
            spriteBatch.Draw(srcTexture, rt1, Color.White);
            spriteBatch.End();

            //Second pass: vertical blur
            graphics.SetRenderTarget(renderTarget2);
            graphics.Clear(Color.Transparent);
            // The weights set for the first pass are reused; only the offsets switch to the
            // vertical axis.
            effect.SetParameter("offsets", offsetsVert);
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, effect);
            // Tinting with White times alpha scales every channel of the result by alpha.
            spriteBatch.Draw(renderTarget1, rt2, Color.White * alpha);
            spriteBatch.End();

            // renderTarget2 is still bound as the render target when this returns.
            return renderTarget2;
        }
    }
}

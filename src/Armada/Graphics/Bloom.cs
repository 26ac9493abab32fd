using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics
{
    /// <summary>
    /// The bloom pass GameView draws: the bright parts of the scene are extracted, blurred with
    /// GameView's blur (GraphicsManager.GameViewTiltShift, whose offsets GameView sizes to its
    /// targets) and added back onto the scene.
    /// </summary>
    public class Bloom
    {
        /// <summary>
        /// The blur radius GameView gives GameViewTiltShift.
        /// </summary>
        private const int BlurRadius = 7;

        public BloomSettings Settings;

        private readonly TiltShift _blur;
        private Effect _extractEffect;
        private Effect _combineEffect;
        private SpriteBatch _batch;
        private RenderTarget2D _brightTarget;
        private RenderTarget2D _blurTempTarget;

        public Bloom(TiltShift blur)
        {
            _blur = blur;
        }

        public void LoadContent(ContentManager content, GraphicsDevice device)
        {
            _extractEffect = ArmadaData.Filesystem.LoadContent<Effect>(content, "shaders/bloomextract");
            _combineEffect = ArmadaData.Filesystem.LoadContent<Effect>(content, "shaders/bloomcombine");
            _batch?.Dispose();
            _batch = new SpriteBatch(device);
            if (Settings != null)
                UpdateParameters();
        }

        /// <summary>
        /// Pushes Settings into the shaders and the blur kernel.
        /// </summary>
        public void UpdateParameters()
        {
            _extractEffect.SetParameter("BloomThreshold", Settings.BloomThreshold);
            _combineEffect.SetParameter("BloomIntensity", Settings.BloomIntensity);
            _combineEffect.SetParameter("BaseIntensity", Settings.BaseIntensity);
            _combineEffect.SetParameter("BloomSaturation", Settings.BloomSaturation);
            _combineEffect.SetParameter("BaseSaturation", Settings.BaseSaturation);
            _blur.ComputeKernel(BlurRadius, Settings.BlurAmount);
        }

        /// <summary>
        /// Draws source with its bloom into destRect of the render targets bound on entry, faded
        /// by opacity and placed by transform.
        /// </summary>
        public void Draw(RenderTarget2D source, Rectangle destRect, float opacity, Matrix transform)
        {
            GraphicsDevice device = GraphicsManager.Device;
            if (_brightTarget == null || _brightTarget.IsContentLost || _brightTarget.Width != source.Width || _brightTarget.Height != source.Height)
            {
                _brightTarget?.Dispose();
                _blurTempTarget?.Dispose();
                _brightTarget = new RenderTarget2D(device, source.Width, source.Height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents) { Name = "Bloom._brightTarget" };
                _blurTempTarget = new RenderTarget2D(device, source.Width, source.Height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents) { Name = "Bloom._blurTempTarget" };
            }
            RenderTargetBinding[] previousTargets = device.GetRenderTargets();

            device.SetRenderTarget(_brightTarget);
            device.Clear(Color.Transparent);
            _batch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, null, null, null, _extractEffect);
            _batch.Draw(source, new Rectangle(0, 0, source.Width, source.Height), Color.White);
            _batch.End();

            _blur.PerformGaussianBlur(_brightTarget, null, _blurTempTarget, _brightTarget, true);

            device.SetRenderTargets(previousTargets);
            _combineEffect.SetParameter("BloomTexture", _brightTarget);
            _batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, _combineEffect, transform);
            _batch.Draw(source, destRect, Color.White * opacity);
            _batch.End();
        }
    }
}

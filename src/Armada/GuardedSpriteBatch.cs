using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada
{
    /// <summary>
    /// A SpriteBatch that tracks whether it is between Begin and End. A second Begin ends the open
    /// batch first and an End without Begin does nothing, so neither throws.
    /// </summary>
    public class GuardedSpriteBatch : SpriteBatch
    {
        private bool _begun;

        public GuardedSpriteBatch(GraphicsDevice graphicsDevice) : base(graphicsDevice)
        {
        }

        public new void Begin(SpriteSortMode sortMode = SpriteSortMode.Deferred, BlendState blendState = null, SamplerState samplerState = null, DepthStencilState depthStencilState = null, RasterizerState rasterizerState = null, Effect effect = null, Matrix? transformMatrix = null)
        {
            if (_begun)
            {
                base.End();
            }
            base.Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect, transformMatrix);
            _begun = true;
        }

        public new void End()
        {
            if (!_begun)
            {
                return;
            }
            _begun = false;
            base.End();
        }

        /// <summary>
        /// Ends the batch if it is open, e.g. after the device was reset in the middle of a frame.
        /// </summary>
        public void Reset()
        {
            if (_begun)
            {
                _begun = false;
                base.End();
            }
        }
    }
}

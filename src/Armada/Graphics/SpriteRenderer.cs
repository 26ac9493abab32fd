/*
 * Forwards sprite batch Begin, Draw, End and text calls to GraphicsManager, choosing the sampler
 * and rasterizer states so callers only pass a batch index and a few options. Draw calls on an
 * index sit between Begin and End on that same index. DrawFloorAligned turns a projected position
 * and a size in tiles into a pixel rectangle before drawing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Armada.Graphics
{
    public class SpriteRenderer : Singleton<SpriteRenderer>
    {
        const int _defaultReferenceAlpha = 10;

        public void Begin(int spriteBatch, SpriteSortMode sortMode, BlendState blendState = null, DepthStencilState depthStencilState = null, int zDepth = _defaultReferenceAlpha, bool smooth = false, Effect shader = null)
        {
            // smooth picks linear filtering over point sampling, which keeps texels sharp.
            // Both clamp at texture edges, and culling is off so flipped sprites still draw.
            GraphicsManager.Begin(spriteBatch, sortMode, blendState, smooth ? SamplerState.LinearClamp : SamplerState.PointClamp, depthStencilState, RasterizerState.CullNone, shader);
        }

        public void Begin(int spriteBatchIndex, BlendState bs = null, DepthStencilState depthStencilState = null, int referenceAlpha = _defaultReferenceAlpha, bool clampToPixel = true, Effect shader = null)
        {
            // Uses the same states as the first overload, but the sort mode is fixed to Deferred
            // and the sampler flag reads the other way: clampToPixel true keeps point sampling.
            GraphicsManager.Begin(spriteBatchIndex, SpriteSortMode.Deferred, bs, clampToPixel ? SamplerState.PointClamp : SamplerState.LinearClamp, depthStencilState, RasterizerState.CullNone, shader);
        }

        public void Begin(int spriteBatchIndex, BlendState bs)
        {
            // This is the shortest form: deferred, point sampled, with no depth-stencil state and
            // no shader.
            GraphicsManager.Begin(spriteBatchIndex, SpriteSortMode.Deferred, bs, SamplerState.PointClamp, null, RasterizerState.CullNone, null);
        }

        public void End(int spriteBatch)
        {
            GraphicsManager.End(spriteBatch);
        }

        public void Draw(int spriteBatchIndex, Texture2D tex, Rectangle destRect, Rectangle? src,
            Color tint, float rotation, Vector2 pivot, SpriteEffects effects, float layerDepth)
        {
            GraphicsManager.Draw(spriteBatchIndex, tex, destRect, src, tint, rotation, pivot, effects, layerDepth);
        }

        public void DrawFloorAligned(int spriteBatchIndex, Vector3 screenPos, float yOffset, Vector2 size, Texture2D tex, Color color, float depth, Rectangle srcRect = new Rectangle())
        {
            // The rectangle is centred on screenPos.X and screenPos.Z, and each half-extent is
            // size times World.TileOffset. For example, with a TileOffset of (32, 16), size (1,
            // 1), X 100 and Z 50, it starts at (68, 34) and spans 64 by 32 pixels.
            Rectangle destRect = new Rectangle((int)(screenPos.X - (size.X * World.TileOffset.X)), (int)(screenPos.Z - size.Y * World.TileOffset.Y), (int)(size.X * World.TileOffset.X * 2), (int)(size.Y * World.TileOffset.Y * 2));

            // The source region, or the whole texture when none is given, is stretched into destRect, unrotated, at the given depth.
            Draw(spriteBatchIndex, tex, destRect, srcRect.IsEmpty ? new Rectangle(0, 0, tex.Width, tex.Height) : srcRect, color, 0, Vector2.Zero, SpriteEffects.None, depth);
        }

        public void DrawString(SpriteFont font, Vector2 position, string text, Color color)
        {
            // Text always goes to sprite batch 0, whichever batch the caller began.
            GraphicsManager.DrawString(0, font, text, position, color);
        }
    }
}

/*
 * Renders a territory as a soft-edged overlay. Tiles flagged true in a per-tile grid are stamped
 * with terrain mask sprites into an offscreen target sized to the world resolution. Tiles flagged
 * false are then erased from it, and the result is drawn tinted onto the caller's render target
 * through the territory shader. The constructor builds the target at once and rebuilds it on every
 * content reload. Dispose releases the target and drops that subscription.
 */
using Armada.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Linq;

namespace Armada.Graphics.WorldRenderers
{
    public class TerritoryRenderer
    {
        /// <summary>
        /// Offscreen mask, rebuilt by LoadContent. It must exist before DrawTerritory runs.
        /// </summary>
        public RenderTarget2D _blurTarget;
        /// <summary>
        /// Additive color weighted by source alpha, with alpha kept as the maximum of source and
        /// destination. Overlapping masks therefore never push coverage past the strongest one.
        /// </summary>
        private BlendState _fogBlendState;
        private BlendState _fogBlendStateReverse;

        private World _world;

        public TerritoryRenderer(World world)
        {
            _world = world;
            _fogBlendState = new BlendState()
            {
                AlphaBlendFunction = BlendFunction.Max,
                AlphaDestinationBlend = Blend.One,
                ColorDestinationBlend = Blend.One,
                ColorSourceBlend = Blend.SourceAlpha,
                AlphaSourceBlend = Blend.One
            };
            // Writes no source color and scales both destination color and alpha by one minus
            // source alpha. This erases coverage wherever a mask is drawn.
            _fogBlendStateReverse = new BlendState()
            {
                AlphaDestinationBlend = Blend.InverseSourceAlpha,
                ColorDestinationBlend = Blend.InverseSourceAlpha,
                ColorSourceBlend = Blend.Zero,
                AlphaSourceBlend = Blend.Zero
            };
            // Called directly so the target and shader parameters exist before the first draw.
            // Later reloads arrive through the listener.
            LoadContent(null, null);
            GameWrapper.OnLoadContent.Listen(LoadContent);
        }

        public void Dispose()
        {
            if (_blurTarget != null)
            {
                _blurTarget.Dispose();
            }
            // Unsubscribing stops the reload event from recreating a target on a disposed
            // renderer.
            GameWrapper.OnLoadContent.StopListening(LoadContent);
        }

        public void LoadContent(object sender, ContentManager content)
        {
            // Any previous target is released before it is replaced, because the resolution may
            // differ after a reload.
            if (_blurTarget != null)
            {
                _blurTarget.Dispose();
            }

            Point resolution = WorldRenderer.GetWorldResolution(_world.Dimensions);
            _blurTarget = new RenderTarget2D(GraphicsManager.Device,
                resolution.X, resolution.Y, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            _blurTarget.Name = "TerritoryRenderer_blurTarget";

            // With a 1024x768 resolution, pixelSize is (1/1024, 1/768), and doublePixelSize is
            // twice each component.
            GraphicsManager.TerritoryShader.SetParameter("pixelSize", new Vector2(1f / resolution.X, 1f / resolution.Y));
            GraphicsManager.TerritoryShader.SetParameter("doublePixelSize", new Vector2(2f / resolution.X, 2f / resolution.Y));
            GraphicsManager.TerritoryBlur.ComputeKernel(3, 1f);
            // Offsets are recomputed from the new target's size so that they match it.
            GraphicsManager.TerritoryBlur.ComputeOffsets(_blurTarget.Width, _blurTarget.Height);
        }

        public void DrawTerritory(Color color, bool[][] territory, RenderTarget2D drawTo, bool clear)
        {
            GraphicsManager.SetRenderTarget(_blurTarget);
            GraphicsManager.Clear(Color.Transparent);
            GraphicsManager.Begin(0, SpriteSortMode.Deferred, _fogBlendState, SamplerState.LinearClamp, null, null, null);
            // Only tiles inside PlayArea are stamped as territory.
            for (int sortX = _world.PlayArea.Left; sortX < _world.PlayArea.Right; sortX++)
            {
                for (int sortZ = _world.PlayArea.Top; sortZ < _world.PlayArea.Bottom; sortZ++)
                {
                    if (territory[sortX][sortZ])
                    {
                        // Tiles are stored row-major. With Dimensions.X = 64, tile (3, 2) maps to
                        // 3 + 2*64 = 131.
                        int sortIndex = sortX + (sortZ * _world.Dimensions.X);
                        GraphicsManager.Draw(0, ArmadaData.TextureManager.TerrainMaskAtlas.Get(), _world.Renderer.TerrainMasks.DestRects[sortIndex],
                            _world.Renderer.TerrainMasks.SrcRects[sortIndex], Color.White);
                    }
                }
            }
            GraphicsManager.End(0);
            GraphicsManager.Begin(0, SpriteSortMode.Deferred, _fogBlendStateReverse, SamplerState.LinearClamp, null, null, null);
            // The erase pass walks the whole world. The territory grid must therefore cover the
            // full Dimensions, not just PlayArea.
            for (int sortX = 0; sortX < _world.Dimensions.X; sortX++)
            {
                for (int sortZ = 0; sortZ < _world.Dimensions.Z; sortZ++)
                {
                    if (!territory[sortX][sortZ])
                    {
                        int sortIndex = sortX + (sortZ * _world.Dimensions.X);
                        GraphicsManager.Draw(0, ArmadaData.TextureManager.TerrainMaskAtlas.Get(), _world.Renderer.TerrainMasks.DestRects[sortIndex],
                            _world.Renderer.TerrainMasks.SrcRects[sortIndex], Color.White);
                    }
                }
            }
            GraphicsManager.End(0);

            GraphicsManager.SetRenderTarget(drawTo);
            // Passing clear = false lets several territories accumulate in one target.
            if (clear)
            {
                GraphicsManager.Clear(Color.Transparent);
            }
            GraphicsManager.Begin(0, SpriteSortMode.Deferred, null, null, null, null, GraphicsManager.TerritoryShader);
            GraphicsManager.Draw(0, _blurTarget, new Rectangle(0, 0, _blurTarget.Width, _blurTarget.Height), null, color);
            GraphicsManager.End(0);
        }
    }
}

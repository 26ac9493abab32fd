/*
 * Keeps a per-tile fade state for fog of war and renders it into a blurred mask texture. Each
 * frame UpdateFogOfWarMask advances the explored and visibility fades for tiles the team (or any
 * team, when observing) has explored and collects their indices. BeginDrawFogOfWarMask opens a
 * deferred sprite batch and queues a tinted terrain mask for each collected tile that overlaps a
 * screen rectangle. EndDrawFogOfWarMask then ends that batch and blurs the result into the fog
 * mask, which GetFog returns. Begin and End must be paired on the same spriteBatch, because End
 * reads the noFog flag stored by Begin and closes the batch Begin opened.
 */
using Armada.Graphics;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics.WorldRenderers
{
    public class FogRenderer
    {
        /// <summary>
        /// Created in SetWorldSize and released in Dispose.
        /// </summary>
        public RenderTarget2D _fogMaskTarget;
        public RenderTarget2D _blurTarget;
        public RenderTarget2D _blurTarget2;

        /// <summary>
        /// The Max function keeps the larger of the existing and incoming value per channel, so
        /// overlapping tile masks don't build up brightness where they overlap.
        /// </summary>
        private BlendState _fogBlendState;

        private World _world;
        /// <summary>
        /// Fade values from 0 to 1, one per tile, indexed z * Dimensions.X + x, matching the index
        /// used by the terrain mask rectangles.
        /// </summary>
        private float[] _tileVisibility;
        private float[] _tileExplored;
        /// <summary>
        /// Set by BeginDrawFogOfWarMask and read by EndDrawFogOfWarMask.
        /// </summary>
        private bool _skipFog;

        public FogRenderer(World world)
        {
            _world = world;

            _fogBlendState = new BlendState
            {
                AlphaBlendFunction = BlendFunction.Max,
                ColorBlendFunction = BlendFunction.Max,
                AlphaDestinationBlend = Blend.Zero,
                ColorDestinationBlend = Blend.Zero,
                ColorSourceBlend = Blend.Zero,
                AlphaSourceBlend = Blend.Zero
            };

            SetWorldSize();
        }

        /// <summary>
        /// Releases only the three render targets; the blend state isn't disposed here.
        /// </summary>
        public void Dispose()
        {
            if (_fogMaskTarget != null)
                _fogMaskTarget.Dispose();

            if (_blurTarget != null)
                _blurTarget.Dispose();

            if (_blurTarget2 != null)
                _blurTarget2.Dispose();
        }

        /// <summary>
        /// Must run again whenever the world dimensions change, because both arrays and all three
        /// targets are sized from them.
        /// </summary>
        public void SetWorldSize()
        {
            Point resolution = WorldRenderer.GetWorldResolution(_world.Dimensions);

            _tileVisibility = new float[_world.Dimensions.X * _world.Dimensions.Z];
            _tileExplored = new float[_world.Dimensions.X * _world.Dimensions.Z];

            // PreserveContents keeps a target's pixels when another target is bound, which the
            // draw and blur steps rely on as they switch targets.
            _fogMaskTarget = new RenderTarget2D(GraphicsManager.Device, resolution.X, resolution.Y, false, SurfaceFormat.Color, DepthFormat.None,
                0, RenderTargetUsage.PreserveContents);
            _fogMaskTarget.Name = "FogMaskTarget";

            _blurTarget = new RenderTarget2D(GraphicsManager.Device, resolution.X, resolution.Y, false, SurfaceFormat.Color, DepthFormat.None,
                0, RenderTargetUsage.PreserveContents);
            _blurTarget.Name = "BlurTarget";

            _blurTarget2 = new RenderTarget2D(GraphicsManager.Device, resolution.X, resolution.Y, false, SurfaceFormat.Color, DepthFormat.None,
                0, RenderTargetUsage.PreserveContents);
            _blurTarget2.Name = "BlurTarget2";

            // The blur offsets depend on the target size, so they are recomputed here each time
            // the targets are recreated.
            GraphicsManager.TerritoryBlur.ComputeKernel(3, 1.0f);
            GraphicsManager.TerritoryBlur.ComputeOffsets(_blurTarget.Width, _blurTarget.Height);

            GraphicsManager.FogBlur.ComputeKernel(3, 1.0f);
            GraphicsManager.FogBlur.ComputeOffsets(_fogMaskTarget.Width, _fogMaskTarget.Height);

            Singleton<EntitySpriteBatcher>.Use.UpdateProjection(_world);
        }

        /// <summary>
        /// Clears all three targets in one pass by binding them together, then restores the
        /// caller's bindings so its targets are left as they were.
        /// </summary>
        public void ClearTargets()
        {
            RenderTargetBinding[] currentTargets = GraphicsManager.GetRenderTargets();

            GraphicsManager.SetRenderTargets(
                _fogMaskTarget,
                _blurTarget,
                _blurTarget2);

            GraphicsManager.Clear(Color.Transparent);

            GraphicsManager.SetRenderTargets(currentTargets);
        }

        /// <summary>
        /// Makes every tile fully explored and visible at once, so nothing fades in.
        /// </summary>
        public void PrepObserverFog()
        {
            for (int i = 0; i < _tileExplored.Length; i++)
                _tileExplored[i] = 1.0f;

            for (int i = 0; i < _tileVisibility.Length; i++)
                _tileVisibility[i] = 1.0f;
        }

        /// <summary>
        /// Zeroing both arrays makes tiles fade in from black on the next update.
        /// </summary>
        public void ResetExplored()
        {
            Array.Clear(_tileExplored, 0, _tileExplored.Length);
            Array.Clear(_tileVisibility, 0, _tileVisibility.Length);
        }

        public void UpdateFogOfWarMask(float elapsedTime, int teamIndex, bool sharedFog,
            ref List<int> fogToDraw)
        {
            fogToDraw.Clear();

            // Returns null for an index not in the dictionary, including the observer value -1.
            Team team = _world.Teams.GetValueOrDefault(teamIndex);

            // Valid team was specified but was not in the world.
            if (teamIndex >= 0 && team == null)
                return;

            // Skip drawing if observing and no fog is wanted.
            if (teamIndex == -1 && !sharedFog)
                return;

            Vector3 check = new Vector3();

            for (int z = 0; z < _world.Dimensions.Z; z++)
            {
                check.Z = z;
                int index = z * _world.Dimensions.X;

                for (int x = 0; x < _world.Dimensions.X; x++, index++)
                {
                    if (team != null)
                    {
                        // With exploration disabled, only currently visible tiles are drawn, so
                        // terrain goes dark again once it leaves sight.
                        if (_world.Script.ExplorationDisabled)
                        {
                            if (!_world.GetVisible(teamIndex, x, z))
                                continue;
                        }
                        else
                        {
                            if (!_world.GetExplored(team, x, z))
                                continue;
                        }
                    }
                    else
                    {
                        // No team means an observer with shared fog, so a tile counts once any
                        // team has explored it.
                        if (!_world.GetAnyTeamExplored(index))
                            continue;
                    }

                    float currentVisibility = _tileVisibility[index];
                    float currentExplored = _tileExplored[index];

                    // Explored only rises, at 4 per second; at 60 frames per second (elapsedTime
                    // about 0.0167) it gains about 0.067 per frame and reaches 1 in about 15
                    // frames.
                    if (_tileExplored[index] < 1.0f)
                        _tileExplored[index] = Math.Max(0.0f, currentExplored + 4.0f * elapsedTime);

                    // Visibility moves at 8 per second either way, so a tile goes from fully dark
                    // to fully lit in 0.125 seconds.
                    if ((!sharedFog && _world.GetVisible(teamIndex, x, z)) || (sharedFog && _world.GetAnyTeamVisible(x, z)))
                        _tileVisibility[index] = Math.Min(1.0f, currentVisibility + 8.0f * elapsedTime);
                    else
                        _tileVisibility[index] = Math.Max(0.0f, currentVisibility - 8.0f * elapsedTime);

                    fogToDraw.Add(index);
                }
            }
        }

        public void BeginDrawFogOfWarMask(int spriteBatch, int teamIndex, bool noFog, List<int> toDraw, List<Rectangle> screenRects)
        {
            _skipFog = noFog;

            Team team = _world.Teams.GetValueOrDefault(teamIndex);

            if (teamIndex >= 0 && team == null)
                return;

            if (noFog)
                return;

            // Deferred mode queues the draws below and only submits them when the batch ends,
            // after EndDrawFogOfWarMask has bound its targets.
            GraphicsManager.Begin(spriteBatch, SpriteSortMode.Deferred, _fogBlendState, SamplerState.LinearClamp, null, null, null);

            foreach (int index in toDraw)
            {
                Rectangle dest = _world.Renderer.TerrainMasks.DestRects[index];
                float explored = _tileExplored[index];

                if (explored > 0.0f)
                {
                    foreach (Rectangle rect in screenRects)
                    {
                        if (rect.Intersects(dest))
                        {
                            Color tint;
                            float visible = _tileVisibility[index];

                            // Exact 0 and 1 skip the lerp; otherwise a visibility of 0.5 gives
                            // roughly mid grey.
                            if (visible == 1.0f) tint = Color.White;
                            else if (visible == 0.0f) tint = Color.Black;
                            else tint = Color.Lerp(Color.Black, Color.White, visible);

                            // Multiplying scales all four channels, alpha included, so a
                            // half-explored white tile comes out as a roughly half-transparent
                            // grey.
                            if (explored < 1.0f)
                                tint *= explored;

                            GraphicsManager.Draw(spriteBatch,
                                ArmadaData.TextureManager.TerrainMaskAtlas.Get(), dest,
                                _world.Renderer.TerrainMasks.SrcRects[index], tint);
                            // Stops at the first overlapping screen rectangle, so a tile that
                            // spans several rectangles is drawn only once.
                            break;
                        }
                    }
                }
            }
        }

        public void EndDrawFogOfWarMask(int spriteBatch, int teamIndex, List<int> toDraw, List<Rectangle> screenRects)
        {
            RenderTargetBinding[] currentTargets = GraphicsManager.GetRenderTargets();
            Team team = _world.Teams.GetValueOrDefault(teamIndex);

            if (teamIndex >= 0 && team == null)
                return;

            // When Begin was told noFog it opened no batch, so there is none to end here; a white
            // mask leaves everything fully visible.
            if (_skipFog)
            {
                GraphicsManager.SetRenderTarget(_fogMaskTarget);
                GraphicsManager.Clear(Color.White);
                GraphicsManager.SetRenderTargets(currentTargets);
                return;
            }

            GraphicsManager.SetRenderTarget(_fogMaskTarget);
            GraphicsManager.Clear(Color.Transparent);
            
            // The queued tile masks are submitted when the batch ends on the next step, so they
            // land in these freshly cleared targets.
            GraphicsManager.SetRenderTargets(_blurTarget, _fogMaskTarget);
            GraphicsManager.Clear(Color.Transparent);

            GraphicsManager.End(spriteBatch);

            // Each screen rectangle is blurred in its own call, with _blurTarget2 passed as an
            // extra working target.
            foreach (Rectangle rect in screenRects)
                GraphicsManager.FogBlur.PerformGaussianBlur(_blurTarget, rect, _blurTarget2, _fogMaskTarget, false);

            GraphicsManager.SetRenderTargets(currentTargets);
        }

        public Texture2D GetFog()
        {
            return _fogMaskTarget;
        }
    }
}

/*
 * Renders the game world into per-team off-screen targets in two phases each frame. PrepDraw
 * gathers the distinct active camera teams and their screen rectangles. It then runs tasks that
 * collect visible decor, update fog and tile highlights, begin decal batches and queue entity
 * sprites, and waits for them before recording outlines. Draw then uses that shared state on the
 * calling thread: it rebuilds terrain, territory and lighting when they are flagged dirty, and for
 * each camera team draws reflections, shadows, ground, decals, territory, entities, particles and
 * fog. Sprite batch indices step by 13 per camera-team position, so each Begin made in a task
 * pairs with a later End here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Armada.Graphics;
using Armada.Graphics.EntityRenderers;
using Armada.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

using ArmadaData;
using ArmadaDebug;

namespace Armada.Graphics.WorldRenderers
{
    public class WorldRenderer
    {
        /// <summary>
        /// Owns the terrain, reflection mask and atmosphere targets. Draw treats any of the three
        /// being null or content-lost as a reason to mark terrain, lighting and territory dirty.
        /// </summary>
        public TerrainRenderer TerrainRenderer = null;

        /// <summary>
        /// Size of the static _decalsDrawn array. That array is indexed by a camera team's position
        /// in _cameraTeams, not by its team number, so only positions 0 to 3 have a slot.
        /// </summary>
        const int MAX_TEAMS = 4;
        /// <summary>
        /// Static, so it is shared by every WorldRenderer instance. DrawDecals sets slot k when it
        /// begins sprite batch 14 + 13 * k and EndDrawDecals clears it when it ends that batch. The
        /// flag stops the same batch from being begun twice or ended when it was never begun.
        /// </summary>
        private static bool[] _decalsDrawn = new bool[MAX_TEAMS];

        /// <summary>
        /// Draw adds the frame's elapsed time to this value and caps it at
        /// SceneManager.StandardFrameTime. Nothing in this class lowers it again.
        /// </summary>
        public FInt InterpolationTime;
        public FInt LastInterpolationTime;

        /// <summary>
        /// Draws each team's territory into that team's territory target. It is created in the
        /// constructor and released and nulled by Dispose.
        /// </summary>
        TerritoryRenderer _territoryRenderer;

        Session _session;
        World _world;

        // render targets
        public Dictionary<int, RenderTarget2D> WorldRenderTargets = new Dictionary<int, RenderTarget2D>();
        /// <summary>
        /// Keyed by camera team index. Draw fills these with flipped sprites and, at HIGH quality,
        /// reflected particles, and DrawGround composites them onto the water through
        /// ReflectionShaderEntities. LoadContent disposes and clears them when the world resolution
        /// changes.
        /// </summary>
        public Dictionary<int, RenderTarget2D> WorldReflectionTargets = new Dictionary<int, RenderTarget2D>();
        /// <summary>
        /// Keyed by faction key, which is the player index, not by team. SetupOutlineTarget creates
        /// one for each local, player-controlled faction, and the end of Draw fills it with the
        /// tinted sprites queued by DrawOutlines.
        /// </summary>
        public Dictionary<int, RenderTarget2D> OutlineGlowTargets = new Dictionary<int, RenderTarget2D>();
        /// <summary>
        /// World-sized target that DrawLighting clears to the sun colour and overlays with cloud
        /// shadow. Of the four targets LoadContent builds, it is the only one with a depth buffer
        /// (Depth16), which _cloudDepthState relies on.
        /// </summary>
        RenderTarget2D _lightingTarget;
        /// <summary>
        /// Receives the CloudShader output in DrawLighting. It is then reused as the source texture
        /// for sun rays and as the cloud texture of the sky reflection shader.
        /// </summary>
        RenderTarget2D _cloudTarget;

        /// <summary>
        /// When set, the next Draw calls UpdateRamps and TerrainRenderer.Draw and rebinds the
        /// terrain reflection mask. LoadContent, SetDirty, lost terrain targets and the game
        /// becoming active again all set it.
        /// </summary>
        private bool _terrainDirty;
        /// <summary>
        /// One territory target per camera team, created with the world and reflection targets in
        /// SetupWorldTarget. DrawTerritory(IEnumerable) redraws it when _territoryDirty is set, and
        /// DrawTerritory(int) copies it onto the world target.
        /// </summary>
        private Dictionary<int, RenderTarget2D> TerritoryTargets = new Dictionary<int, RenderTarget2D>();
        /// <summary>
        /// When set, Draw pushes the lighting target into the shadow, lighting and mask shaders and
        /// calls DrawLighting. Only the low-quality branch of DrawLighting clears it.
        /// </summary>
        private bool _lightingDirty = true;
        /// <summary>
        /// When set, Draw redraws every camera team's territory target once and clears the flag.
        /// SetupWorldTarget sets it whenever a new territory target is created.
        /// </summary>
        private bool _territoryDirty = true;
        /// <summary>
        /// The resolution the current world-sized targets were built for. It starts at (0,0), so
        /// the first LoadContent with a non-zero resolution skips the early return and builds the
        /// targets.
        /// </summary>
        private Point _worldSize;

        /// <summary>
        /// Receives shadow sprites for one camera team at a time in DrawShadows. The Gaussian blur
        /// uses the temp target below as scratch and writes its result back into this target.
        /// </summary>
        RenderTarget2D _entityShadowTarget;
        RenderTarget2D _entityShadowTempTarget;

        /// <summary>
        /// Depth-stencil state that has stencil testing turned off.
        /// </summary>
        DepthStencilState _depthReadWrite;
        /// <summary>
        /// LessEqual depth test with depth writes enabled. Both reflection passes in DrawGround use
        /// it, so the sky (layer depth 0.9999999) and the entity reflections (0.9999998) are tested
        /// against what is already in the world target's depth buffer.
        /// </summary>
        DepthStencilState _skyReflectionStencil;

        /// <summary>
        /// Accumulated water scroll offset. It grows by GetWaterVelocity() * elapsedTime in each
        /// DrawGround call at MEDIUM quality or above, which is once per camera team per frame, and
        /// is passed to both reflection shaders so the bump map drifts.
        /// </summary>
        Vector2 _normalMapOffset = new Vector2();

        // terrain data stuff
        public TerrainMaskRects TerrainMasks;
        /// <summary>
        /// Parallel arrays with one entry per tile in row-major order, index z * Dimensions.X + x,
        /// filled by UpdateRamps. SrcRects selects the mask sprite for the tile's slope type, and
        /// DestRects centres that sprite on the tile's world pixel position.
        /// </summary>
        public class TerrainMaskRects {
            public Rectangle[] DestRects;
            public Rectangle[] SrcRects;

            public TerrainMaskRects(int size) {
                DestRects = new Rectangle[size];
                SrcRects = new Rectangle[size];
            }
        };

        /// <summary>
        /// Shared by all players. A valid preview sets it to 0.1, and a failed build press sets it
        /// to 0.25. While it is positive, _flashTiles override the tile colours and no new red
        /// flash can start; when it reaches zero the flash list is emptied.
        /// </summary>
        float _flashTilesTimer = 0.0f;
        /// <summary>
        /// Tiles flashed with the callout colour after a build press that was rejected with
        /// NotAllowed, OutsideTerritory, MustBuildNextToHQ or NeedFood. Only tiles inside the world
        /// are added.
        /// </summary>
        List<Point2> _flashTiles = new List<Point2>();

        /// <summary>
        /// Keyed by a player's ArmyIndex. UpdateTileHighlights creates an entry the first time it
        /// sees a player, and DrawDecals reads it to draw that player's highlighted tiles.
        /// </summary>
        Dictionary<int, TileFader> _tileFaders = new Dictionary<int, TileFader>();
        /// <summary>
        /// Smooths tile highlight colours for one player across frames. TileColor is eased toward
        /// each frame's target colours, and Active lists the tiles whose eased colour still has a
        /// non-zero alpha, which are the only ones DrawDecals draws.
        /// </summary>
        class TileFader
        {
            public Color[,] TileColor;
            /// <summary>
            /// Runs from 1 down to 0 in steps of 0.02 per UpdateTileHighlights call, so a full fade
            /// takes 50 calls. It restarts at 1 when the commander changes tile or the build
            /// response changes, and GetFade turns it into a brightness factor.
            /// </summary>
            public float TileFade;
            /// <summary>
            /// The commander tile and build response seen on the previous update. A change in
            /// either restarts TileFade at 1.
            /// </summary>
            public Point2 LastCommanderTile;
            public int LastBuildResponse;
            public List<Point2> Active;

            public TileFader(World world) {
                // Indexed [x, z] over the whole world. UpdateTileHighlights only reads and writes
                // the cells inside the world's PlayArea.
                TileColor = new Color[world.Dimensions.X, world.Dimensions.Z];
                Active = new List<Point2>();
            }
        };

        /// <summary>
        /// Keyed by camera team. Key -1 holds the observer fog that Draw creates once, and other
        /// keys are created by PrepDraw or BeginDrawFog. LoadContent empties the map so the
        /// renderers are recreated, and Dispose disposes them.
        /// </summary>
        public Dictionary<int, FogRenderer> Fog = new Dictionary<int, FogRenderer>();

        /// <summary>
        /// Spatial index of decor renderers added through AddToQuadTree and removed through
        /// RemoveFromQuadTree. CollectDecor queries it with each camera's world rectangle.
        /// </summary>
        private QuadTree<DecorRenderer> _renderQuadTree;
        /// <summary>
        /// Five sets. CollectDecor writes slot cameraTeam + 1, so team -1 lands in slot 0 and teams
        /// 0 to 3 in slots 1 to 4. The PrepDraw continuations read the slot given by the team's
        /// CameraIndex, or slot 0 when the team is null.
        /// </summary>
        private HashSet<Renderer>[] _decorToRender = new HashSet<Renderer>[5]; //to collect all the different quadtree chunks in use by screen rects
        /// <summary>
        /// Scratch list reused by every quadtree query. The decor collection tasks in PrepDraw are
        /// chained, so only one of them fills this list at a time.
        /// </summary>
        private List<DecorRenderer> _decorFromCamera = new List<DecorRenderer>(1000);

        /// <summary>
        /// Distinct team indices of active cameras, in camera order, rebuilt at the start of each
        /// PrepDraw. A team's position k in this list chooses its sprite batch indices (base 13 *
        /// k) and its _decalsDrawn slot.
        /// </summary>
        private List<int> _cameraTeams = new List<int>();
        /// <summary>
        /// Per camera team list filled by UpdateFog through its ref parameter. BeginDrawFog and
        /// EndDrawFog receive the same list for that team, and entries persist across frames.
        /// </summary>
        private Dictionary<int, List<int>> _fogToDraw = new Dictionary<int, List<int>>();
        /// <summary>
        /// Holds the faction keys that received at least one outline in the last DrawOutlines. The
        /// dictionary is also the lock object shared by DrawOutlines and AnyOutlines.
        /// </summary>
        private Dictionary<int, bool> _outlines = new Dictionary<int, bool>();

        // These are computed in PrepDraw() but stored here so they can be used elsewhere (in DrawGround to draw the ground appropriately)
        List<Rectangle> _screenRects = new List<Rectangle>();
        /// <summary>
        /// Filled by PrepDraw for each camera team. Draw, DrawGround, DrawShadows and DrawTerritory
        /// index it by team, so they need a PrepDraw that saw an active camera for that team;
        /// otherwise the lookup throws KeyNotFoundException.
        /// </summary>
        Dictionary<int, List<Rectangle>> _teamScreenRects = new Dictionary<int, List<Rectangle>>();

        /// <summary>
        /// Used when DrawLighting copies the cloud target into the lighting target, which is the
        /// only one of the four shared world targets that carries a depth buffer.
        /// </summary>
        private readonly DepthStencilState _cloudDepthState = new DepthStencilState()
        {
            DepthBufferEnable = true,
            DepthBufferWriteEnable = true,
            DepthBufferFunction = CompareFunction.LessEqual
        };
        /// <summary>
        /// The game's IsActive value from the previous Draw. A change from false to true marks
        /// everything dirty. The constructor sets it to true so the first frame does not count as
        /// the game becoming active again.
        /// </summary>
        private bool _wasGameActive;

        /// <summary>
        /// Sets up the decor sets, terrain renderer and dirty flags, and subscribes to content
        /// reloads so the world-sized targets are rebuilt when content reloads; Dispose removes
        /// that subscription.
        /// </summary>
        public WorldRenderer(Session session, ContentManager content)
        {
            _session = session;

            _decorToRender = new HashSet<Renderer>[5];
            for (int i = 0; i < _decorToRender.Length; i++)
            {
                // Each slot gets its own set, because CollectDecor clears and refills one slot per
                // camera team each frame.
                _decorToRender[i] = new HashSet<Renderer>();
            }

            this.TerrainRenderer = new TerrainRenderer();

            _terrainDirty = true;
            _lightingDirty = true;
            _territoryDirty = true;
            
            // On every content reload, OnLoadContent calls LoadContent again, which resets the
            // dirty flags and rebuilds the targets when the resolution changed or the lighting
            // target was lost.
            GameWrapper.OnLoadContent.Listen(OnLoadContent);
            // Must be assigned before LoadContent below, which reads the world's dimensions and
            // weather data.
            _world = _session.World;
            _depthReadWrite = new DepthStencilState
            {
                StencilEnable = false
            };

            _skyReflectionStencil = new DepthStencilState
            {
                DepthBufferEnable = true,
                DepthBufferWriteEnable = true,
                DepthBufferFunction = CompareFunction.LessEqual
            };
            
            // Starts empty. UpdateTileHighlights adds one fader per player the first time it
            // processes that player.
            _tileFaders = new Dictionary<int, TileFader>();

            // Builds the world-sized targets and calls UpdateBloom. UpdateBloom reads
            // _entityShadowTarget's size, so it has to run after that target exists, which
            // LoadContent ensures by creating the targets first.
            LoadContent();

            // Passes the current world to the sprite batcher's UpdateProjection before any entity
            // sprites are queued.
            Singleton<EntitySpriteBatcher>.Use.UpdateProjection(_world);
            TerrainRenderer.Init(_world, content);
            
            _renderQuadTree = new QuadTree<DecorRenderer>(new Point(150, 100), 10, false);
            _territoryRenderer = new TerritoryRenderer(_world);
            // Set to true so the first Draw does not treat the game as having just become active.
            _wasGameActive = true;
        }

        /// <summary>
        /// Just to make sure WorldRenderer.LoadContent renders correctly.
        /// </summary>
        /// <param name="dimensions">The dimensions of the Terrain</param>
        public static Point GetWorldResolution(Point2 dimensions) {
            // Both axes scale with X + Z. For a 10 by 20 world the width is 2 * WorldMargin.X + 30
            // * TileOffset.X and the height is 2 * WorldMargin.Z + 30 * TileOffset.Y, and a 20 by
            // 10 world gets the same size.
            return new Point(2 * GameView.WorldMargin.X + World.TileOffset.X * (dimensions.X + dimensions.Z),
                                // pad the north side of the world to make sure clouds don't cut off
                                2 * GameView.WorldMargin.Z + World.TileOffset.Y * (dimensions.X + dimensions.Z));
        }

        public void LoadContent()
        {
            // Computed from the world's dimensions on every call, so a world resize is caught by
            // comparing against _worldSize below.
            Point worldResolution = GetWorldResolution(_world.Dimensions);
            // The flags are set before the early return, so any content reload forces terrain,
            // lighting and territory to redraw even when the existing targets are kept.
            _terrainDirty = true;
            _lightingDirty = true;
            _territoryDirty = true;

            // Don't refresh anything unless the resolution has changed or _lightingTarget is lost or disposed.
            if (worldResolution == _worldSize && !_lightingTarget.IsContentLost && !_lightingTarget.IsDisposed) {
                return;
            }
            // Recorded before the targets are rebuilt, so the next call with the same resolution
            // can keep them.
            _worldSize = worldResolution;

            // The cloud target is null only before the first build or after Dispose, and in both
            // cases the other three shared targets are null too. One check therefore guards all
            // four Dispose calls.
            if (_cloudTarget != null)
            {
                _cloudTarget.Dispose();
                _lightingTarget.Dispose();
                _entityShadowTarget.Dispose();
                _entityShadowTempTarget.Dispose();
                foreach (RenderTarget2D target in WorldRenderTargets.Values)
                {
                    target.Dispose();
                }
                foreach (RenderTarget2D target in WorldReflectionTargets.Values)
                {
                    target.Dispose();
                }
                // Emptying these maps makes SetupWorldTarget allocate fresh per-team targets at
                // the new resolution during the next Draw.
                WorldRenderTargets.Clear();
                WorldReflectionTargets.Clear();
            }

            // PreserveContents keeps the cloud image between frames, because the cloud pass only
            // runs when _lightingDirty is set while sun rays and reflections sample this target
            // every frame.
            _cloudTarget = new RenderTarget2D(
                GraphicsManager.Device,
                worldResolution.X,
                worldResolution.Y,
                false,
                SurfaceFormat.Color,
                DepthFormat.None, 0,
                RenderTargetUsage.PreserveContents
            ) { Name = "WorldRenderer._cloudTarget" };

            // Depth16 is needed here because DrawLighting draws into this target with
            // _cloudDepthState, which enables depth testing and writing.
            _lightingTarget = new RenderTarget2D(
                GraphicsManager.Device,
                worldResolution.X,
                worldResolution.Y,
                false,
                SurfaceFormat.Color,
                DepthFormat.Depth16, 0,
                RenderTargetUsage.PreserveContents
            ) { Name = "WorldRenderer_lightingTarget" };

            _entityShadowTarget = new RenderTarget2D(
                GraphicsManager.Device,
                worldResolution.X,
                worldResolution.Y,
                false,
                SurfaceFormat.Color,
                DepthFormat.None, 0, // Depth isn't used for this target and shaving a texture format off this save us memory
                RenderTargetUsage.PreserveContents
            ) { Name = "WorldRenderer_entityShadowTarget" };

            _entityShadowTempTarget = new RenderTarget2D(
                GraphicsManager.Device,
                worldResolution.X,
                worldResolution.Y,
                false,
                SurfaceFormat.Color,
                DepthFormat.None, 0, // Depth isn't used for this target and shaving a texture format off this save us memory
                RenderTargetUsage.PreserveContents
            ) { Name = "WorldRenderer_entityShadowTempTarget" };

            // Shaders need a screen size variable so that they can calculate texel coordinates
            GraphicsManager.ReflectionShaderSky.SetParameter("WorldSize", new Vector2(worldResolution.X, worldResolution.Y));
            GraphicsManager.ReflectionShaderEntities.SetParameter("WorldSize", new Vector2(worldResolution.X, worldResolution.Y));
            GraphicsManager.LightingShader.SetParameter("WorldSize", new Vector2(worldResolution.X, worldResolution.Y));
            GraphicsManager.ShadowShader.SetParameter("WorldSize", new Vector2(worldResolution.X, worldResolution.Y));
            GraphicsManager.StandardDrawShader.SetParameter("WorldSize", new Vector2(worldResolution.X, worldResolution.Y));
            GraphicsManager.CloudShader.SetParameter("WorldSize", new Vector2(worldResolution.X, worldResolution.Y));
            GraphicsManager.MaskEffect.SetParameter("WorldSize", new Vector2(worldResolution.X, worldResolution.Y));

            // Pushes the weather's cloud thresholds, bloom settings and shadow blur kernel to the
            // shared effects. It must run after _entityShadowTarget exists, because the blur
            // offsets use that target's size.
            UpdateBloom();

            // Initialize data structures for rendering the terrain masks
            // Initialize bigger than needed so we don't have to dynamically resize
            TerrainMasks = new TerrainMaskRects(_world.Dimensions.X * _world.Dimensions.Z);
            // Fills the TerrainMasks arrays created on the line above, so they are valid before
            // the next Draw.
            UpdateRamps();

            /*
             *  Initialize rendering data structures
             */
            Fog.Clear();

            // We have to set the texel offset after initializing the effects, or they would just get overwritten unknowingly on subsequent frames
            GraphicsManager.CloudShader.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
            GraphicsManager.LightingShader.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
            GraphicsManager.ShadowShader.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
            GraphicsManager.ReflectionShaderSky.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
            GraphicsManager.ReflectionShaderEntities.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
            GraphicsManager.StandardDrawShader.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
            GraphicsManager.MaskEffect.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
        }

        /// <summary>
        /// Adapter that matches the OnLoadContent event signature and ignores both arguments.
        /// </summary>
        public void OnLoadContent(object sender, ContentManager content) {
            LoadContent();
        }


        /// <summary>
        /// Releases the terrain renderer, fog renderers, territory renderer and every render
        /// target, and nulls the shared target fields. Nulling them makes LoadContent's null guard
        /// skip disposing them a second time if it runs later.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribes first, so later content reloads no longer rebuild targets for this
            // instance.
            GameWrapper.OnLoadContent.StopListening(OnLoadContent);
            TerrainRenderer.Dispose();
            foreach (var fogRendererKVPair in Fog)
            {
                if (fogRendererKVPair.Value != null) fogRendererKVPair.Value.Dispose();
            }
            Fog.Clear();

            if (_lightingTarget != null) _lightingTarget.Dispose();
            // The two shadow targets are created and released together, so one null check covers
            // both.
            if (_entityShadowTarget != null)
            {
                _entityShadowTarget.Dispose();
                _entityShadowTempTarget.Dispose();
            }
            if (_cloudTarget != null) _cloudTarget.Dispose();

            foreach (var target in OutlineGlowTargets)
            {
                target.Value.Dispose();
            }

            foreach (var target in WorldRenderTargets)
            {
                target.Value.Dispose();
            }

            foreach (var target in WorldReflectionTargets) {
                target.Value.Dispose();
            }

            foreach (var target in TerritoryTargets) {
                target.Value.Dispose();
            }

            if (_territoryRenderer != null) _territoryRenderer.Dispose();
            _territoryRenderer = null;

            WorldRenderTargets.Clear();
            WorldReflectionTargets.Clear();
            TerritoryTargets.Clear();
            OutlineGlowTargets.Clear();

            // With these fields null, a later LoadContent goes straight to creating new targets
            // instead of disposing old ones.
            _lightingTarget = null;
            _entityShadowTarget = null;
            _entityShadowTempTarget = null;
            _cloudTarget = null;
        }

        /// <summary>
        /// Walks every tile row by row and records where its slope mask sprite sits. SrcRects[i]
        /// comes from TextureManager.TerrainMaskRects indexed by the tile's slope type, and
        /// DestRects[i] is that sprite centred on the tile centre in world pixels. Draw calls this
        /// before TerrainRenderer.Draw whenever the terrain is dirty.
        /// </summary>
        public void UpdateRamps()
        {
            /* Setup ramp matte */
            int terrainIndex = 0;

            Vector3 tilePosition = new Vector3();
            tilePosition.Y = 0;
            for (int z = 0; z < _world.Dimensions.Z; z++)
            {
                tilePosition.Z = z;
                int gridIndex = z * _world.Dimensions.X;
                for (int x = 0; x < _world.Dimensions.X; x++)
                {
                    tilePosition.X = x;
                    tilePosition.Y = _world.GetElevation(x, z);

                    // Coordinates into the height map of the current tile
                    SlopeData.SlopeType slopeType = _world.GetSlopeType(x, z);
                    int elevation = _world.GetElevation(x, z);

                    // Calc the masks for the terrain
                    TerrainMasks.SrcRects[terrainIndex] = TextureManager.TerrainMaskRects[(int)slopeType];
                    // Odd elevations are rounded up to the next even level before converting to
                    // pixels: elevation 3 gives 3 + 1 = 4, and elevation 4 stays 4. The tile
                    // centre is x + 1/2 and z + 1/2.
                    Vector3 pixelPos = _world.GetWorldPixelPosition(new FPoint(x + FIntConst.OneHalf, elevation + elevation % 2, z + FIntConst.OneHalf));
                    // Halving the source width and height centres the mask. For example, a 64 by
                    // 32 mask whose centre lands on pixel (500, 300) gets the destination (468,
                    // 284, 64, 32).
                    TerrainMasks.DestRects[terrainIndex] = new Rectangle(
                        (int)pixelPos.X - TerrainMasks.SrcRects[terrainIndex].Width / 2,
                        (int)pixelPos.Z - TerrainMasks.SrcRects[terrainIndex].Height / 2,
                        TerrainMasks.SrcRects[terrainIndex].Width,
                        TerrainMasks.SrcRects[terrainIndex].Height
                    );

                    // Increments once per tile, so after the loops it equals Dimensions.X *
                    // Dimensions.Z, which is exactly the array size.
                    ++terrainIndex;
                }
            }
        }

        /// <summary>
        /// Copies weather settings into the cloud shader, bloom and shadow blur. With
        /// CloudThreshold 0.4 and CloudEdge 0.1, LightThreshold is 0.4, ShadowThreshold is 0.5 and
        /// ShadowMinusLight is 0.1.
        /// </summary>
        public void UpdateBloom()
        {
            GraphicsManager.CloudShader.SetParameter("LightThreshold", _world.Weather.Data.CloudThreshold);
            GraphicsManager.CloudShader.SetParameter("ShadowThreshold", _world.Weather.Data.CloudThreshold + _world.Weather.Data.CloudEdge);
            GraphicsManager.CloudShader.SetParameter("ShadowMinusLight", _world.Weather.Data.CloudEdge);

            // The cloud texture is fetched, and CloudSize is passed as Vector2.One rather than a
            // size derived from that texture.
            RectTexture cloudRect = _world.Weather.Data.CloudTexture.Get(true);
            GraphicsManager.CloudShader.SetParameter("CloudSize", Vector2.One);

            // The settings are given an empty name and built from the session world's weather
            // data.
            BloomSettings bloomSettings = new BloomSettings("", 
                _session.World.Weather.Data.BloomThreshold,
                _session.World.Weather.Data.BloomBlurAmount,
                _session.World.Weather.Data.BloomIntensity,
                _session.World.Weather.Data.BloomBaseIntensity,
                _session.World.Weather.Data.BloomSaturation,
                _session.World.Weather.Data.BloomBaseSaturation);

            GraphicsManager.Bloom.Settings = bloomSettings;
            GraphicsManager.Bloom.UpdateParameters();
            // The kernel uses 4 together with the weather's blur amount, and the offsets need the
            // shadow target's size, so the target must already exist.
            GraphicsManager.ShadowBlur.ComputeKernel(4, _world.Weather.Data.ShadowBlurAmount);
            GraphicsManager.ShadowBlur.ComputeOffsets(_entityShadowTarget.Width, _entityShadowTarget.Height);
        }

        /// <summary>
        /// Reports whether DrawOutlines drew any outline for this player index during the last
        /// PrepDraw. It takes the same lock as DrawOutlines. If the lock is not acquired within
        /// GameWrapper.LockTimeout, it reports a fatal error and returns false.
        /// </summary>
        public bool AnyOutlines(int playerIndex)
        {
            if (Monitor.TryEnter(_outlines, GameWrapper.LockTimeout))
            {
                try
                {
                    return _outlines.ContainsKey(playerIndex);
                }
                finally
                {
                    Monitor.Exit(_outlines);
                }
            } else
            {
                DebugTools.Fatal("WorldRenderer.AnyOutlines() couldn't acquire lock on _outlines");
                return false;
            }
        }

        /// <summary>
        /// Must run before Draw each frame. It rebuilds the camera-team list, screen rectangles and
        /// fog renderers, then runs parallel work: chained decor collection, one fog,
        /// tile-highlight and decal task, and chained entity drawing, each followed by decor
        /// drawing. Meanwhile the calling thread updates sprites, weather, decals, entity renderers
        /// and particle pre-draw. It waits for every task before DrawOutlines.
        /// </summary>
        public void PrepDraw(float elapsedTime)
        {
            _cameraTeams.Clear();
            _teamScreenRects.Clear();
            // A copy of the world's combined screen rectangles. Draw's lighting pass and fog end,
            // DrawDecals and particle pre-draw read it.
            _screenRects = new List<Rectangle>(_world.GetScreenRects());

            foreach (var camera in _world.Cameras)
            {
                // Inactive cameras are skipped, and a team with several cameras is added only
                // once, so each team's work below runs once per frame.
                if (!camera.Active
                || _cameraTeams.Contains(camera.TeamIndex))
                {
                    continue;
                }

                _cameraTeams.Add(camera.TeamIndex);

                // Per-team rectangles. Draw, DrawGround, DrawShadows and DrawTerritory read them
                // and throw for teams missing here.
                _teamScreenRects.Add(camera.TeamIndex, _world.GetScreenRects(camera.TeamIndex));
            }

            foreach (var cameraTeam in _cameraTeams)
            {
                FogRenderer fog;
                // Each camera team gets its fog renderer before the fog task runs, because
                // UpdateFog does nothing for a team without one.
                if (!Fog.TryGetValue(cameraTeam, out fog))
                {
                    fog = new FogRenderer(_world);
                    Fog.Add(cameraTeam, fog);
                }
            }
            
            // Fog renderers are created even on this early return. Draw also returns immediately
            // when _cameraTeams is empty.
            if (_cameraTeams.Count == 0)
            {
                //nothing to draw, thanks
                return;
            }

            // Drops the previous frame's queued sprites before the tasks below start queuing new
            // ones.
            Singleton<EntitySpriteBatcher>.Use.Clear();
            
            // One timestamp shared by every CollectDecor call this frame. A decor renderer seen by
            // several cameras or teams is therefore updated only once.
            long currentTimeStamp = DateTime.Now.Ticks;

            List<Task> decorCollectionTasks = new List<Task>();

            // Only the first task is created unstarted, and each later one is a continuation of
            // the previous, so the collections run one after another and never share
            // _decorFromCamera at the same time.
            for (int i = 0; i < _cameraTeams.Count; i++)
            {
                int cameraTeam = _cameraTeams[i];
                
                Task t;

                if (i == 0)
                {
                    t = new Task(delegate
                    {
                        CollectDecor(elapsedTime, cameraTeam, currentTimeStamp);
                    }, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent);
                }
                else
                {
                    t = decorCollectionTasks[i - 1].ContinueWith(delegate (Task lastTask)
                    {
                        CollectDecor(elapsedTime, cameraTeam, currentTimeStamp);
                    });
                }

                decorCollectionTasks.Add(t);
            }

            // Starting the first task sets the whole chain running in camera-team order.
            decorCollectionTasks[0].Start();

            // Runs in parallel with the entity tasks. It updates fog masks, recomputes tile
            // highlights for local players, and begins each team's decal batch, in that order, so
            // the decal batch sees this frame's tile colours.
            Task fogAndTileTask = Task.Factory.StartNew(delegate ()
            {
                foreach (var cameraTeam in _cameraTeams)
                {
                    List<int> fogTeam;
                    if (!_fogToDraw.TryGetValue(cameraTeam, out fogTeam))
                    {
                        fogTeam = new List<int>();
                        _fogToDraw.Add(cameraTeam, fogTeam);
                    }
                    UpdateFog(elapsedTime, cameraTeam, UsingSharedFog(cameraTeam), ref fogTeam);
                }

                // Only local, player-controlled factions get tile highlights. The player lookup
                // can return null when no player has that ArmyIndex, and UpdateTileHighlights then
                // returns without changes.
                foreach (KeyValuePair<int, Faction> kvPair in _world.Factions)
                {
                    if (kvPair.Value.PlayerControlled && kvPair.Value.IsLocal)
                    {
                        Player player = PlayerGroup.Active.Players.Find(delegate (Player p) { return p.ArmyIndex == kvPair.Key; });
                        UpdateTileHighlights(elapsedTime, player, kvPair.Value);
                    }
                }
                for (int i = 0; i < _cameraTeams.Count; i++)
                {
                    // This is the position in _cameraTeams, not the team number. DrawDecals uses
                    // it for sprite batch 14 + 13 * i and the _decalsDrawn slot, which matches
                    // EndDrawDecals(k) in Draw.
                    int teamIndex = i; //capturing a for loop counter is risky-business
                    Team t;
                    // TryGetValue leaves t null when the team has no entry, and DrawDecals then
                    // draws decals for all players.
                    _world.Teams.TryGetValue(_cameraTeams[teamIndex], out t);
                    DrawDecals(true, t, teamIndex);
                }
            }, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent);

            // Runs on the calling thread while the tasks above are already working.
            _world.Sprites.Cleanup(); // Remove duplicate sprites that tend to get added (and in any case calls Prepare() on used sprites which must be done regardless)
            _world.Weather.Update(elapsedTime);
            _world.Decals.Update(elapsedTime);

            // Renderers are updated here, before the entity tasks start, so DrawEntities reads
            // this frame's renderer state.
            UpdateEntityRenderers(elapsedTime);

            List<Task> entityTasks = new List<Task>();

            List<Task> allEntityTasks = new List<Task>();

            for (int i = 0; i < _cameraTeams.Count; i++)
            {
                int teamIndex = i;
                int cameraTeam = _cameraTeams[teamIndex];

                Team team;
                // team stays null when the camera team has no Team entry. DrawEntities and the
                // decor continuation both accept null.
                _world.Teams.TryGetValue(cameraTeam, out team);

                Task entityTask;
                // The same chaining as the decor tasks: the first task is created unstarted and
                // later ones continue from the previous, so entity drawing runs for one team at a
                // time in camera-team order.
                if (i == 0)
                {
                    entityTask = new Task(delegate {
                        DrawEntities(team);
                    }, TaskCreationOptions.PreferFairness | TaskCreationOptions.AttachedToParent);
                }
                else
                {
                    entityTask = entityTasks[i - 1].ContinueWith(delegate (Task taskResult)
                    {
                        DrawEntities(team);
                    });
                }
                entityTasks.Add(entityTask);

                // Each entity task gets a follow-up that first waits for the decor collection at
                // the same position, then updates and draws every decor renderer in the chosen
                // set. If WaitAndTrap reports true, the follow-up returns without drawing decor.
                allEntityTasks.Add(entityTask.ContinueWith(delegate (Task t)
                {
                    // A null team reads slot 0. Otherwise the slot comes from the team's
                    // CameraIndex, while CollectDecor fills slot cameraTeam + 1.
                    int index = team == null ? 0 : team.CameraIndex;

                    //wait for all the dependencies to be done before adding to sprite batch
                    if (decorCollectionTasks[teamIndex].WaitAndTrap("decorCollectionTasks[]")) return;

                    foreach (Renderer renderer in _decorToRender[index])
                    {
                        renderer.Update(elapsedTime);
                        renderer.Draw(team);
                    }
                }));
                
            }
            // Starts the entity chain. Its follow-ups start as each entity task completes.
            entityTasks[0].Start();
            
            for (int i = 0; i < _cameraTeams.Count; i++)
            {
                Team team;
                _world.Teams.TryGetValue(_cameraTeams[i], out team);

                // Particle pre-draw uses batch 12 + 13 * i. For the second camera team (i = 1)
                // that is batch 25.
                _world.Particles.PreDraw(12 + i * 13, team, _screenRects, _teamScreenRects);
            }
            
            // Waits in this order: the fog, tile and decal task, then the decor follow-ups, then
            // the entity tasks themselves, so every task's queued work is finished before outlines
            // are drawn.
            fogAndTileTask.WaitAndTrap("fogAndTileTask");
            Task.WaitAll(allEntityTasks.ToArray());

            Task.WaitAll(entityTasks.ToArray());
            
            // Runs last, after all entity drawing has finished, so the tinted outline sprites are
            // queued after the normal entity sprites.
            DrawOutlines();
        }

        /// <summary>
        /// Fills the decor set for one camera team by querying the quadtree with each of that
        /// team's cameras. The HashSet merges decor seen by overlapping cameras. Each renderer's
        /// Update runs at most once per timestamp, because LastTimeUpdated is set before the
        /// update.
        /// </summary>
        private void CollectDecor(float elapsedTime, int cameraTeam, long currentTimeStamp)
        {
            int index = cameraTeam + 1;

            // cameraTeam + 1 lets team -1 use slot 0. The array has five slots, so teams 0 to 3
            // use slots 1 to 4.
            HashSet<Renderer> toRender = _decorToRender[index];

            toRender.Clear();

            foreach (Camera camera in _world.Cameras)
            {
                if (camera.TeamIndex != cameraTeam)
                {
                    continue;
                }
                
                // Emptied before each query, because Query appends its results to this shared
                // list.
                _decorFromCamera.Clear();

                Microsoft.Xna.Framework.Rectangle bounds = camera.GetScreenWorldRect();

                _renderQuadTree.Query(bounds, _decorFromCamera);

                foreach (DecorRenderer decorRenderer in _decorFromCamera)
                {
                    toRender.Add(decorRenderer);

                    // A renderer already stamped with this frame's timestamp by an earlier camera
                    // or team skips its second update.
                    if (decorRenderer.LastTimeUpdated < currentTimeStamp)
                    {
                        decorRenderer.LastTimeUpdated = currentTimeStamp;
                        decorRenderer.Update(elapsedTime);
                    }
                }
            }
        }

        /// <summary>
        /// Under the _outlines lock, rebuilds the outline set and queues tinted draws for each
        /// local, player-controlled faction. White marks the potential target. Red marks the focus
        /// target or, when there is none and actor health is hidden, the rally commander or the
        /// targets of this faction's attacking actors. Yellow marks the closest interactive entity,
        /// and in the editor entities are drawn in their own highlight colour.
        /// </summary>
        private void DrawOutlines()
        {
            if (Monitor.TryEnter(_outlines, GameWrapper.LockTimeout))
            {
                try
                {
                    // Cleared first, so AnyOutlines reflects only this frame's outlines.
                    _outlines.Clear();
                    /// Highlight things such as the intended move target
                    /// .   Order target enemies, units, structures, buildings
                    /// .   Unit Rally Points
                    /// .   Interactable entities
                    foreach (var kvFaction in _session.World.Factions)
                    {
                        // The faction key is the player index. The outline map and
                        // OutlineGlowTargets are both keyed by it.
                        int index = kvFaction.Key;

                        if (kvFaction.Value.IsLocal && kvFaction.Value.PlayerControlled)
                        {
                            if (kvFaction.Value.PotentialTargetVizOnly != null)
                            {
                                (kvFaction.Value.PotentialTargetVizOnly.Renderer as EntityCoreRenderer).DrawTinted(_world.Teams[kvFaction.Value.Team], Color.White);
                                _outlines[index] = true;
                            }

                            if (kvFaction.Value.Commander != null)
                            {
                                // The focus target is looked up from the commander's draw
                                // position. The branches below run only when no focus target is
                                // found.
                                GameplayEntity gameplayEntity = kvFaction.Value.GetFocusTarget(kvFaction.Value.Commander.DrawPosition);
                                if (gameplayEntity != null)
                                {
                                    (gameplayEntity.Renderer as EntityCoreRenderer).DrawTinted(_world.Teams[kvFaction.Value.Team], Color.Red);
                                    _outlines[index] = true;
                                }
                                else if (!_world.Script.ShowActorHealth)
                                {
                                    // With an active rally, only the commander is outlined and
                                    // attack targets are skipped.
                                    if (kvFaction.Value.Commander.RallyActive)
                                    {
                                        (kvFaction.Value.Commander.Renderer as EntityCoreRenderer).DrawTinted(_world.Teams[kvFaction.Value.Team], Color.Red);
                                        _outlines[index] = true;
                                    }
                                    else
                                    {
                                        // Scans every actor and outlines the target of each actor
                                        // owned by this faction whose current behaviour is Attack,
                                        // when the target still resolves in the world.
                                        foreach (Actor actor in _world.EntityActors)
                                        {
                                            if (actor.PlayerIndex == kvFaction.Key) {
                                                Armada.Behaviors.Attack behavior = actor.CurBehavior as Armada.Behaviors.Attack;
                                                if (behavior != null) {
                                                    GameplayEntity target = behavior.Target.Get(_world);
                                                    if (target != null) {
                                                        (target.Renderer as EntityCoreRenderer).DrawTinted(_world.Teams[kvFaction.Value.Team], Color.Red);
                                                        _outlines[index] = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                GameplayEntity interactiveObject = kvFaction.Value.ClosestInteractive;
                                if (interactiveObject != null)
                                {
                                    DialogComponent dialogComponent = interactiveObject.DialogComponent;
                                    // When the interactive entity has a dialog whose
                                    // InteractionEntity resolves, that linked entity is outlined
                                    // instead.
                                    if (dialogComponent != null && dialogComponent.InteractionEntity.Get(_world) != null)
                                    {
                                        interactiveObject = dialogComponent.InteractionEntity.Get(_world);
                                    }
                                    (interactiveObject.Renderer as EntityCoreRenderer).DrawTinted(_world.Teams[index], Color.Yellow);
                                    _outlines[index] = true;
                                }
                            }

                            // In the editor, every gameplay entity with a HighlightColor is
                            // outlined in that colour, alongside the gameplay outlines above.
                            if (_world.GetRules.Invoke().CurrentSessionUsage == GameRules.Usage.Editor)
                            {
                                foreach (var entity in _world.Entities)
                                {
                                    var gameplayEntity = entity as GameplayEntity;
                                    if (gameplayEntity != null && gameplayEntity.HighlightColor != null)
                                    {
                                        (gameplayEntity.Renderer as EntityCoreRenderer).DrawTinted(_world.Teams[index], gameplayEntity.HighlightColor.Value);
                                        _outlines[index] = true;
                                    }
                                }
                            }
                        }
                    }

                }
                finally
                {
                    Monitor.Exit(_outlines);
                }
            }
            else
            {
                // If the lock is not acquired in time, no outlines are drawn and _outlines keeps
                // its previous contents.
                DebugTools.Fatal("WorldRenderer.DrawOutlines() could not acquire the lock on _outlines");
            }
        }

        /// <summary>
        /// True when any camera of this team, active or not, has SharedFog set.
        /// </summary>
        private bool UsingSharedFog(int cameraTeam)
        {
            foreach (var camera in _world.Cameras)
            {
                if (camera.TeamIndex == cameraTeam
                    && camera.SharedFog)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Team -1 ignores fog without checking cameras; otherwise any camera of the team with
        /// IgnoreFog set is enough. Draw combines this with UsingSharedFog, so shared fog takes
        /// precedence over IgnoreFog.
        /// </summary>
        private bool ShouldIgnoreFog(int cameraTeam)
        {
            if (cameraTeam == -1) // GOD
            {
                return true;
            }

            foreach (var camera in _world.Cameras)
            {
                if (camera.TeamIndex == cameraTeam
                    && camera.IgnoreFog)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Draws one frame for every camera team gathered by the preceding PrepDraw. It rebuilds
        /// dirty shared targets, starts chained entity-decor flush, particle and fog tasks, and for
        /// each team k draws into its reflection and world targets while ending the batches those
        /// tasks began. The render targets that were bound on entry are restored in the finally
        /// block.
        /// </summary>
        public void Draw(float elapsedTime, bool drawUI)
        {
            // Nothing was prepared when PrepDraw found no active camera teams, and nothing is
            // drawn while the intro video plays.
            if (_cameraTeams.Count == 0 || GameWrapper.IntroVideoPlaying) {
                return;
            }

            InterpolationTime = FInt.Min(InterpolationTime + elapsedTime, SceneManager.StandardFrameTime);

            // With the device gone, everything is released and the frame is skipped.
            if (GraphicsManager.Device.IsDisposed) {
                Dispose();
                return;
            }

            // Lost or missing terrain targets, or the game becoming active after being inactive,
            // force a full rebuild this frame.
            if (TerrainRenderer.TerrainTarget == null || TerrainRenderer.TerrainTarget.IsContentLost
                || TerrainRenderer.ReflectionTarget == null || TerrainRenderer.ReflectionTarget.IsContentLost
                || TerrainRenderer.AtmosphereTarget == null || TerrainRenderer.AtmosphereTarget.IsContentLost
                || _session.Game.IsActive && !_wasGameActive) {

                _terrainDirty = true;
                _lightingDirty = true;
                _territoryDirty = true;
            }
            _wasGameActive = _session.Game.IsActive;

            // Saved so the finally block can restore them even when a wait returns early or an
            // InvalidOperationException is caught.
            RenderTargetBinding[] oldTargets = GraphicsManager.GetRenderTargets();
            try
            {
                // The observer fog under key -1 is created once, cleared and prepared for observer
                // use.
                if (!Fog.ContainsKey(-1))
                {
                    FogRenderer fogRenderer = new FogRenderer(_world);
                    Fog.Add(-1, fogRenderer);

                    fogRenderer.ClearTargets();
                    fogRenderer.PrepObserverFog();
                }

                // Creates the world, reflection and territory targets for camera teams that do not
                // have them yet. This must happen before DrawTerritory(_cameraTeams) below, which
                // reads TerritoryTargets by team.
                foreach (var cameraTeam in _cameraTeams)
                {
                    SetupWorldTarget(cameraTeam);
                }

                foreach (KeyValuePair<int, Faction> kvPair in _session.World.Factions)
                {
                    if (kvPair.Value.IsLocal && kvPair.Value.PlayerControlled)
                    {
                        // Outline targets exist only for local, player-controlled factions,
                        // matching the outline fill at the end of Draw.
                        SetupOutlineTarget(kvPair.Key);
                    }
                }

                // UpdateRamps runs before TerrainRenderer.Draw so the terrain is drawn with
                // current mask rectangles. The mask effect is then rebound to the new reflection
                // target.
                if (_terrainDirty) {
                    _terrainDirty = false;
                    UpdateRamps();
                    TerrainRenderer.Draw();
                    GraphicsManager.MaskEffect.SetParameter("MaskTexture", TerrainRenderer.ReflectionTarget);
                }

                // Redraws all camera teams' territory targets once, then clears the flag.
                if (_territoryDirty && _cameraTeams.Count > 0) {
                    DrawTerritory(_cameraTeams);
                    _territoryDirty = false;
                }

                // The shadow, lighting and mask shaders and the sprite batcher are given the
                // lighting target before DrawLighting redraws it.
                if (_lightingDirty)
                {
                    _world.Weather.Renderer.UpdateShadowShader(GraphicsManager.ShadowShader, _lightingTarget, _entityShadowTarget);
                    _world.Weather.Renderer.UpdateLightingShader(GraphicsManager.LightingShader, _lightingTarget);
                    _world.Weather.Renderer.UpdateLightingShader(GraphicsManager.MaskEffect, _lightingTarget);
                    Singleton<EntitySpriteBatcher>.Use.UpdateLightingShader(_lightingTarget);
                    DrawLighting(elapsedTime);
                }

                // Main Body

                List<Task> particleTasks = new List<Task>();
                List<Task> entityTasks = new List<Task>();
                List<Task> fogTasks = new List<Task>();

                // Builds three chains of tasks, one task per camera team in each: decor flush
                // (batches 8 and 9), particles (2 to 4) and fog (11), all offset by 13 * k. For k
                // = 1 that is 21 and 22, 15 to 17, and 24. Each chain runs its teams in order,
                // while the three chains run alongside this thread's drawing.
                for (int k = 0; k < _cameraTeams.Count; k++)
                {
                    int teamIndex = _cameraTeams[k];
                    Team team = _world.Teams.GetValueOrDefault(teamIndex);

                    int index = k;

                    // Fog is skipped only when the team does not use shared fog and
                    // ShouldIgnoreFog is true, for example for team -1 without a shared-fog
                    // camera.
                    bool noFog = !UsingSharedFog(teamIndex) && ShouldIgnoreFog(teamIndex);
                    
                    if (k == 0)
                    {
                        entityTasks.Add(new Task(delegate
                        {
                            Singleton<EntitySpriteBatcher>.Use.FlushObscuringDecor(8 + 13 * index, teamIndex);
                            Singleton<EntitySpriteBatcher>.Use.FlushNonObscuringDecor(9 + 13 * index, teamIndex);
                        }));
                        particleTasks.Add(new Task(delegate
                        {
                            DrawParticles(team, false, 2 + 13 * index);
                        }));
                        fogTasks.Add(new Task(delegate
                        {
                            BeginDrawFog(11 + 13 * index, teamIndex, noFog, _fogToDraw[teamIndex], _teamScreenRects[teamIndex]);
                        }));
                    }
                    else
                    {
                        entityTasks.Add(entityTasks[k - 1].ContinueWith(delegate (Task t)
                        {
                            Singleton<EntitySpriteBatcher>.Use.FlushObscuringDecor(8 + 13 * index, teamIndex);
                            Singleton<EntitySpriteBatcher>.Use.FlushNonObscuringDecor(9 + 13 * index, teamIndex);
                        }));
                        particleTasks.Add(particleTasks[k - 1].ContinueWith(delegate (Task t)
                        {
                            DrawParticles(team, false, 2 + 13 * index);
                        }));
                        fogTasks.Add(fogTasks[k - 1].ContinueWith(delegate (Task t)
                        {
                            BeginDrawFog(11 + 13 * index, teamIndex, noFog, _fogToDraw[teamIndex], _teamScreenRects[teamIndex]);
                        }));
                    }
                }

                // Starting the first task of each chain lets the rest follow automatically.
                entityTasks[0].Start();
                particleTasks[0].Start();
                fogTasks[0].Start();

                for (int k = 0; k < _cameraTeams.Count; k++)
                {
                    int teamIndex = _cameraTeams[k];
                    Team team = _world.Teams.GetValueOrDefault(teamIndex);
                    
                    // The reflection target is drawn before the world target, because DrawGround
                    // samples it later in this iteration.
                    if (_world.Script.ShouldDrawReflections)
                    {
                        GraphicsManager.SetRenderTarget(WorldReflectionTargets[teamIndex]); //we need the DepthStencil in here
                        GraphicsManager.Clear(ClearOptions.Target | ClearOptions.DepthBuffer,
                            Color.Transparent, 1f, 0);
                        Singleton<EntitySpriteBatcher>.Use.FlushFlipSprites(0, teamIndex);
                        // Reflected particles use fixed batches 5 to 7 and are begun and ended
                        // immediately, so they never overlap another team's batches.
                        if (ArmadaData.OptionsData.Active.GetGFXQuality(_world.LocalPlayerCount) >= ArmadaData.OptionsData.GraphicsQualityTypes.HIGH)
                        {
                            DrawParticles(team, true, 5);
                            EndDrawParticles(5);
                        }
                    }

                    // DrawShadows binds its own target, so it must run before the world target is
                    // bound below.
                    DrawShadows(teamIndex);

                    // Target, depth and stencil are all reset so nothing from a previous team or
                    // frame remains.
                    GraphicsManager.SetRenderTarget(WorldRenderTargets[teamIndex]);
                    GraphicsManager.Clear(ClearOptions.Target | ClearOptions.Stencil | ClearOptions.DepthBuffer,
                            Color.Transparent, 1f, 0);

                    DrawGround(elapsedTime, teamIndex);

                    /*
                     *  Draw file water overlay
                     */
                    Singleton<SpriteRenderer>.Use.Begin(spriteBatch: 0,
                        sortMode: SpriteSortMode.Deferred,
                        blendState: BlendState.AlphaBlend,
                        depthStencilState: null,
                        zDepth: 0,
                        smooth: true,
                        shader: GraphicsManager.MaskEffect);
                    // Water particles share batch 0 with the mask effect and are ended on the next
                    // line, before the decal sprites are flushed.
                    _world.Particles.Draw(0, team, ArmadaData.ParticleData.ParticleRenderType.Water, false);
                    Singleton<SpriteRenderer>.Use.End(0);


                    // Draw decal particles
                    Singleton<EntitySpriteBatcher>.Use.FlushDecalSprites(0, teamIndex);

                    // Closes the decal batch that PrepDraw's fog and tile task began for position
                    // k, drawing decals above the ground and water.
                    EndDrawDecals(k);


                    // Draw territory
                    if (!_session.Rules.HideHud)
                    {
                        // Territory is drawn onto the ground only when the HUD is shown.
                        DrawTerritory(teamIndex);
                    }

                    // Depth and stencil are cleared after the ground, decals and territory, so the
                    // entity sprites that follow are depth-tested only against each other.
                    GraphicsManager.Clear(ClearOptions.DepthBuffer | ClearOptions.Stencil,
                            Color.Black, 1f, 0);

                    // Batches 8 and 9 were begun in the decor flush task for position k, so that
                    // task is waited on before they are ended. If WaitAndTrap reports true, the
                    // rest of the frame is skipped and the finally block restores the targets.
                    if (entityTasks[k].WaitAndTrap("entityTasks[]")) return;
                    Singleton<EntitySpriteBatcher>.Use.EndFlush(8 + 13 * k);

                    // The team's main entity sprites are flushed between obscuring decor (batch 8)
                    // and non-obscuring decor (batch 9).
                    Singleton<EntitySpriteBatcher>.Use.FlushSprites(teamIndex);

                    Singleton<EntitySpriteBatcher>.Use.EndFlush(9 + 13 * k);

                    // Batch 10 is ended here but is not begun anywhere in this class.
                    Singleton<EntitySpriteBatcher>.Use.EndFlush(10 + 13 * k);

                    // Particle batches 2 to 4 (offset by 13 * k) are ended only after their task
                    // has queued into them.
                    if (particleTasks[k].WaitAndTrap("particleTasks[]")) return;
                    EndDrawParticles(2 + 13 * k);
                    if (fogTasks[k].WaitAndTrap("fogTasks[]")) return;
                    // The fog is finished with the combined screen rectangles, while its begin
                    // call received the team's own rectangles.
                    EndDrawFog(11 + 13 * k, teamIndex, _fogToDraw[teamIndex], _screenRects);

                }

                // Particles advance once per frame, after every camera team has drawn them.
                _world.Particles.Update(elapsedTime);

                // For each local, player-controlled faction with a live outline target, clears the
                // target and flushes the tinted sprites queued by DrawOutlines for that faction's
                // team.
                foreach (KeyValuePair<int, Faction> kvPair in _session.World.Factions)
                {
                    RenderTarget2D target;
                    if (kvPair.Value.IsLocal && kvPair.Value.PlayerControlled
                        && OutlineGlowTargets.TryGetValue(kvPair.Key, out target)
                        && !target.IsDisposed)
                    {
                        GraphicsManager.SetRenderTarget(target);
                        GraphicsManager.Clear(ClearOptions.Target, Color.Transparent, 1f, 0);
                        Singleton<EntitySpriteBatcher>.Use.FlushSpritesWithTint(0, kvPair.Value.Team);
                    }
                }

                // Returns the frame's sprites to the pool after the final flush. PrepDraw clears
                // the batcher again at the start of the next frame.
                Singleton<EntitySpriteBatcher>.Use.ResetSpritePool();
            }
            catch (InvalidOperationException e) //catch exceptions thrown because we tried to do something after an exit
            {
                DebugTools.Error("WorldRenderer.Draw: ", e);
            }
            finally
            {
                GraphicsManager.SetRenderTargets(oldTargets);
            }
        }

        /// <summary>
        /// Copies the team's territory target onto the bound world target, one screen rectangle at
        /// a time at identical source and destination coordinates, through the alpha test effect.
        /// Without a territory target the batch is still begun and ended but draws nothing.
        /// </summary>
        private void DrawTerritory(int teamIndex)
        {
            List<Rectangle> screenRects = _teamScreenRects[teamIndex];

            GraphicsManager.Begin(spriteBatch: 0, sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend, 
                samplerState: null, depthStencilState: null, rasterizerState: null,
                shader: GraphicsManager.AlphaTestEffect);
            if (TerritoryTargets.ContainsKey(teamIndex))
            {
                foreach (var screenRect in screenRects)
                {
                    GraphicsManager.Draw(0, TerritoryTargets[teamIndex], screenRect, screenRect, Color.White);
                }
            }
            GraphicsManager.End(0);
        }

        /// <summary>
        /// Redraws territory targets for each camera team. Team -1 and other negative teams get
        /// every team's territory layered into one target, and only the first layer clears it. Each
        /// layer uses the colour of the first faction on that team at 80% strength, or white when
        /// no faction matches. TerritoryTargets[teamIndex] must already exist; Draw creates it
        /// first.
        /// </summary>
        private void DrawTerritory(IEnumerable<int> cameraTeams)
        {
            foreach (int teamIndex in cameraTeams)
            {
                RenderTarget2D renderTarget = TerritoryTargets[teamIndex];
                List<int> teams = new List<int>();
                if (teamIndex < 0)
                {
                    teams = _world.Teams.Keys.ToList();
                }
                else
                {
                    teams.Add(teamIndex);
                }
                // Only the first team's draw clears the target, so later teams are layered on top
                // instead of erasing earlier ones.
                bool clear = true;
                foreach (int team in teams)
                {
                    Faction faction = _world.Factions.Values.FirstOrDefault(f => f.Team == team);
                    Color teamColor = faction == null ? Color.White : faction.GetColor();
                    _territoryRenderer.DrawTerritory(teamColor * 0.8f, _world.Teams[team].Territory.GetTerritory(), renderTarget, clear);
                    clear = false;
                }
            }
        }

        /// <summary>
        /// Redraws the shared entity shadow target for one camera team. The target is cleared even
        /// when shadows are disabled, so no shadows from another team or frame remain. When blur is
        /// on, only the union of the team's screen rectangles is blurred.
        /// </summary>
        private void DrawShadows(int team)
        {
            GraphicsManager.SetRenderTarget(_entityShadowTarget);
            GraphicsManager.Clear(Color.Transparent);
            if (_world.Script.ShouldDrawShadows)
            {
                Singleton<EntitySpriteBatcher>.Use.FlushShadowSprites(team);
                if (_world.Weather.Data.ShadowBlurAmount > 0)
                {
                    var rects = _teamScreenRects[team];

                    // Starting from the first rectangle instead of an empty one keeps the union
                    // from stretching to the origin. For rectangles (100, 0, 400, 300) and (500,
                    // 0, 400, 300) the result is (100, 0, 800, 300). An empty list gives an empty
                    // rectangle.
                    Rectangle combined = rects.FirstOrDefault();

                    foreach (var rect in rects)
                    {
                        combined = Rectangle.Union(combined, rect);
                    }

                    GraphicsManager.ShadowBlur.PerformGaussianBlur(_entityShadowTarget, combined, _entityShadowTempTarget, _entityShadowTarget, true); //heavily optimized, doesn't need to blur entire thing
                }
            }
        }

        /// <summary>
        /// Creates a camera team's world, reflection and territory targets at the current world
        /// resolution, but only when WorldRenderTargets has no entry for the team. The new
        /// territory target starts empty, so territory is flagged dirty to be drawn in this Draw.
        /// </summary>
        public void SetupWorldTarget(int team)
        {
            var worldResolution = GetWorldResolution(_world.Dimensions);

            if (!WorldRenderTargets.ContainsKey(team))
            {
                // Depth24Stencil8 gives the world target the depth and stencil that Draw clears
                // and the reflection passes test against.
                WorldRenderTargets[team] = new RenderTarget2D(
                    GraphicsManager.Device,
                    worldResolution.X,
                    worldResolution.Y,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.Depth24Stencil8, 0,
                    RenderTargetUsage.PreserveContents
                ) { Name = string.Format("WorldRenderTargets_Team_{0}", team) };

                WorldReflectionTargets[team] = new RenderTarget2D(
                    GraphicsManager.Device,
                    worldResolution.X,
                    worldResolution.Y,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.Depth24Stencil8, 0,
                    RenderTargetUsage.PreserveContents
                ) { Name = string.Format("WorldReflectionTargets_Team_{0}", team) };

                TerritoryTargets[team] = new RenderTarget2D(
                    GraphicsManager.Device,
                    worldResolution.X,
                    worldResolution.Y,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.Depth24Stencil8, 0,
                    RenderTargetUsage.PreserveContents
                ) { Name = string.Format("TerritoryTargets_Team_{0}", team) };

                // Forces DrawTerritory(_cameraTeams) later in the same Draw, because
                // SetupWorldTarget runs before that check.
                SetTerritoryDirty();
            }
        }

        /// <summary>
        /// Creates one outline glow target per player index on first use. Its size is computed with
        /// the same formula as GetWorldResolution, and it has no depth buffer.
        /// </summary>
        public void SetupOutlineTarget(int playerIndex)
        {
            var worldResolution = new Point(2 * GameView.WorldMargin.X + World.TileOffset.X * (_world.Dimensions.X + _world.Dimensions.Z),
                                // pad the north side of the world to make sure clouds don't cut off
                                2 * GameView.WorldMargin.Z + World.TileOffset.Y * (_world.Dimensions.X + _world.Dimensions.Z));

            if (!OutlineGlowTargets.ContainsKey(playerIndex))
            {
                OutlineGlowTargets[playerIndex] = new RenderTarget2D(
                    GraphicsManager.Device,
                    worldResolution.X,
                    worldResolution.Y,
                    false,
                    SurfaceFormat.Color,
                    DepthFormat.None, 0,
                    RenderTargetUsage.PreserveContents
                ) { Name = string.Format("TerritoryTargets_PlayerIndex_{0}", playerIndex) };
            }
        }

        /// <summary>
        /// Begins three consecutive sprite batches starting at spriteBatchIndex and queues one
        /// particle type into each: Default (depth read, lit by the lighting shader), Emissive
        /// (depth read, drawn over lighting with zDepth 10) and NoDepth (additive, no depth test).
        /// The batches are left open, and EndDrawParticles with the same index must close them.
        /// With index 2 the batches are 2, 3 and 4.
        /// </summary>
        private void DrawParticles(Team team, bool reflection, int spriteBatchIndex)
        {
            // Draw effectively everything that uses the depth buffer
            
            Singleton<SpriteRenderer>.Use.Begin(spriteBatch: spriteBatchIndex,
                    sortMode: SpriteSortMode.Deferred,
                    blendState: BlendState.AlphaBlend,
                    depthStencilState: DepthStencilState.DepthRead,
                    zDepth: 0,
                    smooth: true,
                    shader: GraphicsManager.LightingShader);
            _world.Particles.Draw(spriteBatchIndex, team, ArmadaData.ParticleData.ParticleRenderType.Default, reflection);

            // Draw effects that use the depth buffer but are *OVER* all lighting
            Singleton<SpriteRenderer>.Use.Begin(spriteBatchIndex + 1,
                    sortMode: SpriteSortMode.Deferred,
                    blendState: BlendState.AlphaBlend,
                    depthStencilState: DepthStencilState.DepthRead,
                    zDepth: 10,
                    smooth: true,
                    shader: null);
            _world.Particles.Draw(spriteBatchIndex + 1, team, ArmadaData.ParticleData.ParticleRenderType.Emissive, reflection);

            // Draw particles that do *NOT* use the depth buffer, separately so they can later be drawn with Additive blending
            Singleton<SpriteRenderer>.Use.Begin(spriteBatchIndex + 2,
                    sortMode: SpriteSortMode.Deferred,
                    blendState: BlendState.Additive,
                    depthStencilState: DepthStencilState.None,
                    zDepth: 0,
                    smooth: true,
                    shader: null);
            _world.Particles.Draw(spriteBatchIndex + 2, team, ArmadaData.ParticleData.ParticleRenderType.NoDepth, reflection);
            
        }

        /// <summary>
        /// Closes the three batches opened by DrawParticles with the same index.
        /// </summary>
        private void EndDrawParticles(int spriteBatchIndex)
        {
            Singleton<SpriteRenderer>.Use.End(spriteBatchIndex);
            Singleton<SpriteRenderer>.Use.End(spriteBatchIndex + 1);
            Singleton<SpriteRenderer>.Use.End(spriteBatchIndex + 2);
        }

        /// <summary>
        /// Updates the team's fog-of-war mask and refills its draw list through the ref parameter.
        /// It does nothing for a team without a fog renderer, which is why PrepDraw creates them
        /// first.
        /// </summary>
        public void UpdateFog(float elapsedTime, int teamIndex, bool sharedFog, ref List<int> fogToDraw)
        {
            FogRenderer fogRenderer;

            if (Fog.TryGetValue(teamIndex, out fogRenderer))
            {
                fogRenderer.UpdateFogOfWarMask(elapsedTime, teamIndex, sharedFog, ref fogToDraw);
            }
        }

        /// <summary>
        /// Begins the team's fog drawing in the given sprite batch, creating the fog renderer if it
        /// is missing. This guarantees the later EndDrawFog lookup, which uses the indexer and
        /// would throw for a missing team, finds one.
        /// </summary>
        public void BeginDrawFog(int spriteBatch, int teamIndex, bool noFog, List<int> toDraw, List<Rectangle> screenRects) {
            FogRenderer fogRenderer;
            
            if (!Fog.TryGetValue(teamIndex, out fogRenderer))
            {
                fogRenderer = new FogRenderer(_world);
                Fog.Add(teamIndex, fogRenderer);
            }

            fogRenderer.BeginDrawFogOfWarMask(spriteBatch, teamIndex, noFog, toDraw, screenRects);
        }

        /// <summary>
        /// Must follow BeginDrawFog with the same batch and team. Draw waits for the fog task at
        /// position k before calling it.
        /// </summary>
        public void EndDrawFog(int spriteBatch, int teamIndex, List<int> toDraw, List<Rectangle> screenRects)
        {
            FogRenderer fogRenderer = Fog[teamIndex];
            fogRenderer.EndDrawFogOfWarMask(spriteBatch, teamIndex, toDraw, screenRects);
        }

        /// <summary>
        /// Returns null for a team without a fog renderer.
        /// </summary>
        public Texture2D GetFog(int team) {
            FogRenderer fogRenderer;

            if (Fog.TryGetValue(team, out fogRenderer))
            {
                return Fog[team].GetFog();
            }

            return null;
        }

        /// <summary>
        /// At MEDIUM quality or above, renders the animated cloud shader into the cloud target,
        /// clears the lighting target to the sun colour, and multiplies in cloud shadow over each
        /// combined screen rectangle. _lightingDirty stays set in this branch, so the pass repeats
        /// every frame. Below MEDIUM, the lighting target is only cleared to the sun colour and the
        /// flag is cleared.
        /// </summary>
        private void DrawLighting(float elapsedTime)
        {
            /*
             *  Draw cloud and lighting
             */
            if (ArmadaData.OptionsData.Active.GetGFXQuality(_world.LocalPlayerCount) >= ArmadaData.OptionsData.GraphicsQualityTypes.MEDIUM)
            {
                _world.Weather.Renderer.UpdateCloudShader(elapsedTime, GraphicsManager.CloudShader);

                GraphicsManager.SetRenderTarget(_cloudTarget);
                GraphicsManager.Clear(Color.Transparent);

                GraphicsManager.Begin(spriteBatch: 0, sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend, samplerState: SamplerState.LinearWrap, depthStencilState: null, rasterizerState: null,
                    shader: GraphicsManager.CloudShader);
                RectTexture cloudRect = _world.Weather.Data.CloudTexture.Get(true);

                // The cloud texture is stretched over the whole cloud target, and the shader is
                // bound with LinearWrap sampling.
                GraphicsManager.Draw(0, cloudRect.Texture, 
                    new Rectangle(0, 0, _cloudTarget.Width, _cloudTarget.Height), 
                    Color.White);
                GraphicsManager.End(0);

                GraphicsManager.SetRenderTarget(_lightingTarget);
                GraphicsManager.Clear(_world.Weather.GetSunColor());

                GraphicsManager.Begin(spriteBatch: 0, sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp, depthStencilState: _cloudDepthState, rasterizerState: null, shader: null);
                foreach (var rect in _screenRects)
                {
                    // Only the on-screen rectangles are copied, each to the same coordinates,
                    // tinted with the weather's cloud shadow colour.
                    GraphicsManager.Draw(0, _cloudTarget, rect, rect, _world.Weather.GetCloudShadowColor());
                }
                GraphicsManager.End(0);
            }
            else
            {
                _lightingDirty = false;
                GraphicsManager.SetRenderTarget(_lightingTarget);
                GraphicsManager.Clear(_world.Weather.GetSunColor());
            }
        }

        /// <summary>
        /// Additively draws sun rays from the cloud target through the sun ray shader. Returns at
        /// once for a non-positive alpha. The horizontal light offset is cos(SunPosition * pi) *
        /// sin(TimeOfDay * 2 * pi), so it is 0 when TimeOfDay is 0 or 0.5 and largest at 0.25 and
        /// 0.75.
        /// </summary>
        public void DrawSunRays(Rectangle destRect, Rectangle srcRect, Texture2D fogMask, float alpha)
        {
            if (alpha <= 0) return;

            /*
             *  Draw sun rays
             */
            float sunOffset = (float)(System.Math.Cos(_world.Weather.Data.SunPosition * System.Math.PI) * System.Math.Sin(_world.Weather.Data.TimeOfDay * 2 * System.Math.PI));
            // The ratio of the source area to the whole world target. Plane offset and fade length
            // are scaled by its Y component to stay in texture units.
            Vector2 viewportToWorld = new Vector2(srcRect.Width, srcRect.Height) / new Vector2(_lightingTarget.Width, _lightingTarget.Height);
            GraphicsManager.SunRayShader.SetParameter("ViewportToWorldSize", viewportToWorld);
            GraphicsManager.SunRayShader.SetParameter("SunRayDistantPlaneOffset", _world.Weather.Data.SunRayDistantPlaneOffset * viewportToWorld.Y);
            GraphicsManager.SunRayShader.SetParameter("RayHeightFade", _world.Weather.Data.SunRayFadeLength * viewportToWorld.Y);

            // The source is split into quarter-height bands. For a source of height 400 at Y =
            // 250, zOffset is 100, ZDepth is 50 / 100 = 0.5, and the viewport Y becomes (250 - 50
            // + 100) divided by the lighting target height, which is the start of the next band.
            float zOffset = srcRect.Height / 4;
            GraphicsManager.SunRayShader.SetParameter("ZDepth", (float)(srcRect.Y % zOffset) / zOffset);
            Vector2 viewportPosition = new Vector2(srcRect.X, (srcRect.Y - (srcRect.Y % zOffset) + zOffset)) / new Vector2(_lightingTarget.Width, _lightingTarget.Height);

            GraphicsManager.SunRayShader.SetParameter("ViewportPosition", viewportPosition);
            GraphicsManager.SunRayShader.SetParameter("LightOffset", new Vector2(sunOffset, 0));
            GraphicsManager.SunRayShader.SetParameter("VizTexture", fogMask);
            GraphicsManager.SunRayShader.SetParameter("MoistureTexture", TerrainRenderer.AtmosphereTarget);


            GraphicsManager.Begin(spriteBatch: 0, sortMode: SpriteSortMode.Deferred, blendState: BlendState.Additive, samplerState: SamplerState.PointClamp, depthStencilState: null, rasterizerState: null,
                shader: GraphicsManager.SunRayShader);
            // Ray colour is the weather's sun colour scaled by alpha.
            GraphicsManager.Draw(0, _cloudTarget, destRect, srcRect, _world.Weather.Data.LightingSunColor.Get() * alpha);
            GraphicsManager.End(0);
        }
        
        /// <summary>
        /// Reports only the terrain flag; pending lighting or territory redraws are not reflected.
        /// </summary>
        public bool IsDirty()
        {
            return _terrainDirty;
        }

        /// <summary>
        /// Forces the next Draw to rebuild terrain, territory and lighting.
        /// </summary>
        public void SetDirty()
        {
            _territoryDirty = true;
            _terrainDirty = true;
            _lightingDirty = true;
        }

        /// <summary>
        /// Only territory is redrawn on the next Draw, once for all camera teams.
        /// </summary>
        public void SetTerritoryDirty()
        {
            _territoryDirty = true;
        }

        /// <summary>
        /// Draws one team's ground into the bound world target. The terrain target is copied per
        /// screen rectangle through the shadow shader. At MEDIUM quality or above, a cropped skybox
        /// is layered onto the water with the sky reflection shader, followed by the team's
        /// reflection target when reflections are on. Both reflection passes use LinearWrap
        /// sampling and the depth-tested state.
        /// </summary>
        private void DrawGround(float elapsedTime, int team)
        {
            List<Rectangle> screenRects = _teamScreenRects[team];

            GraphicsManager.Begin(spriteBatch: 0, sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend, 
                samplerState: SamplerState.PointClamp, depthStencilState: null, rasterizerState: null, 
                shader: GraphicsManager.ShadowShader);

            // draw all of the ground at once to speed things up
            foreach (var rect in screenRects)
            {
                GraphicsManager.Draw(0, TerrainRenderer.TerrainTarget, rect, rect, Color.White);
            }
            GraphicsManager.End(0);

            // Reflections and the water scroll are skipped below MEDIUM quality, leaving the plain
            // terrain.
            if (ArmadaData.OptionsData.Active.GetGFXQuality(_world.LocalPlayerCount) >= ArmadaData.OptionsData.GraphicsQualityTypes.MEDIUM)
            {
                // Increment offset
                _normalMapOffset += _world.Weather.GetWaterVelocity() * elapsedTime;

                Texture2D bumpMap = TextureManager.GetTexture("noise/gradient_map");

                Texture2D skyboxTex = null;
                // A single screen uses the weather's sky texture; split screens use the plain
                // gradient skybox.
                if (screenRects.Count == 1)
                {
                    skyboxTex = _world.Weather.Data.SkyTexture.Get(true).Texture;
                }
                else
                {
                    skyboxTex = TextureManager.GetTexture("skyboxes/simplegradient");
                }

                // Draw Reflections
                if (skyboxTex != null)
                {

                    GraphicsManager.ReflectionShaderSky.SetParameter("WaveHeight", _world.Weather.Data.WaveHeight);
                    GraphicsManager.ReflectionShaderSky.SetParameter("BottomScreenReflectionAlpha", _world.Weather.Data.BottomScreenReflectionAlpha);
                    GraphicsManager.ReflectionShaderSky.SetParameter("RefractionColor", _world.Weather.Data.RefractionColor.Get().ToVector4());
                    GraphicsManager.ReflectionShaderSky.SetParameter("CloudTransparency", _world.Weather.Data.CloudReflectionOpacity);
                    GraphicsManager.ReflectionShaderSky.SetParameter("BumpmapToSkyboxRatio", new Vector2(1, 1) * _world.Weather.Data.BumpMapScaling);
                    GraphicsManager.ReflectionShaderSky.SetParameter("BumpmapToWorldRatio", new Vector2(1, 1));
                    GraphicsManager.ReflectionShaderSky.SetParameter("NormalMapOffset", _normalMapOffset);
                    GraphicsManager.ReflectionShaderSky.SetParameter("NormalMapTexture", bumpMap);
                    GraphicsManager.ReflectionShaderSky.SetParameter("CloudTexture", _cloudTarget);
                    GraphicsManager.ReflectionShaderSky.SetParameter("CloudColor", _world.Weather.Data.ReflectionCloudColor.Get().ToVector4());
                    GraphicsManager.ReflectionShaderSky.SetParameter("ReflectionYOffset", _world.Weather.Data.CloudHeight * 2.0f / _cloudTarget.Height);
                    GraphicsManager.ReflectionShaderSky.SetParameter("MaskTexture", TerrainRenderer.ReflectionTarget);

                    GraphicsManager.Begin(spriteBatch: 0, sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend, samplerState: SamplerState.LinearWrap, depthStencilState: _skyReflectionStencil, rasterizerState: null,
                        shader: GraphicsManager.ReflectionShaderSky);
                {
                    // The skybox covers the union of all screen rectangles, grown by 5 pixels on
                    // each side so the wave distortion does not expose the edges. This reads
                    // screenRects[0], so the list must not be empty.
                    Rectangle baseRect = screenRects[0];

                    foreach (var rect in screenRects)
                    {
                        baseRect = Rectangle.Union(baseRect, rect);
                    }

                    Rectangle destRect = new Rectangle(baseRect.X - 5, baseRect.Y - 5, baseRect.Width + 10, baseRect.Height + 10);

                    // Crops the skybox to the destination's aspect ratio around its centre. For a
                    // 1310 by 730 destination and a 1024 by 1024 skybox, the ratio 1.79 is wider
                    // than 1, so the source height becomes 1024 / 1.79, about 571, and the source
                    // rectangle about (0, 226, 1024, 571).
                    float ratio = destRect.Width * 1f / destRect.Height;
                    Rectangle srcRect;

                    if (ratio > skyboxTex.Width * 1f / skyboxTex.Height)
                    {
                        // too wide (crop vertically)
                        float targetSourceHeight = skyboxTex.Width / ratio;
                        srcRect = new Rectangle(0, (int)((skyboxTex.Height - targetSourceHeight) / 2), skyboxTex.Width, (int)targetSourceHeight);
                    }
                    else
                    {
                        // too tall (crop horizontally)
                        float targetSourceWidth = skyboxTex.Height * ratio;
                        srcRect = new Rectangle((int)((skyboxTex.Width - targetSourceWidth) / 2), 0, (int)targetSourceWidth, skyboxTex.Height);
                    }

                    // Layer depth 0.9999999, just in front of the cleared depth of 1, so later
                    // sprites at smaller depths win the LessEqual test.
                    GraphicsManager.Draw(0, skyboxTex,
                        destRect,
                        srcRect,
                        Color.White * _world.Weather.Data.ReflectionOpacity, 0, Vector2.Zero, SpriteEffects.None, 0.9999999f);
                }
                    GraphicsManager.End(0);
                }

                // Entity reflections reuse the bump map, offset and terrain mask, with their own
                // wave height, and are drawn per screen rectangle.
                if (_world.Script.ShouldDrawReflections)
                {
                    GraphicsManager.ReflectionShaderEntities.SetParameter("WaveHeight", _world.Weather.Data.WaveHeightAppliedToEntities);
                    GraphicsManager.ReflectionShaderEntities.SetParameter("BumpmapToSkyboxRatio", new Vector2(1, 1) * _world.Weather.Data.BumpMapScaling);
                    GraphicsManager.ReflectionShaderEntities.SetParameter("NormalMapOffset", _normalMapOffset);
                    GraphicsManager.ReflectionShaderEntities.SetParameter("NormalMapTexture", bumpMap);
                    GraphicsManager.ReflectionShaderEntities.SetParameter("MaskTexture", TerrainRenderer.ReflectionTarget);

                    GraphicsManager.Begin(spriteBatch: 0, sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend, samplerState: SamplerState.LinearWrap, depthStencilState: _skyReflectionStencil, rasterizerState: null,
                        shader: GraphicsManager.ReflectionShaderEntities);
                {
                    foreach (var rect in screenRects)
                    {
                        // Each rectangle grows by 5 pixels per side, the same margin as the sky,
                        // and is sampled at the same coordinates from the team's reflection
                        // target.
                        Rectangle destRect = new Rectangle(rect.X - 5, rect.Y - 5, rect.Width + 10, rect.Height + 10);
                        // Layer depth 0.9999998 sits just in front of the sky layer, so entity
                        // reflections pass the depth test over it.
                        GraphicsManager.Draw(0, WorldReflectionTargets[team], destRect,
                            destRect,
                            Color.White * _world.Weather.Data.ReflectionOpacityAppliedToEntities, 0, Vector2.Zero, SpriteEffects.None, 0.9999998f);
                    }
                }
                    GraphicsManager.End(0);
                }
            }
        }

        /// <summary>
        /// Begins the decal batch 14 + 13 * teamIndex (back-to-front, shadow shader) and queues
        /// world decals. When drawUI is true it also queues each relevant player's refinery build
        /// highlight, faded tile highlights and order markers. The batch stays open until
        /// EndDrawDecals with the same index; the static flag makes a second call for the same
        /// index do nothing.
        /// </summary>
        private void DrawDecals(bool drawUI, Team team, int teamIndex)
        {
            if (_decalsDrawn[teamIndex])
            {
                return;
            }
            _decalsDrawn[teamIndex] = true;
            // teamIndex is a position in _cameraTeams. Position 0 uses batch 14 and position 1
            // uses batch 27.
            int spriteBatch = 14 + 13 * teamIndex;

            Singleton<SpriteRenderer>.Use.Begin(spriteBatch: spriteBatch,
                sortMode: SpriteSortMode.BackToFront,
                blendState: BlendState.AlphaBlend,
                depthStencilState: null,
                zDepth: 1,
                smooth: true,
                shader: GraphicsManager.ShadowShader);
            _world.Decals.Draw(spriteBatch, team, false, _screenRects, _teamScreenRects);

            List<Player> players;
            if (team != null)
            {
                // With a team, only its non-observer players are included; with a null team, every
                // player is.
                players = PlayerGroup.Active.Players.FindAll(delegate (Player p) { return p.Team == team.TeamIndex && !p.Observer; }).ToList();
            }
            else
            {
                players = PlayerGroup.Active.Players;
            }
            // Draw the decals
            if (drawUI)
            {
                Texture2D cTex = TextureManager.GetTexture("ui/world/tile_highlight");
                Texture2D baseHighlightMat = TextureManager.GetTexture("ui/world/base_highlight");
                
                foreach (Player player in players)
                {
                    Faction faction = player.GetFaction(_session);
                    
                    // Players whose faction cannot be resolved are skipped entirely, including
                    // their tile highlights and orders.
                    if (faction == null) continue;

                    // Draw a highlight over the player's next build target location
                    if (faction.Commander != null
                        && faction.Commander.CanIssueOrders()
                        && _world.Script.BuildingAllowed)
                    {
                        Point2 pos = faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetBuildPosition(faction);
                        StructureData data = faction.Deck.GetCard((int)(faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().BuildStructure));

                        // May change both the position and the structure data through the ref
                        // parameters before the refinery check.
                        faction.Army.GetBuildStructure(ref pos, ref data);

                        if (data != null && data.Refinery)
                        {
                            int response = faction.Army.CanBuild(data, pos);

                            // The base highlight is drawn only when the response passes the
                            // HasOnly check against BuildQueueFull, Queue and Valid. It is yellow
                            // when BuildQueueFull is set and green otherwise.
                            if (response.HasOnly(Army.BuildResponse.BuildQueueFull | Army.BuildResponse.Queue | Army.BuildResponse.Valid))
                            {
                                Color color = new Color(0.0f, 1.0f, 0.0f, 1.0f);
                                Color colorResponse = color;
                                if ((response & (int)Army.BuildResponse.BuildQueueFull) != 0)
                                {
                                    colorResponse = Color.Yellow;
                                }

                                // The highlight is centred on the draw position of the mineral at
                                // the build position, at the base highlight texture's own size.
                                Mineral m = _world.GetMineral(pos);
                                
                                Vector3 p = _world.GetWorldPixelPosition(m.DrawPosition);
                                Vector2 baseHighlightMatSize = new Vector2(baseHighlightMat.Width, baseHighlightMat.Height);
                                Rectangle baseHighlightRect = new Rectangle((int)p.X, (int)p.Z, (int)baseHighlightMatSize.X, (int)baseHighlightMatSize.Y);
                                Singleton<SpriteRenderer>.Use.Draw(spriteBatch, baseHighlightMat, baseHighlightRect, null, colorResponse, 0, new Vector2(baseHighlightMat.Width, baseHighlightMat.Height) / 2, SpriteEffects.None, 0f);
                            }
                        }
                    }

                    TileFader tileFader;
                    _tileFaders.TryGetValue(player.ArmyIndex, out tileFader);
                    // Only tiles listed in the fader's Active list, those with a non-zero eased
                    // alpha, are drawn, each in its eased colour.
                    if (tileFader != null) {
                        foreach (Point2 p in tileFader.Active) {
                            DrawHighlight(spriteBatch, p, tileFader.TileColor[p.X, p.Z], cTex);
                        }
                    }

                    // Order visualization
                    DrawOrderDecals(spriteBatch, faction, _world.Factions[player.ArmyIndex].Army);
                }
            }
        }

        /// <summary>
        /// Ends the decal batch begun by DrawDecals for this camera-team position and clears its
        /// flag. It returns without ending anything when DrawDecals did not begin the batch.
        /// </summary>
        private void EndDrawDecals(int teamIndex)
        {
            if (!_decalsDrawn[teamIndex])
            {
                return;
            }
            _decalsDrawn[teamIndex] = false;
            Singleton<SpriteRenderer>.Use.End(spriteBatch: 14 + 13 * teamIndex);
        }

        /// <summary>
        /// Draws a 1 pixel high line from pos1 to pos2 in world pixels, on the X and Z axes. For a
        /// span of (3, 4) pixels the length is 5 and the rotation atan2(4, 3), about 0.93 radians.
        /// </summary>
        public void DrawDebugLine(int spriteBatchIndex, FPoint pos1, FPoint pos2, Color color)
        {
            Vector3 p1Dest = _world.GetWorldPixelPosition(pos1);
            Vector3 p2Dest = _world.GetWorldPixelPosition(pos2);
            Vector3 delta = p2Dest - p1Dest;

            Texture2D texture = ArmadaData.TextureManager.SimpleTexture;
            Rectangle destRect = new Rectangle(
                (int)p1Dest.X,
                (int)p1Dest.Z,
                (int)Math.Sqrt(Math.Pow(p1Dest.X - p2Dest.X, 2.0) + Math.Pow(p1Dest.Z - p2Dest.Z, 2.0)),
                1
            );

            Singleton<SpriteRenderer>.Use.Draw(spriteBatchIndex, texture, destRect, 
                new Rectangle(0, 0, texture.Width, texture.Height), 
                color, (float)Math.Atan2(delta.Z, delta.X), new Vector2(), SpriteEffects.None, 0);
        }

        /// <summary>
        /// Draws the sprite of every visible rally order when the faction has a commander. An
        /// active rally order follows the focus target, or the commander when there is no focus
        /// target; other orders use their stored position. Sprites are drawn at depth 0.2.
        /// </summary>
        private void DrawOrderDecals(int spriteBatchIndex, Faction faction, Army army)
        {
            if (faction.Commander != null)
            {
                for (int i = 0; i < army.Orders.Length; i++)
                {
                    if (army.Orders[i] != null && army.Orders[i].RallyOrderVisible)
                    {
                        Vector3 pos;

                        if (army.Orders[i].RallyOrderActive)
                        {
                            GameplayEntity realTarget = faction.GetFocusTarget(faction.Commander.DrawPosition);
                            if (realTarget != null) {
                                pos = _world.GetWorldPixelPosition(realTarget.DrawPosition);
                            }
                            else {
                                pos = _world.GetWorldPixelPosition(faction.Commander.DrawPosition);
                            }
                        }
                        else
                        {
                            pos = _world.GetWorldPixelPosition(army.Orders[i].OrderPosition);
                        }

                        float scale = 0.75f;
                        Vector2 halfSize = new Vector2(World.TileOffset.X * 2, World.TileOffset.Y * 2) * scale;

                        army.Orders[i].Sprite.Draw(spriteBatchIndex, pos, 0, Color.White, Vector2.One, 0.2f);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds one player's target tile colours for this frame and eases the player's
        /// TileFader toward them. Later layers overwrite earlier ones: buildable territory, farm
        /// plots, build preview and range, cursor structure footprint and connective chain, and
        /// finally flash tiles. Only PlayArea tiles are eased. DrawDecals then draws the Active
        /// tiles in their eased colours.
        /// </summary>
        private void UpdateTileHighlights(float elapsedTime, Player player, Faction faction)
        {
            if (player == null)
            {
                return;
            }
            // An index of -1 makes several cursor branches below return early, which also skips
            // the fade step at the end, so the fader keeps last frame's colours.
            int padIndex = player.GetGamepadIndex();
            if (faction == null) {
                return;
            }
            Army army = faction.Army;

            if (_world.Dimensions != _session.World.Dimensions) {
                return; // paranoid
            }

            // The fader is created on the first update for this player, before UpdateBuildPreview
            // and UpdateRangeHighlights read it by index.
            if (!_tileFaders.ContainsKey(player.ArmyIndex)) {
                _tileFaders.Add(player.ArmyIndex, new TileFader(_world));
            }
            TileFader tileFader = _tileFaders[player.ArmyIndex];

            Dictionary<Point2, Color> destTileColors = new Dictionary<Point2, Color>();
            Color buildableColor = new Color(0f, 1f, 0f, 1f);
            // Territory tiles that are in the play area and buildable get a quarter-strength green
            // scaled by the pulse.
            if (_world.Script.HighlightBuildableTerritory) {
                foreach (Point2 p in _world.Teams[faction.Team].Territory.GetTerritoryList()) {
                    if (_world.IsInPlayArea(p) && _world.BuildableArea[p.X, p.Z]) {
                        destTileColors[p] = buildableColor * 0.25f * GameUtils.RenderPulse(3f);
                    }
                }
            }

            // Around each completed gristmill, every neighbouring farm position without a
            // structure is highlighted over each of the farm's tiles that lie inside the world, in
            // pulsing green.
            if (_world.Script.HighlightFarms) {
                foreach (Structure gristmill in faction.Gristmills) {
                    if (gristmill.BuildComplete) {
                        foreach (Point2 gp in _world.GetNeighboringFarms(_world.GetMineral(gristmill.GridPosition))) {
                            if (_world.GetStructure(gp) == null) {
                                foreach (Point2 farmPos in ArmadaData.DataSet.Active.FarmData.Tiles) {
                                    if (_world.IsInWorld(gp + farmPos)) {
                                        destTileColors[gp + farmPos] = buildableColor * GameUtils.RenderPulse(3f);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Throw down decals of structures next to the cursor
            // If commander is finished initializing...
            //   && that the commander is sheduled to do something
            if (faction.Commander != null
                && faction.Commander.CanIssueOrders()
                && _world.Script.BuildingAllowed
                && faction.ClosestInteractive == null)
            {
                // The cursor preview needs a selected structure, a commander that can issue
                // orders, building allowed by the script, and no interactive entity nearby.
                StructureData structureData = faction.FactionInputController.GetSelectedStructure_VIZ_ONLY();
                if (structureData != null)
                {
                    // If we have land or a structure that can be built to expand territory...
                    if (_world.Teams[faction.Team].Territory.GetTerritoryList().Count > 0
                        || structureData.CanProxy
                        || structureData.Refinery)
                    {
                        // Preview and range shading are shown only when buildable territory is not
                        // already highlighted. Range runs second, so its dark tiles overwrite the
                        // preview's white ones.
                        if (!_world.Script.HighlightBuildableTerritory) {
                            UpdateBuildPreview(player.ArmyIndex, destTileColors);
                            UpdateRangeHighlights(player.ArmyIndex, destTileColors);
                        }

                        Input currentFrameInput = faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY();
                        Input lastFrameInput = faction.FactionInputController.GetLastFrameInput_VIZ_ONLY();

                        // Get the grid position of an overlapped mineral (if there is one)
                        Point2 inputGridPosition = currentFrameInput.GetBuildPosition(faction);

                        if (_world.IsInPlayArea(inputGridPosition))
                        {
                            Structure structureOnMineral = _world.GetStructure(inputGridPosition);
                            Mineral mineral = _world.GetMineral(inputGridPosition);
                            // A mineral with an attached structure type and no structure on it
                            // takes over: the preview switches to that structure type at the
                            // mineral's grid position.
                            if (mineral != null && mineral.GetData().Structure != null && structureOnMineral == null)
                            {
                                /* If we've overlapped a mineral, handle special structure / refinery snapping */
                                structureData = mineral.GetData().Structure.Data;
                                inputGridPosition = mineral.GridPosition;
                                // determine whether we should attempt refinery snap (true if on a mineral with a refinery and if we have the refinery selected (or another structure that %should% be built on a refinery)
                                if (structureData != null && structureData.MustBuildNextToHQ) {
                                    Rectangle bounds = structureData.GetBounds();

                                    // check if we can build next to a refinery...
                                    for (int dx = bounds.X - 1; dx <= bounds.Right + 1 && structureData != null; dx++) {
                                        for (int dz = bounds.Y - 1; dz <= bounds.Bottom + 1 && structureData != null; dz++) {
                                            Point2 check = new Point2(inputGridPosition.X + dx, inputGridPosition.Z + dz);

                                            if (_world.IsInWorld(check)) {
                                                Mineral refineryMineral = _world.GetMineral(check);
                                                if (refineryMineral != null && refineryMineral.GetData().Structure != null && refineryMineral.GetData().Structure.Data.Refinery) {
                                                    Structure refinery = _world.GetStructure(check);

                                                    if (refinery == null) {
                                                        // We've found a refinery! :D
                                                        inputGridPosition = refineryMineral.GridPosition;
                                                        structureData = refineryMineral.GetData().Structure.Data;
                                                    } else if (refinery.Faction != faction) {
                                                        structureData = null;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }


                                if (structureData != null && !_session.Rules.HideHud)
                                {
                                    // This evaluation is skipped while the HUD is hidden, so no
                                    // footprint colours are added then.
                                    int response = army.CanBuild(structureData, inputGridPosition);

                                    // While the position we are building on is valid for the selected structure...
                                    if (response.HasOnly(Army.BuildResponse.BuildQueueFull | Army.BuildResponse.Queue | Army.BuildResponse.Valid))
                                    {
                                        // A change in the build response restarts the fade so the
                                        // new state is noticeable.
                                        if (response != tileFader.LastBuildResponse)
                                        {
                                            tileFader.TileFade = 1;
                                        }
                                        tileFader.LastBuildResponse = response;

                                        // Holds off red flashes for 0.1 seconds while the position
                                        // stays valid.
                                        _flashTilesTimer = 0.1f;

                                        Color color = new Color(0.0f, 1.0f, 0.0f, 1.0f);
                                        Color colorResponse = color;
                                        // A full build queue is shown in yellow; otherwise the
                                        // footprint is green, at half strength either way.
                                        if ((response & (int)Army.BuildResponse.BuildQueueFull) != 0)
                                        {
                                            colorResponse = Color.Yellow;
                                        }

                                        // Apply decals for the tiles that this structure will overlap if it's built in the cursor's position
                                        if (!structureData.Refinery)
                                        {
                                            // no need to highlight refineries, as lighting effects handle this
                                            foreach (Point2 off in structureData.Tiles)
                                            {
                                                destTileColors[inputGridPosition + off] = colorResponse * 0.5f;
                                            }
                                        }
                                    }
                                }
                            }
                            else if (structureData != null)
                            {
                                // If we've got something other than a mineral under the cursor...
                                if ((army.CanBuild(structureData, inputGridPosition) & (int)Army.BuildResponse.Valid) == 0)
                                {
                                    if (padIndex == -1)
                                    {
                                        return;
                                    }

                                    // If we wanted to build there but it wasn't valid, flash all the tiles red
                                    if (_flashTilesTimer <= 0.0f
                                        && currentFrameInput.GetAction(Input.ActionType.eBuildStructure) == true
                                        && lastFrameInput.GetAction(Input.ActionType.eBuildStructure) == false)
                                    {
                                        // Rejections for NotAllowed, OutsideTerritory,
                                        // MustBuildNextToHQ or NeedFood flash the footprint for
                                        // 0.25 seconds; other failures show it green at 75% for
                                        // the same time.
                                        if ((army.CanBuild(structureData, inputGridPosition) & (int)(Army.BuildResponse.NotAllowed | Army.BuildResponse.OutsideTerritory | Army.BuildResponse.MustBuildNextToHQ | Army.BuildResponse.NeedFood)) != 0)
                                        {
                                            _flashTilesTimer = 0.25f;
                                            _flashTiles.Clear();

                                            foreach (Point2 off in structureData.Tiles)
                                            {
                                                if (_world.IsInWorld(inputGridPosition + off))
                                                {
                                                    _flashTiles.Add(inputGridPosition + off);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            _flashTilesTimer = 0.25f;
                                            foreach (Point2 off in structureData.Tiles)
                                            {
                                                if (_world.IsInWorld(inputGridPosition + off))
                                                {
                                                    destTileColors[inputGridPosition + off] = Color.Green * 0.75f;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (padIndex == -1)
                                    {
                                        return;
                                    }

                                    Color color;
                                    // On a valid position, a fresh press shows the footprint green
                                    // at 75%. Otherwise it is a faint white pulse of 0.35 *
                                    // GetFade(TileFade), which is 0.35 * 0.5875, about 0.21, right
                                    // after a fade restart.
                                    if (currentFrameInput.GetAction(Input.ActionType.eBuildStructure) == true
                                        && lastFrameInput.GetAction(Input.ActionType.eBuildStructure) == false)
                                    {
                                        color = Color.Green * 0.75f;
                                    }
                                    else
                                    {
                                        color = Color.White * (0.35f * GetFade(tileFader.TileFade));
                                    }
                                    _flashTilesTimer = 0.1f;

                                    foreach (Point2 off in structureData.Tiles)
                                    {
                                        destTileColors[inputGridPosition + off] = color;
                                    }
                                }


                                // Connective structures show where they can expand with a chain color
                                if (structureData.Connective)
                                {
                                    foreach (Structure friendlyStructure in _session.World.EntityStructures)
                                    {
                                        if (friendlyStructure.TeamIndex == faction.Team
                                            && friendlyStructure.BuildComplete)
                                        {
                                            Rectangle curBounds = friendlyStructure.GetData().GetBounds();

                                            for (int x = friendlyStructure.GridPosition.X + curBounds.Left; x <= friendlyStructure.GridPosition.X + curBounds.Right; x++)
                                            {
                                                Point2 pos = new Point2(x, friendlyStructure.GridPosition.Z + curBounds.Top - 1);
                                                if (army.CanBuild(structureData, pos).HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.BuildQueueFull | Army.BuildResponse.Queue))
                                                {
                                                    destTileColors[pos] = buildableColor * 0.5f;
                                                }
                                                pos = new Point2(x, friendlyStructure.GridPosition.Z + curBounds.Bottom + 1);
                                                if (army.CanBuild(structureData, pos).HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.BuildQueueFull | Army.BuildResponse.Queue))
                                                {
                                                    destTileColors[pos] = buildableColor * 0.5f;
                                                }
                                            }

                                            for (int z = friendlyStructure.GridPosition.Z + curBounds.Top; z <= friendlyStructure.GridPosition.Z + curBounds.Bottom; z++)
                                            {
                                                Point2 pos = new Point2(friendlyStructure.GridPosition.X + curBounds.Left - 1, z);
                                                if (army.CanBuild(structureData, pos).HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.BuildQueueFull | Army.BuildResponse.Queue))
                                                {
                                                    destTileColors[pos] = buildableColor * 0.5f;
                                                }
                                                pos = new Point2(friendlyStructure.GridPosition.X + curBounds.Right + 1, z);
                                                if (army.CanBuild(structureData, pos).HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.BuildQueueFull | Army.BuildResponse.Queue))
                                                {
                                                    destTileColors[pos] = buildableColor * 0.5f;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Handle update / flashes of the decals if there are any going on
            if (_flashTilesTimer > 0.0f)
            {
                _flashTilesTimer -= elapsedTime;
                if (_flashTilesTimer <= 0.0f)
                {
                    _flashTilesTimer = 0.0f;
                    _flashTiles.Clear();
                }

                foreach (Point2 flashTile in _flashTiles)
                {
                    destTileColors[flashTile] = GUIManager.CalloutTextColor;
                }
            }
            
            // Update tile fading.
            // decals come and go too quickly (due to score changes and sound?) to just add and remove old decals. Especially if you then blur them.
            if (tileFader != null && faction.Commander != null) {
                // Moving the commander to a new tile restarts the fade at 1.
                if (tileFader.LastCommanderTile != faction.Commander.GridPosition) {
                    tileFader.TileFade = 1f;
                    tileFader.LastCommanderTile = faction.Commander.GridPosition;
                }

                if (tileFader.TileFade > 0.0f) {
                    // Falls by 0.02 per update and is clamped at zero, so a full fade from 1 takes
                    // 50 updates.
                    tileFader.TileFade -= 0.02f;
                    if (tileFader.TileFade < 0.0f) {
                        tileFader.TileFade = 0.0f;
                    }
                }

                tileFader.Active.Clear();
                Point2 pos = Point2.Zero;
                for (int sx = _world.PlayArea.X; sx < _world.PlayArea.Right; sx++) {
                    pos.X = sx;
                    for (int sz = _world.PlayArea.Y; sz < _world.PlayArea.Bottom; sz++) {
                        pos.Z = sz;
                        // Play area tiles with no target this frame ease toward transparent, so
                        // old highlights fade out instead of vanishing at once.
                        Color destTileColor = Color.Transparent;
                        destTileColors.TryGetValue(pos, out destTileColor);
                        Color tileColor = tileFader.TileColor[sx, sz];
                        if (destTileColor != tileColor) {
                            // Moves 15% of the way to the target each update. A tile at alpha 0
                            // with a target alpha of 128 reaches about 19 after one step.
                            tileColor = Color.Lerp(tileColor, destTileColor, 0.15f);
                            tileFader.TileColor[sx, sz] = tileColor;
                        }
                        // Only tiles with visible alpha are listed, so DrawDecals skips fully
                        // faded tiles.
                        if (tileColor.A > 0) {
                            tileFader.Active.Add(pos);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps TileFade onto a narrow brightness range: 0.175 * sin(t * pi - pi / 2) / 2 + 0.5. It
        /// gives 0.4125 at t = 0, 0.5 at t = 0.5 and 0.5875 at t = 1.
        /// </summary>
        private float GetFade(float tileFade) {
            return 0.175f * (float)Math.Sin(tileFade * Math.PI - Math.PI/2) / 2 + 0.5f;
        }

        /// <summary>
        /// Given a playerIndex, copy the first build preview onto destColors (probably want to call clear before doing this)
        /// </summary>
        /// <param name="playerIndex"></param>
        /// <param name="destColors"></param>
        private void UpdateBuildPreview(int playerIndex, Dictionary<Point2, Color> destColors) {
            // The fader for this index must already exist; UpdateTileHighlights creates it before
            // calling here.
            Faction faction = _session.World.Factions[playerIndex];

            if (faction == null || faction.Commander == null) {
                return;
            }

            // cache points so we don't always regenerate
            Point2 Up = new Point2(0, -1);
            Point2 Down = new Point2(0, 1);
            Point2 Right = new Point2(1, 0);
            Point2 Left = new Point2(-1, 0);
            Point2 pos = Point2.Zero;

            TileFader tileFader = _tileFaders[playerIndex];

            // Covers a 9 by 9 square centred on the commander's draw position. Tiles are kept only
            // when they are in the world, are not water, wall, ramp or cliff, and hold no
            // structure, mineral or movement-blocking entity.
            for (int i = -4; i <= 4; i++) {
                for (int j = -4; j <= 4; j++) {
                    // build our point
                    pos = new Point2(faction.Commander.DrawPosition) + new Point2(i, j);
                    if (_world.IsInWorld(pos)) {
                        TerrainData terrainData = _world.GetTerrainData(pos.X, pos.Z);
                        if (terrainData != null && !terrainData.Water && !terrainData.Wall && terrainData.Ramp == null && terrainData.Cliff == null) {
                            bool structures = true;

                            foreach (DrawableEntity entity in _world.GetEntitiesAtGridPosition(pos)) {
                                if (entity is Structure || entity is Mineral || (entity is GameplayEntity && (entity as GameplayEntity).BlockMovement())) {
                                    structures = false;
                                    break;
                                }
                            }
                            if (structures) {
                                // Brightness falls off linearly with tile distance over 4 tiles:
                                // distance 0 gives 1, distance 2 gives 0.5, and 4 or more gives 0.
                                // At distance 2 with TileFade 1 the alpha factor is 0.5 * 0.175 *
                                // 0.5875, about 0.051.
                                float range = 1f - (float) FInt.Min(1, Point2.TileDistance(pos, faction.Commander.GridPosition) / 4);
                                destColors[pos] = Color.White * (range * 0.175f + 0) * GetFade(tileFader.TileFade);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Darkens the attack range around where the selected structure would go. The centre is the
        /// commander's tile, or the mineral's tile when an unbuilt mineral has a structure type,
        /// and it snaps to a nearby unbuilt refinery the same way the cursor preview does. Tiles
        /// are shaded only when the build response has BuildQueueFull or Queue set and the
        /// structure has an attack behaviour with a positive range.
        /// </summary>
        private void UpdateRangeHighlights(int playerIndex, Dictionary<Point2, Color> destTileColors)
        {
            Army army = _world.Factions[playerIndex].Army;
            Faction faction = _session.World.Factions[playerIndex];

            if (faction != null && faction.Commander != null) {
                StructureData structureData = null;
                Point2 inputGridPosition = new Point2(faction.Commander.DrawPosition);

                Mineral mineral = _world.GetMineral(inputGridPosition);
                Structure structureOnMineral = _world.GetStructure(inputGridPosition);

                if (mineral != null && mineral.GetData().Structure != null && structureOnMineral == null) {
                    /* If we've overlapped a mineral, handle special structure / refinery snapping */
                    structureData = mineral.GetData().Structure.Data;
                    inputGridPosition = mineral.GridPosition;
                } else {
                    structureData = faction.FactionInputController.GetSelectedStructure_VIZ_ONLY(); 
                }

                if (structureData != null && structureData.MustBuildNextToHQ) {
                    Rectangle bounds = structureData.GetBounds();
                    for (int dx = bounds.X - 1; dx <= bounds.Right + 1; dx++) {
                        for (int dz = bounds.Y - 1; dz <= bounds.Bottom + 1; dz++) {
                            Point2 check = new Point2(inputGridPosition.X + dx, inputGridPosition.Z + dz);

                            if (_world.IsInWorld(check)) {
                                Mineral refineryMineral = _world.GetMineral(check);
                                if (refineryMineral != null && refineryMineral.GetData().Structure != null && refineryMineral.GetData().Structure.Data.Refinery) {
                                    Structure refinery = _world.GetStructure(check);

                                    if (refinery == null) {
                                        // We've found a refinery! :D
                                        inputGridPosition = refineryMineral.GridPosition;
                                        structureData = refineryMineral.GetData().Structure.Data;
                                    }
                                }
                            }
                        }
                    }
                }

                if (structureData != null) {
                    int response = army.CanBuild(structureData, inputGridPosition);

                    if ((response & (int)(Army.BuildResponse.BuildQueueFull | Army.BuildResponse.Queue)) != 0) {
                        BehaviorDataAttack attackData = structureData.GetBehavior<BehaviorDataAttack>();

                        if (attackData != null)
                        {
                            FInt dist = attackData.Weapon.Data.AttackRange;
                            if (dist > 0)
                            {
                                TileFader tileFader = _tileFaders[playerIndex];
                            Point2 p = Point2.Zero;
                            // Visits the offsets JaggedRadiusLoop yields for radius (int)dist
                            // around the centre. Tiles in the world are tinted black at 40% unless
                            // their terrain has a ramp or cliff; tiles without terrain data are
                            // tinted too.
                            ArmadaData.Utils.JaggedRadiusLoop(Point2.Zero, (int)dist, delegate (int i, int j) {
                                    p.Set(i + inputGridPosition.X, j + inputGridPosition.Z);
                                    if (_world.IsInWorld(p)) {
                                        TerrainData td = _world.GetTerrainData(p.X, p.Z);
                                        if (td == null || (td.Ramp == null && td.Cliff == null)) {
                                            destTileColors[p] = Color.Black * 0.4f;
                                        }
                                    }
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a texture centred on a tile's centre, at that tile's elevation unless useElevation
        /// is false. Tiles outside the world and destinations that IsOnScreen rejects are skipped.
        /// </summary>
        public void DrawHighlight(int spriteBatchIndex, Point2 pos, Color color, Texture2D tex, float scale = 1.0f, bool useElevation = true, int elevation = 0)
        {
            if (_world.IsInWorld(pos))
            {
                if (useElevation) {
                    elevation = _world.GetElevation(pos.X, pos.Z);
                }
                // The half-tile offsets place the sprite on the tile centre. The origin of half
                // the texture size in the draw call below then centres the texture on that point.
                FPoint fpos = new FPoint(pos.X + FIntConst.OneHalf, elevation, pos.Z + FIntConst.OneHalf);

                Vector3 p = _world.GetWorldPixelPosition(fpos);
                Vector2 s = new Vector2(tex.Width, tex.Height) * scale;
                Rectangle destRect = new Rectangle((int)p.X, (int)p.Z, (int)s.X, (int)s.Y);
                if (_world.IsOnScreen(destRect))
                {
                    Singleton<SpriteRenderer>.Use.Draw(spriteBatchIndex, tex, destRect, new Rectangle(0, 0, tex.Width, tex.Height), color, 0, new Vector2(tex.Width, tex.Height) / 2, SpriteEffects.None, 0);
                }
            }
        }

        /// <summary>
        /// Like DrawHighlight but always uses the open tile highlight texture and has no on-screen
        /// check, so off-screen tiles are still drawn.
        /// </summary>
        public void DrawDottedTileHighlight(int spriteBatchIndex, Point2 pos, Color color, float scale = 1.0f, bool useElevation = true, int elevation = 0)
        {
            if (_world.IsInWorld(pos))
            {
                if (useElevation) {
                    elevation = _world.GetElevation(pos.X, pos.Z);
                }
                FPoint fpos = new FPoint(pos.X + FIntConst.OneHalf, elevation, pos.Z + FIntConst.OneHalf);

                Vector3 p = _world.GetWorldPixelPosition(fpos);
                Texture2D tex = TextureManager.GetTexture("ui/world/tile_highlight_open");
                Vector2 s = new Vector2(tex.Width, tex.Height) * scale;
                Rectangle destRect = new Rectangle((int)p.X, (int)p.Z, (int)s.X, (int)s.Y);
                Singleton<SpriteRenderer>.Use.Draw(spriteBatchIndex, tex, destRect, new Rectangle(0, 0, tex.Width, tex.Height), color, 0, new Vector2(tex.Width, tex.Height) / 2, SpriteEffects.None, 0);
            }
        }

        /// <summary>
        /// Decor must be registered here to be found by CollectDecor; unregistered decor is never
        /// collected or drawn by PrepDraw.
        /// </summary>
        public void AddToQuadTree(DecorRenderer ent)
        {
            _renderQuadTree.Insert(ent);
        }
        public void RemoveFromQuadTree(DecorRenderer ent)
        {
            _renderQuadTree.Remove(ent);
        }

        /// <summary>
        /// Updates renderers of drawable non-decor entities and of every ghost entity that has a
        /// renderer. PrepDraw calls it on the calling thread before starting the entity tasks.
        /// </summary>
        private void UpdateEntityRenderers(float elapsedTime)
        {
            foreach (DrawableEntity e in _world.EntityNonDecor)
            {
                if (e.ShouldDraw() 
                    && e.Renderer != null)
                {
                    e.Renderer.Update(elapsedTime);
                }
            }
            foreach (var e in _world.GhostEntities)
            {
                if (e.Renderer != null)
                {
                    e.Renderer.Update(elapsedTime);
                }
            }
        }

        /// <summary>
        /// Runs inside PrepDraw's entity tasks, once per camera team. Entities are drawn when
        /// visible to the team, temporarily visible, or minerals, which are drawn regardless. Ghost
        /// entities are drawn when they have billboards. Team ghost structures are drawn only when
        /// their parent is gone or not visible to the team, with a structure or mineral ghost
        /// decal.
        /// </summary>
        private void DrawEntities(Team team)
        {
            foreach (DrawableEntity e in _world.EntityNonDecor)
            {
                if (e.ShouldDraw() && e.Renderer != null)
                {
                    if (e.IsVisible(team) || (e.Renderer as EntityCoreRenderer).IsTempVisible() || e is Mineral)
                    {
                        e.Renderer.Draw(team);
                        e.Renderer.DrawDecal(team);
                    }
                }
            }
            foreach (var e in _world.GhostEntities)
            {
                if (e.Renderer != null)
                {
                    GameplayEntity entity = e;
                    if (entity != null && entity.Renderer != null && entity.SpriteBillboards.Count != 0)
                    {
                        e.Renderer.DrawGhost(team);
                    }
                }
            }
            if (team != null)
            {
                foreach (var e in team.GhostStructures.Values)
                {
                    if (e.Renderer != null)
                    {
                        GameplayEntity entity = e;
                        if (entity != null && entity.Renderer != null && entity.Sprites.Count != 0)
                        {
                            GameplayEntity parent = e.GhostParent.Get(_world);
                            // A ghost is shown in place of its parent only while the parent itself
                            // cannot be seen by this team.
                            if (parent == null || !parent.IsVisible(team))
                            {
                                e.Renderer.DrawGhost(team);

                                if (entity is Structure)
                                {
                                    (entity.Renderer as StructureRenderer).DrawDecal(team);
                                }
                                else if (entity is Mineral)
                                {
                                    (entity.Renderer as MineralRenderer).DrawGhostDecal(team);
                                }
                            }
                        }
   
                    }
                }
            }
        }

        /// <summary>
        /// Updates the dialogs
        /// </summary>
        public void DrawHud(Camera camera, bool observer, float elapsedTime)
        {
            // Updates every world dialog with the elapsed time; the camera and observer arguments
            // are not used.
            foreach (var d in _world.EntityDialog)
            {
                d.Update(elapsedTime);
            }
        }
    }
}

/*
 * Builds the world's ground image each frame as three world-sized layers: terrain, water
 * reflection and atmosphere. Draw tiles the base elevation layer, then paints each higher layer,
 * terrain type, ramp, shoreline and water region through a blurred per-tile mask built by DrawMask
 * and applied by DrawTerrainRegion. Slopes, weather colour shifts and bridges are then added in
 * that order, and the atmosphere layer is drawn last. Init must run first: it stores the world
 * that LoadContent needs to size the render targets, and LoadContent rebuilds them on every
 * content reload. The two temp targets are scratch space, used first for masks and later for
 * colour-shift ping-pong.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics.WorldRenderers
{
  public class TerrainRenderer
  {
    /// <summary>
    /// Source of dimensions, elevations, per-tile terrain data, weather and structures; set once in
    /// Init.
    /// </summary>
    private World _world;

    /// <summary>
    /// Depth read-write state is used for the slope sprites; the read-only state is created here
    /// but not used by the code in this class.
    /// </summary>
    protected DepthStencilState _depthReadWrite;
    protected DepthStencilState _depthReadOnly;

    /// <summary>
    /// Public outputs of Draw, all sized to the world's pixel resolution; the reflection target
    /// ends the frame with bridge shapes cut out of its alpha.
    /// </summary>
    public RenderTarget2D TerrainTarget;
    public RenderTarget2D ReflectionTarget;
    public RenderTarget2D AtmosphereTarget;

    /// <summary>
    /// Scratch targets: the mask and blur pair for DrawMaskedTerrainRegion, then the ping-pong pair
    /// for weather colour shifts.
    /// </summary>
    private RenderTarget2D _tempTarget1;
    private RenderTarget2D _tempTarget2;

    /// <summary>
    /// Colour channels take the per-channel maximum while alpha adds (default Add with One/One), so
    /// overlapping white mask sprites saturate rather than darken or stack colour.
    /// </summary>
    private BlendState _allWhiteBlend;

    public void Init(World world, ContentManager content)
    {
      // _world must be set before LoadContent runs, because LoadContent reads _world.Dimensions.
      DebugTools.Assert(world != null, "TerrainRenderer.Init passed null!");
      _world = world;

      GameWrapper.OnLoadContent.Listen(LoadContent);
      // Called directly so the targets exist immediately; the listener above handles later
      // reloads.
      LoadContent(this, content);

      _depthReadWrite = new DepthStencilState { StencilEnable = false };
      _depthReadOnly = new DepthStencilState { DepthBufferWriteEnable = false, StencilEnable = false };

      _allWhiteBlend = new BlendState
      {
        ColorBlendFunction = BlendFunction.Max,
        ColorSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.One,
        AlphaSourceBlend = Blend.One,
        AlphaDestinationBlend = Blend.One
      };
    }

    /// <summary>
    /// Creates five identical world-sized Color targets with no depth buffer and PreserveContents,
    /// so their contents survive target switches within a frame.
    /// </summary>
    public void LoadContent(object sender, ContentManager content)
    {
      // The five targets are always created together, so a non-null TerrainTarget is taken to mean
      // all five exist and must be released before being recreated.
      if (TerrainTarget != null)
      {
        TerrainTarget.Dispose();
        ReflectionTarget.Dispose();
        AtmosphereTarget.Dispose();
        _tempTarget1.Dispose();
        _tempTarget2.Dispose();
      }

      GraphicsManager.SplatterEffect.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());
      GraphicsManager.AlphaTestEffect.SetParameter("TexelOffset", GraphicsManager.GetTexelOffset());

      // All targets share this size, which lets every full-target draw in Draw use TerrainTarget's
      // width and height as its rectangle.
      Point worldPixelSize = WorldRenderer.GetWorldResolution(_world.Dimensions);

      GraphicsManager.AlphaTestEffect.SetParameter("WorldSize", worldPixelSize.ToVector2());

      TerrainTarget = new RenderTarget2D(
        GraphicsManager.Device,
        worldPixelSize.X,
        worldPixelSize.Y,
        false,
        SurfaceFormat.Color,
        DepthFormat.None,
        0,
        RenderTargetUsage.PreserveContents
        );
      TerrainTarget.Name = "TerrainRenderer_TerrainTarget";

      ReflectionTarget = new RenderTarget2D(
        GraphicsManager.Device,
        worldPixelSize.X,
        worldPixelSize.Y,
        false,
        SurfaceFormat.Color,
        DepthFormat.None,
        0,
        RenderTargetUsage.PreserveContents
        );
      ReflectionTarget.Name = "TerrainRenderer_ReflectionTarget";

      AtmosphereTarget = new RenderTarget2D(
        GraphicsManager.Device,
        worldPixelSize.X,
        worldPixelSize.Y,
        false,
        SurfaceFormat.Color,
        DepthFormat.None,
        0,
        RenderTargetUsage.PreserveContents
        );
      AtmosphereTarget.Name = "TerrainRenderer_AtmosphereTarget";

      _tempTarget1 = new RenderTarget2D(
        GraphicsManager.Device,
        worldPixelSize.X,
        worldPixelSize.Y,
        false,
        SurfaceFormat.Color,
        DepthFormat.None,
        0,
        RenderTargetUsage.PreserveContents
        );
      _tempTarget1.Name = "TerrainRenderer_tempTarget1";

      _tempTarget2 = new RenderTarget2D(
        GraphicsManager.Device,
        worldPixelSize.X,
        worldPixelSize.Y,
        false,
        SurfaceFormat.Color,
        DepthFormat.None,
        0,
        RenderTargetUsage.PreserveContents
        );
      _tempTarget2.Name = "TerrainRenderer_tempTarget2";
    }

    /// <summary>
    /// Unsubscribes first so a content reload cannot recreate targets after disposal; nulling each
    /// field makes a repeated Dispose harmless.
    /// </summary>
    public void Dispose()
    {
      GameWrapper.OnLoadContent.StopListening(LoadContent);

      if (TerrainTarget != null)
      {
        TerrainTarget.Dispose();
        TerrainTarget = null;
      }
      if (ReflectionTarget != null)
      {
        ReflectionTarget.Dispose();
        ReflectionTarget = null;
      }
      if (AtmosphereTarget != null)
      {
        AtmosphereTarget.Dispose();
        AtmosphereTarget = null;
      }
      if (_tempTarget1 != null)
      {
        _tempTarget1.Dispose();
        _tempTarget1 = null;
      }
      if (_tempTarget2 != null)
      {
        _tempTarget2.Dispose();
        _tempTarget2 = null;
      }
    }

    public void Draw()
    {
      // TerrainTarget is cleared and rebuilt from scratch each frame, so order of the draws below
      // decides what lies on top.
      GraphicsManager.SetRenderTarget(TerrainTarget);
      GraphicsManager.Clear(Color.Transparent);

      // Draw all elevation layers
      for (int z = 0; z < _world.ElevationLayers.Count; z++)
      {
        TerrainLayerData data = _world.ElevationLayers[z].Data;
        // Layer 0 covers the whole target unmasked as the base; the others are masked by
        // elevation.
        if (z == 0)
        {
          GraphicsManager.Begin();
          DebugTools.Assert(!data.Textures.Any(t => t.Get().Texture.IsDisposed), "texture disposed");
          DrawTerrainLayer(new Rectangle(0, 0, TerrainTarget.Width, TerrainTarget.Height), Color.White, data.Textures);
          GraphicsManager.End();
        }
        else
        {
          // Layer z covers tiles with elevation above 2z-1, so each layer spans two elevation
          // steps: z=1 needs elevation above 1, z=2 above 3.
          DrawMaskedTerrainRegion(data, (x, y) => _world.GetElevation(x, y) > (z - 1) * 2 + 1);
        }
      }

      // Draw other terrain types
      IOrderedEnumerable<TerrainLayerData> generalTerrainTypes = ArmadaData.DataSet.Active.GetAllData<TerrainLayerData>().Where(l => !l.Reflective && l.Elevation == -1).OrderBy(l => l.Layer);
      // Non-reflective types with Elevation -1 are drawn in ascending Layer order, so a higher
      // Layer paints over a lower one; ramp and water entries skip the generic per-type mask here.
      foreach (TerrainLayerData terrain in generalTerrainTypes)
      {
        if (terrain.Ramp)
          continue;
        if (terrain.Water)
          continue;

        DrawMaskedTerrainRegion(terrain);
      }

      // IsRamp widens the ramp mask onto flat neighbours at the foot of a ramp; the shoreline is
      // painted onto the terrain under every water or bridge tile.
      DrawMaskedTerrainRegion(_world.TerrainRamp.Data, IsRamp);
      DrawMaskedTerrainRegion(_world.TerrainShoreline.Data, (x, y) => IsTerrainType(x, y, td => td.Water || td.Bridge));

      // Water goes to its own target so it can be composited onto the terrain and also kept
      // separately.
      GraphicsManager.SetRenderTarget(ReflectionTarget);
      GraphicsManager.Clear(Color.Transparent);

      DrawMaskedTerrainRegion(_world.TerrainShallowWater.Data, (x, y) => IsTerrainType(x, y, td => td.Water || td.Bridge));
      DrawMaskedTerrainRegion(_world.TerrainMediumWater.Data, (x, y) => IsTerrainType(x, y, td => td.Water || td.Bridge));

      // Deep water uses a narrower mask: only water tiles with no land anywhere in their 3x3
      // neighbourhood.
      DrawMaskedTerrainRegion(_world.TerrainDeepWater.Data, IsDeepWater);

      // The water layer is alpha-blended over the shoreline already in TerrainTarget.
      GraphicsManager.SetRenderTarget(TerrainTarget);
      GraphicsManager.Begin(blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp);
      GraphicsManager.Draw(ReflectionTarget, new Rectangle(0, 0, TerrainTarget.Width, TerrainTarget.Height), new Rectangle(0, 0, TerrainTarget.Width, TerrainTarget.Height), Color.White);
      GraphicsManager.End();

      // Slopes use sprite layer 0 with depth writes, each sprite carrying the depth value computed
      // in DrawSlopes.
      SpriteRenderer.Use.Begin(0, depthStencilState: _depthReadWrite);
      DrawSlopes();
      SpriteRenderer.Use.End(0);

      // Colour shifts run only when at least one has positive power; otherwise TerrainTarget is
      // left untouched.
      if (_world.Weather.Data.TerrainColorShifts.Count > 0)
      {
        if (_world.Weather.Data.TerrainColorShifts.Any(t => t.Power > 0f))
        {
          // Ping-pong: pass z reads renderTargets[z%2] and writes renderTargets[(z+1)%2]; with one
          // shift, the terrain is copied to temp1, the pass writes temp2, and Count%2 = 1 selects
          // temp2 as the result.
          RenderTarget2D[] renderTargets = { _tempTarget1, _tempTarget2 };

          GraphicsManager.SetRenderTarget(renderTargets[0]);
          GraphicsManager.Begin(blendState: BlendState.Opaque, samplerState: SamplerState.PointClamp);
          GraphicsManager.Draw(TerrainTarget, new Rectangle(0, 0, TerrainTarget.Width, TerrainTarget.Height), Color.White);
          GraphicsManager.End();

          for (int z = 0; z < _world.Weather.Data.TerrainColorShifts.Count; z++)
          {
            WeatherData.TerrainColorShift shift = _world.Weather.Data.TerrainColorShifts[z];

            GraphicsManager.SetRenderTarget(renderTargets[(z + 1) % 2]);

            GraphicsManager.HslOverlayShader.SetParameter("OverlayPower", shift.Power);
            GraphicsManager.HslOverlayShader.SetParameter("OverlayThreshold", shift.Threshold);
            GraphicsManager.HslOverlayShader.SetParameter("OverlayTexture", shift.NoiseTexture.Get().Texture);

            // Saturation and value shifts are remapped from the -1..1 range to 0..1 to fit a
            // colour channel: -1 becomes 0, 0 becomes 0.5, 1 becomes 1; hue is passed as is.
            Color overlayColor = new Color(shift.HueShift, (shift.Saturation + 1f) / 2f, (shift.Value + 1f) / 2f, 1f);

            GraphicsManager.Begin(blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp, effect: GraphicsManager.HslOverlayShader);
            GraphicsManager.Draw(renderTargets[z % 2], new Rectangle(0, 0, TerrainTarget.Width, TerrainTarget.Height), overlayColor);
            GraphicsManager.End();
          }

          GraphicsManager.SetRenderTarget(TerrainTarget);
          GraphicsManager.Begin(blendState: BlendState.Opaque, samplerState: SamplerState.PointClamp);
          // Copies the last pass back opaquely, replacing TerrainTarget with the shifted image.
          GraphicsManager.Draw(renderTargets[_world.Weather.Data.TerrainColorShifts.Count % 2], new Rectangle(0, 0, TerrainTarget.Width, TerrainTarget.Height), Color.White);
          GraphicsManager.End();
        }
      }

      // Colour source Zero with destination One keeps the reflection colour, while ReverseSubtract
      // on alpha removes the bridge's alpha from it, cutting bridge shapes out of the reflection;
      // this runs after the reflection was composited, so only later readers of ReflectionTarget
      // see the cut.
      GraphicsManager.SetRenderTarget(ReflectionTarget);
      GraphicsManager.Begin(blendState: new BlendState
      {
        AlphaBlendFunction = BlendFunction.ReverseSubtract,
        ColorSourceBlend = Blend.Zero,
        AlphaSourceBlend = Blend.One,
        ColorDestinationBlend = Blend.One,
        AlphaDestinationBlend = Blend.One,
      }, samplerState: SamplerState.PointClamp, depthStencilState: DepthStencilState.None, rasterizerState: RasterizerState.CullNone, effect: GraphicsManager.AlphaTestEffect);
      DrawBridges();
      GraphicsManager.End();

      // The same bridges are then drawn normally on top of the terrain.
      GraphicsManager.SetRenderTarget(TerrainTarget);
      GraphicsManager.Begin(blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp, depthStencilState: DepthStencilState.Default, rasterizerState: RasterizerState.CullNone);
      DrawBridges();
      GraphicsManager.End();

      // The atmosphere layer is a wrapped noise texture tinted by the weather's sun-ray colour,
      // plus a very faint dust sprite per structure.
      GraphicsManager.SetRenderTarget(AtmosphereTarget);
      GraphicsManager.Clear(Color.Transparent);
      GraphicsManager.Begin(blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointWrap, rasterizerState: RasterizerState.CullNone);
      Color atmosphereColor = _world.Weather.Data.SunRayColor.Get();
      GraphicsManager.Draw(
        TextureManager.GetTexture("noise/moisturebase"),
        new Rectangle(0, 0, AtmosphereTarget.Width, AtmosphereTarget.Height),
        atmosphereColor
        );

      foreach (Structure structure in _world.EntityStructures)
      {
        Vector3 structurePosition = _world.GetWorldPixelPosition(structure.WorldPosition);
        Texture2D dust = TextureManager.GetTexture("skyboxes/dust");
        // The dust is centred on the structure's pixel position, pushed 200 pixels down, and
        // tinted at 1% strength of a dark orange.
        GraphicsManager.Draw(
          dust,
          new Rectangle((int)structurePosition.X - dust.Width / 2, (int)structurePosition.Y - dust.Height / 2 + 200, dust.Width, dust.Height),
          new Color(0.5f, 0.025f, 0f, 1f) * 0.01f
          );
      }

      GraphicsManager.End();
    }

    /// <summary>
    /// Tiles the rectangle in columns as wide as the first texture, stepping down by each drawn
    /// texture's height; Draw passes origin 0,0, so each column restarts at the top.
    /// </summary>
    private void DrawTerrainLayer(Rectangle drawRect, Color color, List<DataTexture> textures)
    {
      for (Point2 tile = new Point2(drawRect.X, drawRect.Y);
        tile.X < drawRect.Right;
        tile = new Point2(tile.X + textures[0].Get().Texture.Width, drawRect.Y - drawRect.Y % textures[0].Get().Texture.Height) )
      {
        while (tile.Z < drawRect.Bottom)
        {
          // Make sure neighboring textures align perfectly
          int textureIndex = (tile.X / 3 * 433 + tile.Z / 3 * 7497) % textures.Count;
          Texture2D texture = textures[textureIndex].Get().Texture;

          Rectangle destination = new Rectangle(tile.X, tile.Z, texture.Width, texture.Height);
          GraphicsManager.Draw(
            texture,
            destination,
            new Rectangle(0, 0, texture.Width, texture.Height),
            color
            );

          tile += new Point2(drawRect.X - drawRect.X % texture.Width, texture.Height);
        }
      }
    }

    /// <summary>
    /// Same tiling as the list overload, but over plain textures.
    /// </summary>
    private void DrawTerrainLayer(Rectangle drawRect, Color color, Texture2D[] textures)
    {
      for (Point2 tile = new Point2(drawRect.X, drawRect.Y);
        tile.X < drawRect.Right;
        tile = new Point2(tile.X + textures[0].Width, drawRect.Y - drawRect.Y % textures[0].Height))
      {
        while (tile.Z < drawRect.Bottom)
        {
          // Make sure neighboring textures align perfectly
          int textureIndex = (tile.X / 3 * 433 + tile.Z / 3 * 7497) % textures.Length;

          Rectangle destination = new Rectangle(tile.X, tile.Z, textures[textureIndex].Width, textures[textureIndex].Height);
          GraphicsManager.Draw(
            textures[textureIndex],
            destination,
            new Rectangle(0, 0, textures[textureIndex].Width, textures[textureIndex].Height),
            color
            );

          tile += new Point2(drawRect.X - drawRect.X % textures[0].Width, textures[textureIndex].Height);
        }
      }
    }

    private void DrawSlopes()
    {
      // Slope data is marked dirty every frame before GetSlopeType is queried below.
      _world.SetSlopesDirty();

      for (int x = 0; x < _world.Dimensions.X; x++)
      {
        for (int z = 0; z < _world.Dimensions.Z; z++)
        {
          TerrainData terrain = _world.GetTerrainData(x, z);
          if (terrain == null)
            continue;

          // A cliff takes precedence over a ramp on the same tile.
          SlopeData slope = null;
          if (terrain.Cliff != null)
            slope = terrain.Cliff;
          else
            slope = terrain.Ramp;
          if (slope == null)
            continue;

          SlopeData.SlopeType slopeType = _world.GetSlopeType(x, z);
          if (slopeType == SlopeData.SlopeType.Flat)
            continue;

          int textureIndex = 0;
          // Adjacent tiles along a diagonal get successive texture indices.
          textureIndex = Math.Abs(x + z);
          Texture2D texture = slope.GetTexture(slopeType, textureIndex);
          if (texture == null)
            continue;

          int elevation = _world.GetElevation(x, z);
          // The sprite is anchored one elevation step lower, with its bottom edge at the tile's
          // pixel Z plus twice TileOffset.Y.
          Vector3 centerPos = _world.GetWorldPixelPosition(new FPoint(x, elevation - 1, z));
          Rectangle textureRect = new Rectangle((int)centerPos.X - texture.Width / 2, (int)centerPos.Z + World.TileOffset.Y * 2 - texture.Height, texture.Width, texture.Height);

          // Depth falls from 1 at tile (0,0) towards 0 at the far corner: in a 64x64 world, tile
          // (63,63) gets 1 - 126/128 = 0.016.
          float depthScale = 1f - (x + z) / (float)(_world.Dimensions.X + _world.Dimensions.Z);

          SpriteRenderer.Use.Draw(0,
            texture,
            textureRect,
            new Rectangle(0, 0, texture.Width, texture.Height),
            Color.White,
            0f,
            Vector2.Zero,
            SpriteEffects.None,
            depthScale
            );
        }
      }
    }

    private void DrawBridges()
    {
      for (int x = 0; x < _world.Dimensions.X; x++)
      {
        for (int z = 0; z < _world.Dimensions.Z; z++)
        {
          Point2 tile = new Point2(x, z);
          TerrainData terrain = _world.GetTerrainData(x, z);
          if (terrain == null)
            continue;
          if (!terrain.Bridge)
            continue;

          int elevation = _world.GetElevation(x, z);
          // The Cantor pairing of (x, z) gives each tile a distinct number: (1,2) gives 3*4/2+2 =
          // 8, so with 3 textures index 2 is used and, being even, the sprite is flipped.
          int textureIndex = ((x + z) * (x + z + 1) / 2 + z) % terrain.Textures.Count;
          RectTexture texture = terrain.Textures[textureIndex].Get();
          bool flip = ((x + z) * (x + z + 1) / 2 + z) % 2 == 0;
          Vector3 centerPos = _world.GetWorldPixelPosition(new FPoint(x, elevation, z));
          Rectangle textureRect = new Rectangle((int)centerPos.X - texture.Texture.Width / 2, (int)centerPos.Z + World.TileOffset.Y * 2 - texture.Texture.Height, texture.Texture.Width, texture.Texture.Height);

          GraphicsManager.Draw(
            texture.Texture,
            textureRect,
            new Rectangle(0, 0, texture.Texture.Width, texture.Texture.Height),
            Color.White,
            0f,
            Vector2.Zero,
            flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None,
            textureIndex / 10000000f
            );
        }
      }
    }

    delegate bool IsTerrainTypeFunc(TerrainData terrain);
    /// <summary>
    /// A missing terrain record counts as not matching, so callers never see null.
    /// </summary>
    bool IsTerrainType(int x, int z, IsTerrainTypeFunc isTerrainType)
    {
      TerrainData terrain = _world.GetTerrainData(x, z);
      if (terrain == null)
        return false;

      return isTerrainType(terrain);
    }

    /// <summary>
    /// A water or bridge tile counts as deep only if every in-world neighbour, diagonals included,
    /// is null, water or bridge; neighbours outside the world are ignored, so edge tiles can still
    /// qualify.
    /// </summary>
    private bool IsDeepWater(int x, int z)
    {
      Point2 tile = new Point2(x, z);

      TerrainData terrain = _world.GetTerrainData(x, z);
      if (terrain == null)
        return false;

      if (!terrain.Water && !terrain.Bridge)
        return false;

      for (int i = -1; i <= 1; i++)
      {
        for (int j = -1; j <= 1; j++)
        {
          Point2 t = new Point2(tile.X + i, tile.Z + j);
          if (_world.IsInWorld(t))
          {
            TerrainData otherTerrain = _world.GetTerrainData(t.X, t.Z);
            if (otherTerrain != null && !otherTerrain.Water && !otherTerrain.Bridge)
              return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// True for tiles with a ramp, and also for plain land with no cliff or decor beside a higher
    /// ramp tile, so ramp texture spreads onto the tile at its lower end.
    /// </summary>
    private bool IsRamp(int x, int z)
    {
      Point2 tile = new Point2(x, z);

      TerrainData terrain = _world.GetTerrainData(x, z);
      if (terrain == null)
        return false;
      if (terrain.Ramp != null)
        return true;
      if (terrain.Water || terrain.Bridge)
        return false;
      if (terrain.Cliff != null)
        return false;
      if (_world.GetDecor(tile).Count > 0)
        return false;

      int elevation = _world.GetElevation(x, z);
      // Only the four orthogonal neighbours are checked, not diagonals.
      return
        IsBelowRamp(elevation, tile.X - 1, tile.Z) ||
        IsBelowRamp(elevation, tile.X + 1, tile.Z) ||
        IsBelowRamp(elevation, tile.X, tile.Z - 1) ||
        IsBelowRamp(elevation, tile.X, tile.Z + 1);
    }

    /// <summary>
    /// True only when the neighbour is inside the world, strictly higher than originalElevation,
    /// and carries a ramp.
    /// </summary>
    private bool IsBelowRamp(int originalElevation, int x, int z)
    {
      if (!_world.IsInWorld(x, z))
        return false;
      if (originalElevation >= _world.GetElevation(x, z))
        return false;
      TerrainData terrain = _world.GetTerrainData(x, z);
      if (terrain == null)
        return false;
      if (terrain.Ramp != null)
        return true;

      return false;
    }

    delegate bool IsOverlayTileFunc(int x, int z);
    /// <summary>
    /// Stamps a white mask sprite per matching tile, chosen by slope type, then blurs it; at least
    /// one blur pass always runs, so blurIterations of 0 or 1 both give one pass.
    /// </summary>
    private void DrawMask(IsOverlayTileFunc isOverlayTile, int blurRadius, float blurAmount, int blurIterations, RenderTarget2D maskTarget, RenderTarget2D blurTarget1, RenderTarget2D finalMaskTarget)
    {
      GraphicsManager.SetRenderTarget(maskTarget);
      // Clears colour only; there is no depth buffer on these targets.
      GraphicsManager.Clear(ClearOptions.Target, Color.Transparent, 1f, 0);

      SpriteRenderer.Use.Begin(0, _allWhiteBlend);
      for (int x = 0; x < _world.Dimensions.X; x++)
      {
        for (int z = 0; z < _world.Dimensions.Z; z++)
        {
          int elevation = _world.GetElevation(x, z);
          if (isOverlayTile(x, z))
          {
            SlopeData.SlopeType slopeType = _world.GetSlopeType(x, z);

            Rectangle slopeMaskRect = TextureManager.TerrainMaskRects[(int)slopeType];
            // The sprite is centred on the tile's middle, offset by half a tile on both axes, at
            // the tile's own elevation.
            Vector3 maskPos = _world.GetWorldPixelPosition(new FPoint(x + FIntConst.OneHalf, elevation, z + FIntConst.OneHalf));
            Rectangle destRect = new Rectangle((int)maskPos.X - slopeMaskRect.Width / 2, (int)maskPos.Z - slopeMaskRect.Height / 2, slopeMaskRect.Width, slopeMaskRect.Height);

            SpriteRenderer.Use.Draw(0,
              TextureManager.TerrainMaskAtlas.Get(),
              destRect,
              slopeMaskRect,
              Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0f
            );
          }
        }
      }
      SpriteRenderer.Use.End(0);

      // Kernel and offsets are recomputed per mask because radius, amount and target size are
      // per-call inputs.
      GraphicsManager.TerrainBlur.ComputeKernel(blurRadius, blurAmount);
      GraphicsManager.TerrainBlur.ComputeOffsets(maskTarget.Width, maskTarget.Height);

      // The first pass reads the raw mask; later passes blur finalMaskTarget in place through
      // blurTarget1.
      GraphicsManager.TerrainBlur.PerformGaussianBlur(maskTarget, null, blurTarget1, finalMaskTarget, true);
      for (int i = 1; i < blurIterations; i++)
        GraphicsManager.TerrainBlur.PerformGaussianBlur(finalMaskTarget, null, blurTarget1, finalMaskTarget, true);
    }

    private void DrawMaskedTerrainRegion(TerrainLayerData data, IsOverlayTileFunc isOverlayTile = null)
    {
      if (isOverlayTile == null)
      {
        // The default mask selects tiles whose terrain layer's data equals this one.
        isOverlayTile = (x, z) => IsTerrainType(x, z, td => td.TerrainLayer != null && td.TerrainLayer.Data == data);
      }

      // DrawMask switches to the temp targets, so the caller's target (terrain or reflection) is
      // saved and restored before the region is painted into it.
      RenderTargetBinding[] prevBindings = GraphicsManager.GetRenderTargets();

      // Mask and final mask are the same target, so the finished mask always lands in _tempTarget1
      // while _tempTarget2 holds intermediate blur passes.
      RenderTarget2D maskTarget = _tempTarget1;
      RenderTarget2D blurTarget = _tempTarget2;
      RenderTarget2D finalMask = _tempTarget1;

      DrawMask(isOverlayTile, data.MaskBlurRadius, data.MaskBlurAmount, data.MaskBlurIterations, maskTarget, blurTarget, finalMask);

      GraphicsManager.SetRenderTargets(prevBindings);

      // The perturb offset is taken from the X and Z components; the noise texture is looked up by
      // name under "noise/".
      DrawTerrainRegion(finalMask, data.MaskThreshold, data.PerturbDistance, new Vector2((float)data.PerturbTextureOffset.X, (float)data.PerturbTextureOffset.Z), data.NoiseTexture.Name, data.Textures);
    }

    /// <summary>
    /// The quad always covers the whole target; the region's shape comes only from the mask,
    /// threshold and perturbation values given to SplatterEffect.
    /// </summary>
    private void DrawTerrainRegion(RenderTarget2D mask, float maskThreshold, float perturbDistance, Vector2 perturbOffset, string noiseTexture, List<DataTexture> textures)
    {
      GraphicsManager.SplatterEffect.SetParameter("WorldSize", new Vector2(TerrainTarget.Width, TerrainTarget.Height));
      GraphicsManager.SplatterEffect.SetParameter("MaskTexture", mask);
      GraphicsManager.SplatterEffect.SetParameter("MaskThreshold", maskThreshold);

      GraphicsManager.SplatterEffect.SetParameter("PerturbDistance", perturbDistance);
      GraphicsManager.SplatterEffect.SetParameter("PerturbTexture", TextureManager.GetTexture("noise/" + noiseTexture));
      GraphicsManager.SplatterEffect.SetParameter("PerturbOffset", perturbOffset);

      GraphicsManager.Begin(blendState: BlendState.AlphaBlend, samplerState: SamplerState.PointClamp, effect: GraphicsManager.SplatterEffect);
      DrawTerrainLayer(new Rectangle(0, 0, TerrainTarget.Width, TerrainTarget.Height), Color.White, textures);
      GraphicsManager.End();
    }
  }
}

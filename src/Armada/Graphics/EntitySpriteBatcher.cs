/*
 * Collects the sprites that entities queue each frame, sorted by camera team, sprite type and
 * texture group, and later draws them in fixed orders through numbered sprite batches in
 * GraphicsManager and custom shaders. QueueSprite and QueueVertexBuffer take pooled DrawSprite
 * records and place them in a team's SpriteList. The Flush methods then walk one team's groups
 * with a chosen shader, depth-stencil state and pass, either normal or as a vertically flipped
 * reflection. A stencil value of 1 written by ordinary sprites lets the silhouette pass draw
 * outlined sprites only where they are hidden behind that geometry. Init must run before anything
 * is queued, Clear empties the groups between frames, and the queue methods index teams by
 * cameraTeam while the flush methods index by team + 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using ArmadaData;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Armada.Utils;

namespace Armada.Graphics
{
	/// <summary>
	/// Its state (the shaders, the per-team sprite lists and the shared vertex and index buffers)
	/// is kept on one instance, reached through Singleton.
	/// </summary>
	public class EntitySpriteBatcher : Singleton<EntitySpriteBatcher>
	{
		/// <summary>
		/// Each value selects which per-type dictionary in a SpriteList a sprite goes to, and each
		/// flush method draws those dictionaries in its own order.
		/// </summary>
		public enum SpriteType
		{
			Simple,
			Obscurer,
			Outlined,
			Overlay,
			Shadowed,
			Decal,
            Shadow,
            PureTint,

			/// <summary>
			/// This is the array size for SpriteList.entities and entitiesTinted, so new types must
			/// go above it.
			/// </summary>
			NUM_SPRITE_TYPES
		};

		/// <summary>
		/// The draw helpers act on Normal (Draw) and Flip (DrawFlip) only; passing any other value
		/// opens and closes batches but draws nothing.
		/// </summary>
		public enum SpritePass
		{
			Normal,
			Flip,
			Skew,
		};

		/// <summary>
		/// One record serves two paths: sprite-batch sprites use DestRect and SrcRect, and shadow
		/// quads from QueueVertexBuffer use Verts and UVs. Records come from DrawSpritePool, so
		/// each field keeps whatever an earlier use left unless the queue method sets it.
		/// </summary>
		public class DrawSprite : PooledResourceItem
		{
			public DataTexture Texture;
			public DataTexture TintMap;
			public Microsoft.Xna.Framework.Rectangle DestRect;
			/// <summary>
			/// FlushShadowSprites reads four corners here, with UVs giving the matching texture
			/// coordinates in the same order.
			/// </summary>
			public Vector3[] Verts;
			public Vector2[] UVs;
            public bool FlipVerts;
			public Microsoft.Xna.Framework.Rectangle SrcRect;
			public Microsoft.Xna.Framework.Color Color;
			public Microsoft.Xna.Framework.Color Tint;
			public float Rotation;
			public Vector2 Pivot;
			public SpriteEffects Effects;
			public float Depth;
			public int Elevation;
            public int FlyingElevation;
            public bool DrawDebugRect;
            public bool DrawReflection;
		}

		/// <summary>
		/// Holds one team's queued sprites, grouped by a key that AddToList derives from the
		/// texture and, for tinted sprites, the tint.
		/// </summary>
		class SpriteList
		{
            /// <summary>
            /// Sprites without a tint map go in entities and sprites with one go in entitiesTinted.
            /// Both arrays hold null until Init creates a dictionary for each type.
            /// </summary>
            public Dictionary<int, List<DrawSprite>>[] entities = new Dictionary<int, List<DrawSprite>>[(int)SpriteType.NUM_SPRITE_TYPES];
            public Dictionary<int, List<DrawSprite>>[] entitiesTinted = new Dictionary<int, List<DrawSprite>>[(int)SpriteType.NUM_SPRITE_TYPES];
            public Dictionary<int, List<DrawSprite>> shadows = new Dictionary<int, List<DrawSprite>>();
            public Dictionary<int, List<DrawSprite>> pureTint = new Dictionary<int, List<DrawSprite>>();
		}

        /// <summary>
        /// This is the length of Sprites; because the flush methods read Sprites[team + 1], their
        /// team argument must be between -1 and 3.
        /// </summary>
        private const int NUM_TEAMS = 5;
        public int ActivePlayer = 0;

		/// <summary>
		/// Tests depth without writing it, so overlays drawn with it never hide what is drawn after
		/// them.
		/// </summary>
		DepthStencilState _depthReadOnly;
		/// <summary>
		/// Writes depth and sets the stencil to 1 on every drawn pixel. This is the mask the
		/// silhouette pass reads.
		/// </summary>
		DepthStencilState _depthStencilNonActors;
		/// <summary>
		/// Passes only where the stencil is 1 and the incoming depth is greater than or equal to
		/// the stored one, so it draws parts of a sprite that lie behind geometry already drawn.
		/// </summary>
		DepthStencilState _depthStencilActorsReverseDepth;

		Effect _entityShader;
		Effect _entityTintedShader;
		Effect _entityShadowedShader;
		Effect _silhouetteShader;
		Effect _silhouetteTintedShader;
        Effect _pureTintShader;
		Effect _entityOverlayShader;
		Effect _shadowSkewShader;

		const int _defaultReferenceAlpha = 10;

        /// <summary>
        /// Created on the first shadow flush and reused afterwards. Each flushed group fills it
        /// again from slot 0.
        /// </summary>
        VertexPositionColorTexture[] verts;
        /// <summary>
        /// This caps a shadow group at 1000 quads, which means 4000 vertices and 6000 indices;
        /// every vertex index fits in a short.
        /// </summary>
        const int MAX_PRIMITIVES = 1000;

        PooledResource<DrawSprite> DrawSpritePool = new PooledResource<DrawSprite>();
        /// <summary>
        /// Silhouette sprites are drawn in this colour instead of their own, which is white at a
        /// quarter of full strength.
        /// </summary>
        Color _hiddenUnitColor = Color.White * 0.25f;

        /// <summary>
        /// This is indexed directly by cameraTeam when sprites are queued and by team + 1 when they
        /// are flushed.
        /// </summary>
        SpriteList[] Sprites = new SpriteList[NUM_TEAMS];

        /// <summary>
        /// These are two ways to split a quad with corners 0 to 3 into two triangles. The first
        /// shares the 1–2 diagonal and the second shares the 0–3 diagonal; a sprite's FlipVerts
        /// picks between them.
        /// </summary>
        static short[][] indiceTypes = new short[][] { new short[] { 0, 1, 2, 2, 1, 3 }, new short[] { 2, 3, 0, 0, 3, 1 } };
        static short[] indices = new short[MAX_PRIMITIVES * 6];

		/// <summary>
		/// Loads the shaders and builds every per-team dictionary, so it must run before
		/// QueueSprite or any flush.
		/// </summary>
		public void Init( ContentManager content )
		{
			// Listening for the event lets a later content reload replace the shaders. The direct
			// call below does the first load.
			GameWrapper.OnLoadContent.Listen( OnLoadContent );
            OnLoadContent(this, content);

			for ( int i = 0; i < NUM_TEAMS; ++i )
            {
                Sprites[i] = new SpriteList();
                for (int j = 0; j < (int)SpriteType.NUM_SPRITE_TYPES; ++j)
                {
                    Sprites[i].entities[j] = new Dictionary<int, List<DrawSprite>>();
                    Sprites[i].entitiesTinted[j] = new Dictionary<int, List<DrawSprite>>();
                }
            }
			{
				// These states are built once here and shared by every flush.
				_depthReadOnly = new DepthStencilState()
				{
					DepthBufferEnable = true,
					DepthBufferWriteEnable = false
				};
				_depthStencilNonActors = new DepthStencilState()
				{
					StencilEnable = true,
					StencilFunction = CompareFunction.Always,
					StencilPass = StencilOperation.Replace,
					ReferenceStencil = 1,
					DepthBufferWriteEnable = true
				};

				_depthStencilActorsReverseDepth = new DepthStencilState()
				{
					StencilEnable = true,
					StencilFunction = CompareFunction.Equal,
					StencilPass = StencilOperation.Keep,
					ReferenceStencil = 1,
					DepthBufferEnable = true,
					DepthBufferWriteEnable = false,
					DepthBufferFunction = CompareFunction.GreaterEqual
				};
			}
		}

		/// <summary>
		/// Runs both at start-up and on every content reload. It replaces all eight shaders and
		/// puts the texel offset into the six entity and silhouette shaders.
		/// </summary>
		public void OnLoadContent( object sender, ContentManager content )
		{
			// A non-null entity shader means this is a reload, so the previous effects are
			// disposed before new ones take their place.
			if ( _entityShader != null )
			{
				_entityShader.Dispose();
				_entityTintedShader.Dispose();
				_entityShadowedShader.Dispose();
				_entityOverlayShader.Dispose();
				_silhouetteShader.Dispose();
				_silhouetteTintedShader.Dispose();
                _pureTintShader.Dispose();
                _shadowSkewShader.Dispose();
			}

			_entityShader = ArmadaData.Filesystem.LoadContent<Effect>( content, "shaders/entity" );
			_entityTintedShader = ArmadaData.Filesystem.LoadContent<Effect>( content, "shaders/entitytinted" );
			_entityShadowedShader = ArmadaData.Filesystem.LoadContent<Effect>( content, "shaders/entityshadows" );
			_entityOverlayShader = ArmadaData.Filesystem.LoadContent<Effect>( content, "shaders/entityoverlay" );
			_silhouetteShader = ArmadaData.Filesystem.LoadContent<Effect>( content, "shaders/silhouette" );
			_silhouetteTintedShader = ArmadaData.Filesystem.LoadContent<Effect>( content, "shaders/silhouettetinted" );
            _pureTintShader = ArmadaData.Filesystem.LoadContent<Effect>(content, "shaders/puretint");
            _shadowSkewShader = ArmadaData.Filesystem.LoadContent<Effect>(content, "shaders/shadowskew");

			_entityShader.SetParameter( "TexelOffset", GraphicsManager.GetTexelOffset() );
			_entityOverlayShader.SetParameter( "TexelOffset", GraphicsManager.GetTexelOffset() );
			_entityTintedShader.SetParameter( "TexelOffset", GraphicsManager.GetTexelOffset() );
			_entityShadowedShader.SetParameter( "TexelOffset", GraphicsManager.GetTexelOffset() );
			_silhouetteShader.SetParameter( "TexelOffset", GraphicsManager.GetTexelOffset() );
			_silhouetteTintedShader.SetParameter( "TexelOffset", GraphicsManager.GetTexelOffset() );
		}

		/// <summary>
		/// Gives the shaders the world's drawn size in pixels, which depends on the map dimensions
		/// and so must be called again whenever the world changes.
		/// </summary>
		public void UpdateProjection( World world )
		{
            // Each tile step along X or Z moves a tile by TileOffset on screen, so the map spans X
            // + Z tiles on both axes. For example, with TileOffset (32,16), dimensions X 10 and Z
            // 6, and margins 64 and 32, the size is 128 + 32·16 = 640 by 64 + 16·16 = 320.
            Vector2 size = new Vector2(
                (2 * GameView.WorldMargin.X + World.TileOffset.X * (world.Dimensions.X + world.Dimensions.Z)),
                (2 * GameView.WorldMargin.Z + World.TileOffset.Y * (world.Dimensions.X + world.Dimensions.Z)));
            _entityShader.SetParameter("WorldSize", new Vector2(size.X, size.Y));
            _entityOverlayShader.SetParameter("WorldSize", new Vector2(size.X, size.Y));

			_entityTintedShader.SetParameter("WorldSize", new Vector2(size.X, size.Y));
            _entityShadowedShader.SetParameter("WorldSize", new Vector2(size.X, size.Y));
            _silhouetteShader.SetParameter("WorldSize", new Vector2(size.X, size.Y));
            _silhouetteTintedShader.SetParameter("WorldSize", new Vector2(size.X, size.Y));

            _shadowSkewShader.SetParameter("WorldSize", new Vector2(size.X, size.Y));
		}

        /// <summary>
        /// Only the plain, tinted and shadowed entity shaders receive the lighting render target.
        /// </summary>
        public void UpdateLightingShader( RenderTarget2D lightingTarget )
        {
            _entityShader.SetParameter("LightTexture", lightingTarget);
            _entityTintedShader.SetParameter("LightTexture", lightingTarget);
            _entityShadowedShader.SetParameter("LightTexture", lightingTarget);
        }

        /// <summary>
        /// Draws reflections of every type except Decal and PureTint. DrawEntities calls are
        /// followed by End because DrawEntities begins a batch and never ends it, while the tinted
        /// and overlay helpers end their own batches.
        /// </summary>
        public void FlushFlipSprites(int spriteBatch, int team)
        {
            SpriteList sprites = Sprites[team + 1];
            DrawEntities(spriteBatch, sprites.entities[(int)SpriteType.Obscurer], _entityShader, SpritePass.Flip);
            End(spriteBatch);

            DrawTintedEntities(spriteBatch, sprites.entitiesTinted[(int)SpriteType.Obscurer], _entityTintedShader, _depthStencilNonActors, SpritePass.Flip);

            DrawEntities(spriteBatch, sprites.entities[(int)SpriteType.Outlined], _entityShader, SpritePass.Flip);
            End(spriteBatch);

            DrawTintedEntities(spriteBatch, sprites.entitiesTinted[(int)SpriteType.Outlined], _entityTintedShader, _depthStencilNonActors, SpritePass.Flip);

            // The Flip pass draws overlays with the stencil-writing state, while FlushSprites
            // draws them with _depthReadOnly.
            DrawOverlayEntities(spriteBatch, sprites.entitiesTinted[(int)SpriteType.Overlay], _entityOverlayShader, _depthStencilNonActors, SpritePass.Flip);

            DrawEntities(spriteBatch, sprites.entities[(int)SpriteType.Shadowed], _entityShadowedShader, SpritePass.Flip);

            End(spriteBatch);

            DrawEntities(spriteBatch, sprites.entities[(int)SpriteType.Simple], _entityShader, SpritePass.Flip);
            End(spriteBatch);

            DrawTintedEntities(spriteBatch, sprites.entitiesTinted[(int)SpriteType.Simple], _entityTintedShader, _depthStencilNonActors, SpritePass.Flip);
        }

        /// <summary>
        /// Draws the queued shadow quads as indexed triangle lists straight on the device rather
        /// than through a sprite batch, making one draw call per texture group and per shader pass.
        /// </summary>
        public void FlushShadowSprites(int team)
        {
            SpriteList sprites = Sprites[team + 1];
            // This checks only whether any groups exist. Groups emptied by Clear still count and
            // are skipped one by one below.
            if (sprites.shadows.Count == 0)
            {
                return;
            }

            // indiceCount carries on across all groups, so the whole index buffer starts from zero
            // once for each flush.
            Array.Clear(indices, 0, MAX_PRIMITIVES * 6);
            int indiceCount = 0;

            // Every vertex colour is set to white here once. Later flushes only overwrite
            // positions and texture coordinates.
            if (this.verts == null)
            {
                verts = new VertexPositionColorTexture[MAX_PRIMITIVES * 4];
                for (int i = 0; i < (MAX_PRIMITIVES * 4); ++i)
                {
                    verts[i].Color = Color.White;
                }
            }

            // These states are set on the device directly, because this path never calls Begin.
            GraphicsManager.Device.BlendState = BlendState.AlphaBlend;
            GraphicsManager.Device.DepthStencilState = DepthStencilState.None;

            // Clear keeps the keys and only empties the lists, which is why empty groups are
            // possible here.
            foreach (var spriteList in sprites.shadows)
            {
                // A group with no sprites is skipped, because its first sprite is needed to choose
                // the texture.
                if (spriteList.Value.Count == 0)
                {
                    continue;
                }
                var firstSprite = spriteList.Value.First();

                _shadowSkewShader.SetParameter("TextureTexture", firstSprite.Texture.Get().Texture);
                foreach (EffectPass pass in _shadowSkewShader.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // x is the next free vertex and restarts at 0 for each group. count is the
                    // number of quads in this group.
                    int x = 0, count = 0;
                    foreach ( var drawSprite in spriteList.Value )
                    {
                        // This limit covers the indices of all groups together, so once 6000
                        // indices have been written the flush stops and the rest of the groups are
                        // not drawn.
                        if (indiceCount >= MAX_PRIMITIVES * 6 ) { return; }

                        // Each quad adds six indices offset by x, its first vertex. For example,
                        // the second quad (x = 4) with FlipVerts false gets 4, 5, 6, 6, 5, 7.
                        if ( drawSprite.FlipVerts )
                        {
                            indices[indiceCount++] = ( short )( indiceTypes[1][0] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[1][1] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[1][2] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[1][3] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[1][4] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[1][5] + x );
                        }
                        else
                        {
                            indices[indiceCount++] = ( short )( indiceTypes[0][0] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[0][1] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[0][2] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[0][3] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[0][4] + x );
                            indices[indiceCount++] = ( short )( indiceTypes[0][5] + x );
                        }

                        verts[x].TextureCoordinate = new Vector2( ( float )drawSprite.SrcRect.Left / ( float )drawSprite.Texture.Get().Texture.Width, ( float )drawSprite.SrcRect.Top / ( float )drawSprite.Texture.Get().Texture.Height );
                        verts[x + 1].TextureCoordinate = new Vector2( verts[x].TextureCoordinate.X, ( float )drawSprite.SrcRect.Bottom / ( float )drawSprite.Texture.Get().Texture.Height );
                        verts[x + 2].TextureCoordinate = new Vector2( ( float )drawSprite.SrcRect.Right / ( float )drawSprite.Texture.Get().Texture.Width, verts[x].TextureCoordinate.Y );
                        verts[x + 3].TextureCoordinate = new Vector2( verts[x + 2].TextureCoordinate.X, verts[x + 1].TextureCoordinate.Y);
                        verts[x].Position = drawSprite.Verts[0];
                        verts[x++].TextureCoordinate = drawSprite.UVs[0];
                        verts[x].Position = drawSprite.Verts[1];
                        verts[x++].TextureCoordinate = drawSprite.UVs[1];
                        verts[x].Position = drawSprite.Verts[2];
                        verts[x++].TextureCoordinate = drawSprite.UVs[2];
                        verts[x].Position = drawSprite.Verts[3];
                        verts[x++].TextureCoordinate = drawSprite.UVs[3];
                        ++count;
                        // A single group stops at MAX_PRIMITIVES quads and its remaining sprites
                        // are dropped.
                        if (count == MAX_PRIMITIVES)
                        {
                            break;
                        }
                    }
                    // This group's indices are the last count·6 entries written. For example,
                    // groups of 3 and then 2 quads give index counts of 18 and then 30, so the
                    // second draw starts at 30 − 12 = 18 and uses vertices 0 to 7.
                    GraphicsManager.Device.DrawUserIndexedPrimitives<VertexPositionColorTexture>( PrimitiveType.TriangleList, verts, 0, ( short )x, indices, indiceCount - count * 6, ( short )count * 2 );
                }
            }
        }

        /// <summary>
        /// Draws the Decal sprites the normal way. The untinted batch is ended here and the tinted
        /// helper manages its own batches.
        /// </summary>
        public void FlushDecalSprites(int spriteBatch, int team)
        {
            SpriteList sprites = Sprites[team + 1];
            DrawEntities(spriteBatch, sprites.entities[(int)SpriteType.Decal], _entityShader, SpritePass.Normal);
            End(spriteBatch);

            DrawTintedEntities(spriteBatch, sprites.entitiesTinted[(int)SpriteType.Decal], _entityTintedShader, _depthStencilNonActors, SpritePass.Normal);
        }

        /// <summary>
        /// Leaves its batch open, so the caller has to close it with EndFlush on the same batch
        /// number.
        /// </summary>
        public void FlushObscuringDecor(int spriteBatch, int team)
        {
            SpriteList sprites = Sprites[team + 1];
            DrawEntities(spriteBatch, sprites.entities[(int)SpriteType.Obscurer], _entityShader, SpritePass.Normal);
        }

        public void EndFlush(int spriteBatch)
        {
            End(spriteBatch);
        }

        /// <summary>
        /// Opens two batches, spriteBatch for Shadowed and spriteBatch + 1 for Simple, and ends
        /// neither of them, so the caller must close both.
        /// </summary>
        public void FlushNonObscuringDecor(int spriteBatch, int team)
        {
            SpriteList sprites = Sprites[team + 1];
            DrawEntities(spriteBatch, sprites.entities[(int)SpriteType.Shadowed], _entityShadowedShader, SpritePass.Normal);
            DrawEntities(spriteBatch + 1, sprites.entities[(int)SpriteType.Simple], _entityShader, SpritePass.Normal);
        }



        /// <summary>
        /// Draws the main sprites on batch 0 in a fixed order: obscurer tints, silhouettes,
        /// outlined sprites, outlined tints, overlays, then simple tints.
        /// </summary>
        public void FlushSprites(int team)
        {
            SpriteList sprites = Sprites[team + 1];
            DrawTintedEntities(0, sprites.entitiesTinted[(int)SpriteType.Obscurer], _entityTintedShader, _depthStencilNonActors, SpritePass.Normal);
            // The silhouettes come before the outlined sprites write their own depth and stencil,
            // so the GreaterEqual test cannot pass on those sprites' own pixels.
            DrawSilhouettedEntities(0, sprites.entities[(int)SpriteType.Outlined], _silhouetteShader);
            DrawSilhouettedEntities(0, sprites.entitiesTinted[(int)SpriteType.Outlined], _silhouetteTintedShader);
            // The EndFlush call below closes the batch that this call opens.
            DrawEntities(0, sprites.entities[(int)SpriteType.Outlined], _entityShader, SpritePass.Normal);
            EndFlush(0);

            DrawTintedEntities(0, sprites.entitiesTinted[(int)SpriteType.Outlined], _entityTintedShader, _depthStencilNonActors, SpritePass.Normal);
            // Overlays test depth without writing it, so tinted simple sprites drawn after them
            // are not blocked by them.
            DrawOverlayEntities(0, sprites.entitiesTinted[(int)SpriteType.Overlay], _entityOverlayShader, _depthReadOnly, SpritePass.Normal);
            DrawTintedEntities(0, sprites.entitiesTinted[(int)SpriteType.Simple], _entityTintedShader, _depthStencilNonActors, SpritePass.Normal);
        }

        public void ResetSpritePool()
        {
            DrawSpritePool.Clear();
        }

		/// <summary>
		/// referenceAlpha has no effect here. clampToPixel chooses point sampling, which every
		/// caller in this class asks for, over linear sampling.
		/// </summary>
		void Begin( int spriteBatch, BlendState bs = null, DepthStencilState depthStencilState = null, int referenceAlpha = _defaultReferenceAlpha, bool clampToPixel = true, Effect shader = null )
		{
			GraphicsManager.Begin( spriteBatch, SpriteSortMode.Deferred, bs, clampToPixel ? SamplerState.PointClamp : SamplerState.LinearClamp, depthStencilState, RasterizerState.CullNone, shader );
		}

		void End( int spriteBatch )
		{
			GraphicsManager.End( spriteBatch );
		}

		/// <summary>
		/// The overload with colorOverride swaps in another colour and keeps every other field the
		/// same.
		/// </summary>
		void Draw( int spriteBatch, DrawSprite ds )
		{
			GraphicsManager.Draw( spriteBatch, ds.Texture.Get().Texture, ds.DestRect, ds.SrcRect, ds.Color, ds.Rotation, ds.Pivot, ds.Effects, ds.Depth );
		}
		void Draw( int spriteBatch, DrawSprite ds, Color colorOverride )
		{
			GraphicsManager.Draw( spriteBatch, ds.Texture.Get().Texture, ds.DestRect, ds.SrcRect, colorOverride, ds.Rotation, ds.Pivot, ds.Effects, ds.Depth );
		}

		/// <summary>
		/// Only sprites queued with drawReflection are mirrored. The copy is flipped vertically and
		/// placed just below the sprite, with Elevation as the gap.
		/// </summary>
		void DrawFlip( int spriteBatch, DrawSprite ds )
		{
            if (!ds.DrawReflection)
            {
                return;
            }
			// For example, DestRect (10, 20, 32, 48) with Elevation 4 gives a reflection at (10,
			// 72, 32, 48), since its Bottom is 68.
			GraphicsManager.Draw( spriteBatch, ds.Texture.Get().Texture, new Microsoft.Xna.Framework.Rectangle( ds.DestRect.X, ds.DestRect.Bottom + ds.Elevation, ds.DestRect.Width, ds.DestRect.Height ), ds.SrcRect, ds.Color, ds.Rotation, ds.Pivot, ds.Effects | SpriteEffects.FlipVertically, ds.Depth );
		}

		/// <summary>
		/// Takes a pooled record, fills it and files it by type and tint map. A non-null list goes
		/// straight to AddToList so the caller can reuse the group returned by an earlier call.
		/// tintMap must not be null, because Get is called on it.
		/// </summary>
		public List<DrawSprite> QueueSprite( SpriteType spriteType, int cameraTeam, DataTexture tex, DataTexture tintMap, Rectangle destRect, Rectangle srcRect,
			Color color, Color tint, float rotation, Vector2 pivot, SpriteEffects effects, float layerDepth, int pixelElevation, int flyingElevation, bool drawReflection, List<EntitySpriteBatcher.DrawSprite> list, bool drawDebugRect = false )
		{
            DrawSprite ds = DrawSpritePool.Create();
            ds.Texture = tex;
            ds.TintMap = tintMap;
			ds.Color = color;
            ds.Tint = tint;
			ds.DestRect = destRect;
			ds.SrcRect = srcRect;
			ds.Rotation = rotation;
			ds.Pivot = pivot;
			ds.Effects = effects;
			ds.Depth = layerDepth;
			ds.Elevation = pixelElevation;
            ds.DrawDebugRect = drawDebugRect;
            ds.FlyingElevation = flyingElevation;
            ds.DrawReflection = drawReflection;

            // PureTint sprites always go to the team's pureTint groups and ignore list. The
            // caller's list is handed back unchanged.
            if ( spriteType == SpriteType.PureTint )
            {
                AddToList(ds, Sprites[cameraTeam].pureTint);
                return list;
            }
            // Having a tint map is what moves a sprite into entitiesTinted, so its flush goes
            // through the tint-map shaders.
            if ( tintMap.Get() != null )
			{
				return AddToList( ds, Sprites[cameraTeam].entitiesTinted[(int)spriteType], list );
			}
			
			return AddToList( ds, Sprites[cameraTeam].entities[(int)spriteType], list );
		}

		/// <summary>
		/// Queues a shadow quad given by four corner positions and UVs into the team's shadows
		/// groups, which only FlushShadowSprites draws.
		/// </summary>
		public List<DrawSprite> QueueVertexBuffer( DataTexture tex, int cameraTeam, Vector3[] verts, Vector2[] uvs, Rectangle srcRect,
                float rotation, Vector2 pivot, SpriteEffects effects, int flyingElevation, bool flipVerts, List<EntitySpriteBatcher.DrawSprite> list )
		{
            DrawSprite ds = DrawSpritePool.Create();
            ds.Texture = tex;
            ds.TintMap = null;
			ds.Verts = verts; 
			ds.UVs = uvs;
            ds.FlipVerts = flipVerts;
			ds.SrcRect = srcRect;
			ds.Rotation = rotation;
			ds.Pivot = pivot;
			ds.Effects = effects;
            ds.FlyingElevation = flyingElevation;

            return AddToList(ds, Sprites[cameraTeam].shadows, list);
		}

        /// <summary>
        /// Returns the group that the sprite went into, so callers can pass it back as innerList
        /// and skip the key lookup for later sprites in the same group.
        /// </summary>
        private List<EntitySpriteBatcher.DrawSprite> AddToList(EntitySpriteBatcher.DrawSprite ds, Dictionary<int, List<EntitySpriteBatcher.DrawSprite>> list, List<EntitySpriteBatcher.DrawSprite> innerList)
        {
            // A supplied list is trusted as the right group and no key is computed. If it belongs
            // to a different texture, the sprite is drawn with that group's texture and tint.
            if (innerList != null)
            {
                innerList.Add(ds);
                return innerList;
            }
            // The key is the texture's hash plus, for tinted sprites, the tint's hash. Any two
            // sprites whose sums are equal share one group, and with it the first sprite's tint
            // settings when drawn.
            int hash = ds.Texture.GetHashCode();
            if (ds.TintMap.Get() != null)
            {
                hash += ds.Tint.GetHashCode();
            }
            if (!list.TryGetValue(hash, out innerList))
            {
                innerList = new List<EntitySpriteBatcher.DrawSprite>();
                list.Add(hash, innerList);
            }
            innerList.Add(ds);
            return innerList;
        }

        /// <summary>
        /// This works like the overload above but never takes a caller's list and returns nothing;
        /// QueueSprite uses it for PureTint.
        /// </summary>
        private void AddToList(EntitySpriteBatcher.DrawSprite ds, Dictionary<int, List<EntitySpriteBatcher.DrawSprite>> list)
        {
            int hash = ds.Texture.GetHashCode();
            if (ds.TintMap.Get() != null)
            {
                hash += ds.Tint.GetHashCode();
            }
            List<EntitySpriteBatcher.DrawSprite> innerList;
            if (!list.TryGetValue(hash, out innerList))
            {
                innerList = new List<EntitySpriteBatcher.DrawSprite>();
                list.Add(hash, innerList);
            }
            innerList.Add(ds);
        }

		/// <summary>
		/// Begins a batch and never ends it, so every caller must End spriteBatch itself, even when
		/// nothing was drawn. When depth is false it passes null in place of the stencil-writing
		/// state.
		/// </summary>
		void DrawEntities( int spriteBatch, Dictionary<int, List<DrawSprite>> sprites, Effect effect, SpritePass pass, bool depth = true )
		{
			Begin( spriteBatch, BlendState.AlphaBlend, depth ? _depthStencilNonActors : null, 0, true, effect );
			// Returning here still leaves the batch that was just begun open.
			if ( sprites.Values.Count == 0 ) { return; }

			if ( pass == SpritePass.Normal )
			{
				foreach ( var sprite in sprites.Values )
				{
					foreach ( var ds in sprite ) { Draw( spriteBatch, ds ); }
				}
			}
			else if ( pass == SpritePass.Flip )
			{
				foreach ( var sprite in sprites.Values )
				{
					foreach ( var ds in sprite ) { DrawFlip( spriteBatch, ds ); }
				}
			}
		}

		/// <summary>
		/// Draws each group with its own tint map and tint, and owns its batches: it begins one on
		/// demand and ends it before returning.
		/// </summary>
		void DrawTintedEntities( int spriteBatch, Dictionary<int, List<DrawSprite>> sprites, Effect effect, DepthStencilState dss, SpritePass pass )
		{
			Color lastTint = Color.Transparent;
			RectTexture lastTintMap = null;
			bool begun = false;
			foreach ( var list in sprites.Values )
			{
				if ( list.Count > 0 )
				{
					var firstSprite = list.First();
					// The group's first sprite supplies the tint map and tint for every sprite in
					// that group.
					RectTexture tintMap = firstSprite.TintMap.Get();
					Color tint = firstSprite.Tint;

					// In deferred mode the shader parameters take effect when the batch ends, so
					// an open batch is ended before either parameter changes. Otherwise sprites
					// already queued would pick up the new values.
					if ( lastTintMap != tintMap || lastTint != tint )
					{
						if ( begun ) { End( spriteBatch ); begun = false; }

						if ( lastTintMap != tintMap )
						{
							lastTintMap = tintMap;
							effect.SetParameter( "TintMapTexture", lastTintMap.Texture );
						}
						if ( lastTint != tint )
						{
							lastTint = tint;
							effect.SetParameter( "Tint", lastTint.ToVector4() );
						}
					}

					foreach ( var ds in list )
					{
						// A batch is opened only when a sprite is about to be drawn, so empty
						// groups open nothing.
						if ( !begun ) { begun = true; Begin( spriteBatch, BlendState.AlphaBlend, dss, 0, true, effect ); }

						if ( pass == SpritePass.Flip ) { DrawFlip( spriteBatch, ds ); }
						else if ( pass == SpritePass.Normal ) { Draw( spriteBatch, ds ); }
					}
				}
			}
			if ( begun ) { End( spriteBatch ); }
		}

		/// <summary>
		/// Opens and closes a batch for every sprite so that each can use its own tint map. The
		/// sprite's TintMap must resolve to a texture.
		/// </summary>
		void DrawOverlayEntities( int spriteBatch, Dictionary<int, List<DrawSprite>> sprites, Effect effect, DepthStencilState dss, SpritePass pass )
		{
            Color lastTint = Color.White;

			foreach ( var list in sprites.Values )
			{
				foreach ( var ds in list )
				{
					effect.SetParameter( "TintMapTexture", ds.TintMap.Get().Texture );

					Begin( spriteBatch, BlendState.AlphaBlend, dss, 0, true, effect );
					if ( pass == SpritePass.Flip ) { DrawFlip( spriteBatch, ds ); }
					else if ( pass == SpritePass.Normal ) { Draw( spriteBatch, ds ); }
					End( spriteBatch );
				}
			}
		}

		/// <summary>
		/// Draws every sprite in the given groups with _hiddenUnitColor, in a single batch, using
		/// the reverse-depth stencil state.
		/// </summary>
		private void DrawSilhouettedEntities( int spriteBatch, Dictionary<int, List<DrawSprite>> sprites, Effect silhouetteEffect )
		{
			// This checks the number of groups, not sprites, so groups emptied by Clear still open
			// and close one empty batch.
			if ( sprites.Values.Count == 0 ) { return; }

			Begin( spriteBatch, BlendState.AlphaBlend, _depthStencilActorsReverseDepth, 0, true, silhouetteEffect );
			foreach ( var list in sprites.Values )
			{
				foreach ( var entity in list ) { Draw( spriteBatch, entity, _hiddenUnitColor ); }
			}
			End( spriteBatch );
		}
		/// <summary>
		/// Outlines the rectangle with four lines drawn on batch 1.
		/// </summary>
		void DrawDebugRect( Rectangle destRect )
		{
			DrawLine( new Point2( destRect.X, destRect.Y ), new Point2( destRect.X + destRect.Width, destRect.Y ) );
			DrawLine( new Point2( destRect.X, destRect.Y ), new Point2( destRect.X, destRect.Y + destRect.Height ) );
			DrawLine( new Point2( destRect.X + destRect.Width, destRect.Y ), new Point2( destRect.X + destRect.Width, destRect.Y + destRect.Height ) );
			DrawLine( new Point2( destRect.X, destRect.Y + destRect.Height ), new Point2( destRect.X + destRect.Width, destRect.Y + destRect.Height ) );
		}

		/// <summary>
		/// Draws an axis-aligned line as a filled rectangle using Point2's X and Z.
		/// </summary>
		void DrawLine( Point2 point1, Point2 point2 )
		{
			var width = point2.X - point1.X;
			// A zero or negative extent becomes 1, so a horizontal line is one pixel tall. For
			// example, (5,5) to (15,5) gives the rectangle (5, 5, 10, 1).
			if ( width <= 0 ) { width = 1; }

			var height = point2.Z - point1.Z;
			if ( height <= 0 ) { height = 1; }

			Texture2D texture = TextureManager.SimpleTexture;
			Rectangle rect = new Rectangle( point1.X, point1.Z, width, height );
			GraphicsManager.Draw( 1, texture, rect, Color.Magenta );
		}

        /// <summary>
        /// Draws the team's PureTint sprites without the stencil-writing state and ends the batch
        /// here.
        /// </summary>
        public void FlushSpritesWithTint(int spriteBatch, int player)
        {
            DrawEntities(spriteBatch, Sprites[player + 1].pureTint, _pureTintShader, SpritePass.Normal, false);
            End(spriteBatch);
        }

        /// <summary>
        /// Empties every group of every team while keeping the dictionary keys and list objects for
        /// reuse. It does not touch DrawSpritePool, which only ResetSpritePool resets.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < NUM_TEAMS; ++i)
            {
                this.Clear(Sprites[i].pureTint);
                this.Clear(Sprites[i].shadows);
                for (int j = 0; j < (int)SpriteType.NUM_SPRITE_TYPES; ++j)
                {
                    this.Clear(Sprites[i].entitiesTinted[j]);
                }
                for (int j = 0; j < (int)SpriteType.NUM_SPRITE_TYPES; ++j)
                {
                    this.Clear(Sprites[i].entities[j]);
                }
            }
        }

        void Clear(Dictionary<int, List<DrawSprite>> list)
        {
            foreach (var sprite in list.Values)
            {
                sprite.Clear();
            }
        }
	}
}

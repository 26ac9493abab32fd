/*
 * Provides the shared drawing layer for entity renderers: a temporary-visibility countdown,
 * single-texture sprite queuing, four-way facing from the entity angle, and tiered health gauges
 * coloured by health. EntityRenderer<T> adds a typed entity view. On each Draw it recomputes the
 * draw position, the screen rectangle and whether the entity is on screen. Bounds and IsOnScreen
 * report those values, so Draw must run before anything that reads them in a frame. Gauge textures
 * are loaded once into static arrays shared by every renderer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;
using NuclearWinter.UI;

namespace Armada.Graphics.EntityRenderers
{
    public abstract class EntityCoreRenderer : Renderer
    {
        /// <summary>
        /// Draw lowers this by GameWrapper.FrameTime and stops at zero; IsTempVisible is true while
        /// it is above zero.
        /// </summary>
        protected float _tempVisTimer;

        /// <summary>
        /// Gauge textures for size indices 0–3 are created on the first GetHealthBarTextures call
        /// and shared by all renderers; index 3 holds the factory gauge.
        /// </summary>
        private static DataTexture[] _backgroundTex, _foregroundTex;
        /// <summary>
        /// Holds one queued list per camera team index 0–4; DrawSimple passes the stored list back
        /// to QueueSprite on that team's next call and keeps whatever is returned.
        /// </summary>
        private List<EntitySpriteBatcher.DrawSprite>[] _cachedSpriteList = new List<EntitySpriteBatcher.DrawSprite>[5];

        public void SetTempVisTimer(float t)
        {
            _tempVisTimer = t;
        }

        public bool IsTempVisible()
        {
            return _tempVisTimer > 0f;
        }

        public EntityCoreRenderer(DrawableEntity ent)
            : base(ent)
        {
        }

        public override void Remove()
        {
            Dispose();
        }

        public override void Draw(Team team)
        {
            if (_tempVisTimer > 0f)
            {
                _tempVisTimer = Math.Max(0f, _tempVisTimer - GameWrapper.FrameTime);
            }
        }

        public virtual void DrawTinted(Team team, Color tint)
        {
        }

        protected void DrawSimple(int cameraTeam, float drawElevation, DataTexture texture, Color color, bool billboard = true, float angle = 0f)
        {
            RectTexture data = texture.Get();
            // Nothing is queued while the texture's data is unavailable.
            if (data == null)
            {
                return;
            }

            Vector3 worldPixelPosition = _entity.World.GetWorldPixelPosition(_entity.DrawPosition);
            // The destination is the texture's full size at the world pixel X and Z, and with the
            // origin at half the size the sprite is centred on that point; the sort value is 12
            // times the draw height.
            Rectangle value = new Rectangle((int)worldPixelPosition.X, (int)worldPixelPosition.Z, data.Texture.Width, data.Texture.Height);

            _cachedSpriteList[cameraTeam] = Singleton<EntitySpriteBatcher>.Use.QueueSprite(EntitySpriteBatcher.SpriteType.Simple, cameraTeam, texture, new DataTexture(), value, new Rectangle(0, 0, data.Texture.Width, data.Texture.Height), color, Color.White, angle, new Vector2(data.Texture.Width, data.Texture.Height) / 2f, SpriteEffects.None, _entity.World.GetWorldDepth(_entity.DrawPosition), (int)(2 * _entity.DrawPosition.Y * 6), 0, true, _cachedSpriteList[cameraTeam]);
        }

        public int GetSpriteFacing()
        {
            // Splits the angle into quarters centred on the axes: (π/4, 3π/4] gives 0, beyond
            // ±3π/4 gives 1 and (-3π/4, -π/4] gives 2. Everything else falls through to 3, so an
            // angle of 0 returns 3 and π/2 returns 0.
            if (_entity.Angle > FIntConst.PI / 4 && _entity.Angle <= 3 * FIntConst.PI / 4)
                return 0;
            else if (_entity.Angle > 3 * FIntConst.PI / 4 || _entity.Angle <= -3 * FIntConst.PI / 4)
                return 1;
            else if (_entity.Angle > -3 * FIntConst.PI / 4 && _entity.Angle <= -FIntConst.PI / 4)
                return 2;

            return 3;
        }

        protected void GetHealthBarTextures(int size, out RectTexture background, out RectTexture interior, out int borderSize)
        {
            // Load the textures if they haven't been already
            if (_backgroundTex == null)
            {
                _backgroundTex = new DataTexture[4];
                _foregroundTex = new DataTexture[4];

                // The basic one
                _backgroundTex[3] = new DataTexture("atlas", "ui", "healthgauge_factory_bg");
                _foregroundTex[3] = new DataTexture("atlas", "ui", "healthgauge_factory_fill");

                // Tier 3
                _backgroundTex[2] = new DataTexture("atlas", "ui", "healthgauge_t3_bg");
                _foregroundTex[2] = new DataTexture("atlas", "ui", "healthgauge_t3_fill");

                // Tier 2
                _backgroundTex[1] = new DataTexture("atlas", "ui", "healthgauge_t2_bg");
                _foregroundTex[1] = new DataTexture("atlas", "ui", "healthgauge_t2_fill");

                // Tier 1
                _backgroundTex[0] = new DataTexture("atlas", "ui", "healthgauge_t1_bg");
                _foregroundTex[0] = new DataTexture("atlas", "ui", "healthgauge_t1_fill");
            }

            // The border is the edge thickness in source pixels that the fill keeps clear; size 0
            // takes the default of 4. Size also indexes the texture arrays, so it must be 0–3.
            switch (size)
            {
                case 3:
                    borderSize = 10;
                    break;
                case 2:
                    borderSize = 7;
                    break;
                case 1:
                    borderSize = 5;
                    break;
                default:
                    borderSize = 4;
                    break;
            }

            background = _backgroundTex[size].Get();
            interior = _foregroundTex[size].Get();
        }

        protected int DrawHealthBar(GuardedSpriteBatch spriteBatch, Camera camera, FPoint worldPos, int size, int y, float healthProgress, Color color, float scale, float alpha, int text, FontManager.GameFont font, RectTexture pogTexture, RectTexture pogTint, bool drawHealthWhenFull)
        {
            Vector3 screenPosition = camera.GetScreenPosition(worldPos);

            RectTexture background, interior;
            int borderSize;
            GetHealthBarTextures(size, out background, out interior, out borderSize);

            float depth = camera.GetScreenDepth(screenPosition.Y);
            Color alphaColor = Color.White * alpha;

            // Lifts the gauge above the entity's screen point by y plus 0.3 of half its scaled
            // height; a 40-pixel background at scale 1 is raised y + 6 pixels.
            Point renderPos = new Point((int)screenPosition.X, (int)screenPosition.Z - y - (int)(background.SrcRect.Height * scale / 2f * 0.3f));

            spriteBatch.Draw(background.Texture, new Vector2(renderPos.X, renderPos.Y), background.SrcRect, alphaColor, 0f, new Vector2(background.SrcRect.Width, background.SrcRect.Height) / 2f, new Vector2(scale, scale), SpriteEffects.None, depth);

            if (pogTexture != null)
            {
                // The pog is drawn at 40% of its source size times scale, centred on the gauge,
                // and the tint drawn over it takes the gauge colour.
                Rectangle pogRect = new Rectangle(renderPos.X, renderPos.Y, (int)(scale * pogTexture.SrcRect.Width * 0.4f), (int)(scale * pogTexture.SrcRect.Height * 0.4f));
                spriteBatch.Draw(pogTexture.Texture, pogRect, pogTexture.SrcRect, alphaColor, 0f, new Vector2(pogTexture.SrcRect.Width, pogTexture.SrcRect.Height) / 2f, SpriteEffects.None, depth);

                if (pogTint != null)
                {
                    spriteBatch.Draw(pogTint.Texture, pogRect, pogTint.SrcRect, color * alpha, 0f, new Vector2(pogTint.SrcRect.Width, pogTint.SrcRect.Height) / 2f, SpriteEffects.None, depth);
                }
            }

            if (drawHealthWhenFull || healthProgress < 1)
            {
                // The fill runs from the border height at 0 health to the height minus the border
                // at full health. With a 100-pixel interior, border 10 and half health, the fill
                // is 80*0.5+10 = 50 pixels. That strip is cut from the bottom and drawn
                // (100-50)*scale lower, so its bottom stays on the gauge bottom.
                int heightOffset = (int)((interior.SrcRect.Height - 2 * borderSize) * healthProgress + borderSize);
                spriteBatch.Draw(interior.Texture, new Vector2(renderPos.X, renderPos.Y + (interior.SrcRect.Height - heightOffset) * scale), new Rectangle(interior.SrcRect.X, interior.SrcRect.Bottom - heightOffset, interior.SrcRect.Width, heightOffset), color * alpha * 0.75f, 0f, new Vector2(interior.SrcRect.Width, interior.SrcRect.Height) / 2f, new Vector2(scale, scale), SpriteEffects.None, depth);
            }

            // Only gauges of size 2 or 3 at scale 0.5 or more show a positive number, centred at
            // half alpha.
            if (size >= 2 && scale >= 0.5f && text > 0)
            {
                string input = text.ToString();
                Vector2 stringSize = FontManager.GetFont(font).MeasureString(input);
                renderPos.Y -= (int)stringSize.Y / 2;
                renderPos.X -= (int)stringSize.X / 2;
                spriteBatch.DrawString(FontManager.GetFont(font), input, new Vector2(renderPos.X, renderPos.Y), alphaColor * 0.5f);
            }

            // Returns the scaled background height less 12 pixels.
            return (int)(background.SrcRect.Height * scale - 12f);
        }

        public override void DrawDecal(Team team)
        {
        }

        protected Color GetHealthColor(float health, float maxHealth)
        {
            // Colours are chosen by thirds of maxHealth: out of 100, a health of 30 gives the
            // callout colour, 50 gives yellow and 70 gives green. With maxHealth 0 and health 0
            // both tests fail, so the result is green.
            if (health < maxHealth / 3f)
            {
                return GUIManager.CalloutTextColor;
            }

            if (health < maxHealth * 2f / 3f)
            {
                return Color.Yellow * 0.75f;
            }

            return Color.Green * 0.75f;
        }
    }
    public abstract class EntityRenderer<T> : EntityCoreRenderer where T : DrawableEntity
    {
        protected bool IsOnScreen;
        protected Rectangle _destRect;
        protected Rectangle _reflectionRect;
        protected Vector3 _drawPos;
        protected bool HasShadow = true;

        protected T Entity
        {
            get
            {
                // The cast is unchecked, so the wrapped entity must be a T.
                return (T)_entity;
            }
        }

        public override Rectangle Bounds
        {
            get
            {
                return _destRect;
            }
        }

        public EntityRenderer(DrawableEntity ent)
            : base(ent)
        {
        }

        public override void DrawGhost(Team team)
        {
            Draw(team);
        }

        public override void Draw(Team team)
        {
            base.Draw(team);

            _drawPos = Entity.World.GetWorldPixelPosition(Entity.DrawPosition);

            if (_entity.Sprites.Count > 0)
            {
                // Tests sprites in order and stops at the first one on screen, so _destRect
                // describes that sprite, or the last sprite when none is on screen.
                foreach (AnimatedSprite sprite in _entity.Sprites)
                {
                    _destRect = sprite.GetDestinationRectangle(_drawPos, GetScale(), sprite.SpriteData.Pivot);
                    if (!sprite.SpriteData.IsDecal)
                    {
                        // The reflection rectangle is shifted below the sprite by 12 times the
                        // draw height plus pivot Z minus frame height; decal sprites keep the
                        // previous rectangle, which is still tested.
                        _reflectionRect = new Rectangle(
                            _destRect.X,
                            _destRect.Bottom + (int)(12 * _entity.DrawPosition.Y) + sprite.SpriteData.Pivot.Z - sprite.SpriteData.FrameHeight,
                            _destRect.Width,
                            _destRect.Height);
                    }
                    IsOnScreen = Entity.World.IsOnScreen(_destRect) || Entity.World.IsOnScreen(_reflectionRect);
                    // The pivot offset is applied after the on-screen test, so it affects only
                    // Bounds.
                    _destRect.Offset(sprite.SpriteData.Pivot.X, sprite.SpriteData.Pivot.Z);
                    if (IsOnScreen)
                    {
                        break;
                    }
                }
                return;
            }

            if (_entity.GetData().GetTexture() != null)
            {
                Vector3 worldPixelPosition = Entity.World.GetWorldPixelPosition(_entity.DrawPosition);
                // A plain texture is centred horizontally on the world pixel point, with its
                // bottom edge resting on it.
                _destRect = new Rectangle((int)worldPixelPosition.X - _entity.GetData().GetTexture().Width / 2, (int)worldPixelPosition.Z - _entity.GetData().GetTexture().Height, _entity.GetData().GetTexture().Width, _entity.GetData().GetTexture().Height);
                IsOnScreen = Entity.World.IsOnScreen(_destRect);
            }
            else
            {
                IsOnScreen = Entity.World.IsOnScreen(_entity);
            }
        }

        public override void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, UIControlMode controlMode)
        {
            GameRules gameRules = Entity.World.GetRules();
            // In the editor, draws a 3x3 dot at the entity's screen point, plus a faint line down
            // to the visible ground elevation when the entity is above it.
            if (gameRules.CurrentSessionUsage == GameRules.Usage.Editor && gameRules.ShowEntityHeights)
            {
                FInt visibleElevation = Entity.World.GetVisibleElevation(Entity.DrawPosition);
                Vector3 screenPosition = camera.GetScreenPosition(Entity.DrawPosition);
                Vector3 screenPosition2 = camera.GetScreenPosition(new FPoint(Entity.DrawPosition.X, visibleElevation, Entity.DrawPosition.Z));
                spriteBatch.Draw(TextureManager.SimpleTexture, new Rectangle((int)screenPosition.X - 1, (int)screenPosition.Z - 1, 3, 3), Color.White * 0.4f);
                if (Entity.WorldPosition.Y > visibleElevation)
                {
                    spriteBatch.Draw(TextureManager.SimpleTexture, new Rectangle((int)screenPosition.X, (int)screenPosition.Z, 1, (int)(screenPosition2.Z - screenPosition.Z)), Color.White * 0.2f);
                }
            }
        }

        /// <summary>
        /// Scales the sprite rectangles used for the on-screen test and Bounds.
        /// </summary>
        protected virtual float GetScale()
        {
            return 1f;
        }
    }
}

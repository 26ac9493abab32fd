/*
 * Renders decor entities: it picks a batching sprite type from the decor data, queues the sprites
 * each frame and keeps a bounding box in the world renderer's quad tree. Init must run first to
 * set colour, scale, depth and sprite type and to register the box; UpdateDrawInfo removes the box
 * and rebuilds it after the entity moves or changes. Drawing sets IsOnScreen and every Update
 * clears it, so wind gusts only start a wiggle on decor drawn since the last update. Wiggle sets a
 * damped oscillation that Update advances and DrawTintedDecor applies as the sprite angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ArmadaData;
using Armada.Utils;
using NuclearWinter.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics.EntityRenderers
{
    /// <summary>
    /// Bounds returns the quad-tree box, which can be larger than the sprite because it also covers
    /// the reflection and, when HasShadow is set, the shadow.
    /// </summary>
    public class DecorRenderer : EntityRenderer<Decor>, IQuadObject
    {
        private Vector2 _scale;
        private Color _color;
        private float _depth;
        private int _pixelElevation;
        private Rectangle _quadRect;

        private float WiggleAngle;
        private float WiggleTimer;
        private float WiggleAngleMax;
        private float WiggleProgress;
        private float WiggleSpeed;
        private float WiggleTime;

        private EntitySpriteBatcher.SpriteType _spriteType;
        private Rectangle _frameRect;

        public override Rectangle Bounds
        {
            get { return _quadRect; }
        }

        /// <summary>
        /// Fixed seed 0, so every renderer starts from the same sequence of wiggle values.
        /// </summary>
        private NetRandom _random = new NetRandom(0);

        public long LastTimeUpdated = -1L;

        private static Color GHOST_COLOR = Color.White * 0.25f;
        /// <summary>
        /// Gust wavelength in squared-distance units, used to turn distance to the gust into a
        /// phase in [0, 1).
        /// </summary>
        private static readonly FInt _gustPeriod = FInt.Create(400L);

        public DecorRenderer(DrawableEntity ent) : base(ent)
        {
        }

        /// <summary>
        /// 2 * Y * 6 is the same 12-pixels-per-unit elevation used in UpdateQuadTree; for example Y
        /// = 1, frame height 32 and pivot Y 28 give 12 - 32 + 28 = 8.
        /// </summary>
        private int GetPixelElevation(AnimatedSprite sprite)
        {
            return (int)(2 * Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + (FInt)sprite.SpriteData.Pivot.ToVector().Y);
        }

        public void Init()
        {
            DecorData data = Entity.GetData();

            _color = Color.White;
            _scale = Vector2.One * GetScale();
            _depth = Entity.World.GetWorldDepth(Entity.DrawPosition);

            // Order matters: obscuring beats stenciled, and blockers or unshadowed decor fall back
            // to Simple before Shadowed is chosen.
            _spriteType = data.ObscuresOtherEntities ? EntitySpriteBatcher.SpriteType.Obscurer
                : data.CanBeStenciled ? EntitySpriteBatcher.SpriteType.Outlined
                : (data.BlockMovement || !data.ApplyShadow) ? EntitySpriteBatcher.SpriteType.Simple
                : EntitySpriteBatcher.SpriteType.Shadowed;

            UpdateQuadTree();

            if (Entity.Sprites.Count > 0)
            {
                AnimatedSprite sprite = Entity.Sprites.First();
                _frameRect = sprite.SpriteData.GetFrameRect(0);
                _pixelElevation = GetPixelElevation(sprite);
            }

            _destRect = new Rectangle((int)_drawPos.X, (int)_drawPos.Z, (int)(_frameRect.Width * _scale.X), (int)(_frameRect.Height * _scale.Y));

            HasShadow = data.DrawShadow && Entity.GetData().BlockMovement;
        }

        public override void Remove()
        {
            base.Remove();
            Entity.World.Renderer.RemoveFromQuadTree(this);
        }

        /// <summary>
        /// The box is removed before it is rebuilt so the quad tree never keeps a stale entry.
        /// </summary>
        public void UpdateDrawInfo()
        {
            Entity.World.Renderer.RemoveFromQuadTree(this);

            if (Entity.Sprites.Count > 0)
            {
                AnimatedSprite sprite = Entity.Sprites.First();
                _frameRect = sprite.SpriteData.GetFrameRect(0);
                _pixelElevation = GetPixelElevation(sprite);
            }

            _destRect = new Rectangle((int)_drawPos.X, (int)_drawPos.Z, (int)(_frameRect.Width * _scale.X), (int)(_frameRect.Height * _scale.Y));
            _depth = Entity.World.GetWorldDepth(Entity.DrawPosition);

            UpdateQuadTree();
        }

        /// <summary>
        /// Editor-only decor outside the editor returns before being added, so it is never in the
        /// quad tree and _drawPos is left unchanged.
        /// </summary>
        private void UpdateQuadTree()
        {
            if (Entity.GetData().VisibleInEditorOnly && Entity.World.GetRules().CurrentSessionUsage != GameRules.Usage.Editor)
                return;

            _drawPos = Entity.World.GetWorldPixelPosition(Entity.DrawPosition);

            if (_entity.Sprites.Count > 0)
            {
                AnimatedSprite sprite = _entity.Sprites.First();

                _frameRect = sprite.SpriteData.GetFrameRect(0);

                int elevation = (int)(12 * _entity.DrawPosition.Y);

                _destRect = new Rectangle((int)_drawPos.X, (int)_drawPos.Z, (int)(_frameRect.Width * _scale.X), (int)(_frameRect.Height * _scale.Y));
                // The reflection rectangle starts below the sprite, offset by elevation plus pivot
                // Z minus frame height.
                _reflectionRect = new Rectangle(_destRect.X, _destRect.Bottom + (elevation + sprite.SpriteData.Pivot.Z - sprite.SpriteData.FrameHeight), _destRect.Width, _destRect.Height);

                Rectangle spriteRect = sprite.GetDestinationRectangle(_drawPos, 1f, sprite.SpriteData.Pivot);
                // The box starts at the higher and more left of the sprite and the reflection, and
                // reaches down to whichever bottom is lower.
                Point topLeft = new Point(Math.Min(spriteRect.X, _reflectionRect.X - sprite.SpriteData.Pivot.X),
                                          Math.Min(spriteRect.Y, _reflectionRect.Y - sprite.SpriteData.Pivot.Z));

                _quadRect = new Rectangle(topLeft.X, topLeft.Y, _destRect.Width, Math.Max(_destRect.Bottom, _reflectionRect.Bottom) - topLeft.Y);

                if (HasShadow)
                {
                    Vector3[] shadowVerts;
                    Vector2[] shadowTexCoords;
                    Rectangle shadowSource;
                    Vector2 shadowOrigin;
                    SpriteEffects shadowEffects;
                    bool shadowFlipped;

                    sprite.GetShadowVerts(_drawPos, Vector2.One * GetScale(), 0f, elevation,
                        Entity.World.Weather.Data.TimeOfDay, Entity.World.Weather.Data.SunPosition,
                        out shadowVerts, out shadowTexCoords, out shadowSource, out shadowOrigin, out shadowEffects, out shadowFlipped);

                    int left = _quadRect.X;
                    int top = _quadRect.Y;
                    int right = _quadRect.Right;
                    int bottom = _quadRect.Bottom;

                    // Grows the box to cover every projected shadow vertex, so a long shadow at
                    // low sun still counts as visible.
                    foreach (Vector3 vert in shadowVerts)
                    {
                        if (vert.X < left)
                            left = (int)vert.X;
                        else if (vert.X > right)
                            right = (int)vert.X;

                        if (vert.Y < top)
                            top = (int)vert.Y;
                        else if (vert.Y > bottom)
                            bottom = (int)vert.Y;
                    }

                    _quadRect = new Rectangle(left, top, right - left, bottom - top);
                }
            }

            Entity.World.Renderer.AddToQuadTree(this);
        }

        public override void DrawGhost(Team team)
        {
            _color = GHOST_COLOR;
            base.DrawGhost(team);
        }

        public override void DrawTinted(Team team, Color tint)
        {
            DrawTintedDecor(team, tint, true);
        }

        /// <summary>
        /// pureTint swaps both decal and normal sprite types to PureTint and turns off the shadow,
        /// used for tinted overlays.
        /// </summary>
        private void DrawTintedDecor(Team team, Color tint, bool pureTint)
        {
            IsOnScreen = true;

            float angle = 0f;
            DecorData data = Entity.GetData();

            // The wind angle is applied only when the decor's grid cell is visible to the viewing
            // team.
            if (data.WiggleInWind && Entity.World.GetVisible(team, Entity.GridPosition))
                angle = WiggleAngle;

            EntitySpriteBatcher.SpriteType decalType = pureTint ? EntitySpriteBatcher.SpriteType.PureTint : EntitySpriteBatcher.SpriteType.Decal;
            EntitySpriteBatcher.SpriteType spriteType = pureTint ? EntitySpriteBatcher.SpriteType.PureTint : _spriteType;

            int cameraIndex = CameraTeam(team);

            foreach (AnimatedSprite sprite in Entity.Sprites)
            {
                if (sprite.SpriteData.IsDecal)
                {
                    // Decals are queued at the raw draw position with their own elevation and no
                    // rotation, so they never wiggle.
                    sprite.QueueSprite(decalType, cameraIndex, _drawPos, 0f, tint, Color.White, Vector2.One, _depth, GetPixelElevation(sprite), 0f, 0, true);
                }
                else
                {
                    sprite.QueueSprite(spriteType, cameraIndex, _destRect, _frameRect, 0f, tint, Color.White, _scale, _depth, _pixelElevation, angle, 0, data.DrawReflection);

                    if (Entity.World.Script.ShouldDrawShadows && HasShadow && !pureTint)
                    {
                        sprite.QueueVertexBuffer(cameraIndex, _drawPos, _scale, angle, 0,
                            Entity.World.Weather.Data.TimeOfDay, Entity.World.Weather.Data.SunPosition);
                    }
                }
            }
        }

        public override void Draw(Team team)
        {
            DrawTintedDecor(team, Color.White, false);
        }

        /// <summary>
        /// While a wiggle runs the angle is max * (timer / duration) * sin(progress): with max 10,
        /// half the duration left and progress pi/2 it is 5. When the timer runs out all three
        /// values reset to zero.
        /// </summary>
        public override void Update(FInt dt)
        {
            if (WiggleTimer > 0f)
            {
                WiggleTimer -= (float)dt;
                WiggleProgress += (float)dt * WiggleSpeed;

                if (WiggleTimer <= 0f)
                {
                    WiggleAngle = 0f;
                    WiggleProgress = 0f;
                    WiggleAngleMax = 0f;
                }
                else
                {
                    WiggleAngle = WiggleAngleMax * (WiggleTimer / WiggleTime) * (float)Math.Sin(WiggleProgress);
                }
            }
            else if (IsOnScreen && Entity.GetData().WiggleInWind)
            {
                // Squared XZ distance to the gust, modulo 400, divided by 400: a phase in [0, 1)
                // that bands decor by distance.
                FInt gustPhase = (Entity.World.Weather.CurrentWindGustPosition - Entity.WorldPosition).LengthSquaredXZ() % _gustPeriod / _gustPeriod;

                // A gust starts a wiggle when current wind times the phase beats the weather's
                // base wind speed; with current 12 and base 6 the phase must exceed 0.5, and the
                // magnitude is 12 / 6 = 2.
                if (Entity.World.Weather.WindSpeed * gustPhase > (FInt)Entity.World.Weather.Data.WindSpeed)
                    Wiggle((float)Entity.World.Weather.WindSpeed / 6f);
            }

            // Cleared every tick; only a draw sets it again.
            IsOnScreen = false;
        }

        public override void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, UIControlMode controlMode)
        {
            base.DrawHUD(spriteBatch, camera, observerMode, controlMode);
        }

        /// <summary>
        /// The timer takes the larger of its current value and a new random time, so a fresh wiggle
        /// never cuts a running one short, and WiggleTime restarts the decay from full. Speed
        /// scales with magnitude squared and the angle with magnitude: magnitude 2 gives 4x speed
        /// and 2x angle. WiggleProgress is not reset, so the sine phase carries on.
        /// </summary>
        public void Wiggle(float magnitude = 1f)
        {
            DecorData data = Entity.GetData();

            WiggleTimer = Math.Max(WiggleTimer, _random.NextSingle() * (data.MaxWiggleTime - data.MinWiggleTime) + data.MinWiggleTime);
            WiggleTime = WiggleTimer;
            WiggleSpeed = (_random.NextSingle() * (data.MaxWiggleSpeed - data.MinWiggleSpeed) + data.MinWiggleSpeed) * magnitude * magnitude;
            WiggleAngleMax = Math.Max(WiggleAngleMax, (_random.NextSingle() * (data.MaxWiggleAngle - data.MinWiggleAngle) + data.MinWiggleAngle) * magnitude);
        }
    }
}

/*
 * Draws plain gameplay entities. Entities that are being removed or sit on unexplored cells are
 * skipped. Each sprite billboard is queued at the draw position and its sprite's draw elevation;
 * with no billboards, the data texture is drawn through DrawSimple, rotated from the velocity.
 * Update, Remove and DrawHUD do nothing.
 */
using Armada.Graphics;
using ArmadaData;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using System;

namespace Armada.Graphics.EntityRenderers
{
    public class BasicRenderer : EntityRenderer<GameplayEntity>
    {

        public BasicRenderer(DrawableEntity ent) : base(ent)
        {

        }

        public override void Remove()
        {
        }

        public override void Update(FInt dt)
        {

        }

        public override void Draw(Team team)
        {
            if( Entity.IsRemoving())
            {
                return;
            }

            if( _entity.World.GetExplored(team, _entity.GridPosition))
            {
                if (Entity.SpriteBillboards.Count > 0)
                {
                    foreach (var sprite in Entity.SpriteBillboards)
                    {
                        // Same precedence as for actors, but without the PureTint option.
                        var spriteDrawMethod = Entity.GetData().ObscuresOtherEntities ?
                            EntitySpriteBatcher.SpriteType.Obscurer :
                                Entity.GetData().CanBeStenciled ?
                                    EntitySpriteBatcher.SpriteType.Outlined :
                                    EntitySpriteBatcher.SpriteType.Simple;

                        sprite.QueueSprite(spriteDrawMethod, CameraTeam(team), Entity.World.GetWorldPixelPosition(_entity.DrawPosition), sprite.SpriteData.DrawElevation, Color.White, Entity.GetColor(),
                                                Vector2.One, Entity.World.GetWorldDepth(_entity.DrawPosition),
                                                (int)(2 * Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + (FInt)sprite.SpriteData.Pivot.ToVector().Y));
                    }
                }
                else
                {
                    // The angle is atan2((-vy + 2 * (vx + vz)) / 3, vx - vz). For example,
                    // velocity (1,0,0) gives atan2(0.667, 1), about 0.59 radians, and zero
                    // velocity gives 0.
                    float rotationAngle = (float)Math.Atan2((-(float)Entity.Velocity.Y + ((float)Entity.Velocity.X + (float)Entity.Velocity.Z) * 2) / 3d, (float)Entity.Velocity.X - (float)Entity.Velocity.Z);
                    DrawSimple(CameraTeam(team), _drawElevation, Entity.GetData().Texture, Color.White, true, rotationAngle);
                }
            }

        }

        public override void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, UIControlMode controlMode )
        {
            
        }

    }
}

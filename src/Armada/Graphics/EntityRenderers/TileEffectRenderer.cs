/*
 * Draws tile effects on explored cells: billboards through DrawSimple and decals through the
 * sprite batcher, both tinted with the entity color. Effects being removed draw nothing, and
 * editor-only effects are hidden outside editor sessions. The decal pass also writes an
 * editor-only effect's group name above it when trigger names are shown. Update and DrawHUD do
 * nothing.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics.EntityRenderers
{
    public class TileEffectRenderer : EntityRenderer<TileEffect>
    {
        public TileEffectRenderer(TileEffect ent) : base(ent)
        {
        }

        public override void Update(FInt dt)
        {
        }

        public override void Draw(Team team)
        {
            if (Entity.IsRemoving())
            {
                return;
            }
            if (Entity.GetData().OnlyDrawInEditor && Entity.World.GetRules().CurrentSessionUsage != GameRules.Usage.Editor)
            {
                return;
            }
            if (Entity.World.GetExplored(team, Entity.GridPosition))
            {
                foreach (AnimatedSprite sprite in Entity.SpriteBillboards)
                {
                    DrawSimple(CameraTeam(team), 0f, sprite.SpriteData.Texture, Entity.GetColor(), true, 0f);
                }
            }
        }

        public override void DrawDecal(Team team)
        {
            // The base decal pass runs even for effects that are being removed.
            base.DrawDecal(team);
            if (Entity.IsRemoving())
            {
                return;
            }
            // The label depends on ShowTriggerNames rather than on editor usage, and it needs a
            // non-empty group.
            if (Entity.GetData().OnlyDrawInEditor && Entity.World.GetRules().ShowTriggerNames && !string.IsNullOrEmpty(Entity.Group))
            {
                Vector3 worldPos = Entity.World.GetWorldPixelPosition(Entity.DrawPosition);
                SpriteFont font = FontManager.GetFont(FontManager.GameFont.eEditorWorldTextFont);
                Vector2 textSize = font.MeasureString(Entity.Group);
                // Centred horizontally on the effect and raised by the text height so that it sits
                // above the point.
                Singleton<SpriteRenderer>.Use.DrawString(font, new Vector2(worldPos.X - textSize.X / 2f, worldPos.Z - textSize.Y), Entity.Group, Color.White);
            }
            if (Entity.World.GetExplored(team, Entity.GridPosition))
            {
                foreach (AnimatedSprite decal in Entity.SpriteDecals)
                {
                    // Decals are drawn in white with the entity color as tint at unit scale, using
                    // the same sort value as structure decals.
                    decal.QueueSprite(EntitySpriteBatcher.SpriteType.Decal, CameraTeam(team), Entity.World.GetWorldPixelPosition(_entity.DrawPosition), 0f, Color.White, Entity.GetColor(), Vector2.One, decal.SpriteData.DrawElevation,
                        (int)(2 * Entity.DrawPosition.Y * 6 - decal.SpriteData.FrameHeight + (FInt)decal.SpriteData.Pivot.ToVector().Y), 0f, 0, true);
                }
            }
        }

        public override void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, NuclearWinter.UI.UIControlMode controlMode)
        {
        }
    }
}

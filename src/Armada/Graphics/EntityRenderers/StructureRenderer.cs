/*
 * Draws structures for a team's view: ground decals, billboard sprites turned to one of four
 * facings, shadows, frozen ghost copies, and a HUD with a sell timer, a pog and health bar, or a
 * queued label. When Draw renders a live structure, it copies each sprite's animation, its frame
 * and the facing angle into the team's ghost at the same cell. That ghost's Update replays them
 * paused, and DrawGhost turns the ghost by the saved angle, so the ghost shows the structure as it
 * last looked. All colors come from one helper that blends toward red with recent damage unless a
 * tint override is set.
 */
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics.EntityRenderers
{
    public class StructureRenderer : BuildableRenderer<Structure>
    {
        /// <summary>
        /// The first sprite with an animation named flagidle, or null when no sprite has one.
        /// </summary>
        private AnimatedSprite _flagSprite;
        /// <summary>
        /// Written by the live structure's Draw into a ghost's renderer; entry i matches
        /// Entity.Sprites[i] and LastSeenFrame[i].
        /// </summary>
        internal List<string> LastSeenState;
        internal List<int> LastSeenFrame;
        /// <summary>
        /// Facing saved by the live structure's Draw; DrawGhost turns the ghost's sprites by it.
        /// </summary>
        internal FInt LastSeenAngle;

        public StructureRenderer(DrawableEntity ent) : base(ent)
        {
            _flagSprite = Entity.Sprites.Find(s => s.SpriteData.Animations.Any(anim => anim.Name == "flagidle"));
            LastSeenFrame = new List<int>();
            LastSeenState = new List<string>();
            // A refund timer sprite is created only for structures whose data gives them a sell
            // time.
            if (Entity.GetData().SellTime > 0)
            {
                _refundTimerSprite = _entity.World.Sprites.Create();
                _refundTimerSprite.Init(ArmadaData.SpriteData.GetData("refund_timer"), 0, null);
            }
        }

        public override void DrawDecal(Team team)
        {
            if (!IsOnScreen)
            {
                return;
            }
            Color color;
            GetRenderColor(out color);
            DrawTintedDecal(team, color, Entity.GetColor(), false);
        }

        public void DrawTintedDecal(Team team, Color color, Color tint, bool pureTint)
        {
            // Cells the team has not explored show no decals, even when on screen.
            if (!Entity.World.GetExplored(team, _entity.GridPosition))
            {
                return;
            }
            float scale = GetScale();
            foreach (AnimatedSprite decal in Entity.SpriteDecals)
            {
                Vector3 drawPos = Entity.World.GetWorldPixelPosition(Entity.DrawPosition);
                // In the tinted overlay pass, PureTint replaces the Decal sprite type.
                EntitySpriteBatcher.SpriteType spriteType = pureTint ? EntitySpriteBatcher.SpriteType.PureTint : EntitySpriteBatcher.SpriteType.Decal;
                // The last integer is 12 times the draw height, minus the frame height, plus the
                // pivot's Y; for height 1, frame height 64 and pivot Y 40 it is 12 - 64 + 40 =
                // -12. DrawSprite and TileEffectRenderer compute it the same way.
                decal.QueueSprite(spriteType, CameraTeam(team), drawPos, 0f, color, tint, Vector2.One * scale, decal.SpriteData.DrawElevation,
                    (int)(2 * Entity.DrawPosition.Y * 6 - decal.SpriteData.FrameHeight + (FInt)decal.SpriteData.Pivot.ToVector().Y), 0f, 0, true);
            }
        }

        public override void DrawTinted(Team team, Color tint)
        {
            if (!IsOnScreen)
            {
                return;
            }
            // Refineries get no tinted decal; only their billboards are tinted.
            if (!Entity.GetData().Refinery)
            {
                DrawTintedDecal(team, tint, Entity.GetColor(), true);
            }
            // The tinted pass never draws shadows.
            DrawStructure(tint, team, false, true);
        }

        private void DrawStructure(Color color, Team team, bool drawShadow, bool pureTint)
        {
            FInt angle = GetAngle();
            foreach (AnimatedSprite sprite in Entity.SpriteBillboards)
            {
                DrawSprite(CameraTeam(team), sprite, color, angle, pureTint);
                // A shadow needs both the caller's request and the script's ShouldDrawShadows.
                if (drawShadow && Entity.World.Script.ShouldDrawShadows)
                {
                    // The shadow sits on the ground below the structure at the draw X and Z; the
                    // int cast truncates, so a draw height of 3.5 over ground at 2 gives a height
                    // of 1.
                    int heightAboveGround = (int)(Entity.DrawPosition.Y - Entity.World.GetVisibleElevation(Entity.DrawPosition));
                    Vector3 groundPos = Entity.World.GetWorldPixelPosition(new FPoint(Entity.DrawPosition.X, Entity.World.GetVisibleElevation(Entity.DrawPosition), Entity.DrawPosition.Z));
                    sprite.QueueVertexBuffer(CameraTeam(team), groundPos, Vector2.One * GetScale(), 0f, heightAboveGround, Entity.World.Weather.Data.TimeOfDay, Entity.World.Weather.Data.SunPosition);
                }
            }
        }

        private void DrawSprite(int cameraTeam, AnimatedSprite sprite, Color color, FInt angle, bool pureTint)
        {
            float scale = GetScale();
            // Shifting by a quarter pi centres each facing on an axis. Angle 0 becomes -π/4 (sin <
            // 0, cos > 0, facing 0), π/2 becomes π/4 (facing 1), π becomes 3π/4 (facing 3) and
            // -π/2 becomes -3π/4 (facing 2).
            angle -= FIntConst.PiOver2 / 2;
            FInt sin = FInt.Sin(angle);
            FInt cos = FInt.Cos(angle);
            // When sin or cos is exactly zero, no branch matches and the sprite keeps its previous
            // facing.
            if (sin > 0 && cos > 0)
            {
                sprite.SetAngle(1);
            }
            else if (sin > 0 && cos < 0)
            {
                sprite.SetAngle(3);
            }
            else if (sin < 0 && cos > 0)
            {
                sprite.SetAngle(0);
            }
            else if (sin < 0 && cos < 0)
            {
                sprite.SetAngle(2);
            }
            float depth = Entity.World.GetWorldDepth(Entity.DrawPosition);
            // Order of precedence: pure tint, then obscurer, then stenciled outline, otherwise
            // simple.
            EntitySpriteBatcher.SpriteType spriteType = pureTint ? EntitySpriteBatcher.SpriteType.PureTint
                : Entity.GetData().ObscuresOtherEntities ? EntitySpriteBatcher.SpriteType.Obscurer
                : Entity.GetData().CanBeStenciled ? EntitySpriteBatcher.SpriteType.Outlined
                : EntitySpriteBatcher.SpriteType.Simple;
            Color tint = _tintOverride ?? Entity.GetColor();
            // Reads _drawPos as it is stored and never sets it; DrawGhost assigns it before its
            // drawing loop.
            sprite.QueueSprite(spriteType, cameraTeam, _drawPos, 0f, color, tint, Vector2.One * scale, depth,
                (int)(2 * Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + (FInt)sprite.SpriteData.Pivot.ToVector().Y), 0f, 0, true);
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);
            // Ghost sprites are held on the recorded animation and frame on every update; sprites
            // with no recorded entry are left alone.
            if (Entity.IsGhost)
            {
                for (int i = 0; i < Entity.Sprites.Count; i++)
                {
                    AnimatedSprite sprite = Entity.Sprites[i];
                    if (i < LastSeenState.Count)
                    {
                        sprite.PlayAnimation(LastSeenState[i], 0);
                        sprite.Frame = LastSeenFrame[i];
                        sprite.Paused = true;
                    }
                }
            }
        }

        private FInt GetAngle()
        {
            FInt angle;
            // Faces the current behavior's target when the target resolves, using Atan2 of the Z
            // and X offsets; otherwise it uses the stored entity angle.
            if (Entity.CurBehavior != null && Entity.CurBehavior.Target.Get(Entity.World) != null)
            {
                FPoint delta = Entity.CurBehavior.Target.Get(Entity.World).WorldPosition - Entity.WorldPosition;
                angle = FInt.Atan2(delta.Z, delta.X);
            }
            else
            {
                angle = _entity.Angle;
            }
            return angle;
        }

        public override void Draw(Team team)
        {
            // The base draw runs before every visibility check below.
            base.Draw(team);
            if (!Entity.World.GetExplored(team, _entity.GridPosition))
            {
                return;
            }
            // A structure still in its owner's build queue is hidden from views whose team is not
            // local.
            if (Entity.Faction != null && Entity.World.Factions.ContainsKey(Entity.PlayerIndex) && Entity.World.Factions[Entity.PlayerIndex].Army.BuildQueue.Contains(Entity) && !Entity.World.IsTeamLocal(Entity.Faction.Team))
            {
                return;
            }
            if (!IsOnScreen)
            {
                return;
            }
            // The structure is drawn if any footprint tile is visible to the team, or while it is
            // temporarily visible.
            bool anyTileVisible = false;
            foreach (Point2 tile in Entity.GetData().Tiles)
            {
                if (Entity.World.GetVisible(team, Entity.GridPosition + tile))
                {
                    anyTileVisible = true;
                }
            }
            if (!anyTileVisible && !IsTempVisible())
            {
                return;
            }
            // A null team skips the ghost refresh and the cloak check and draws directly.
            if (team != null)
            {
                // The ghost is matched by grid position alone, taking the first Structure found;
                // this refresh comes before the cloak check, so a cloaked structure still updates
                // the viewing team's ghost.
                GameplayEntity ghost = team.GhostStructures.Values.FirstOrDefault(x => x is Structure && x.GridPosition == Entity.GridPosition);
                if (ghost != null)
                {
                    StructureRenderer ghostRenderer = ghost.Renderer as StructureRenderer;
                    // Both lists are rebuilt together so that their indices stay aligned with
                    // Entity.Sprites.
                    ghostRenderer.LastSeenState.Clear();
                    ghostRenderer.LastSeenFrame.Clear();
                    foreach (AnimatedSprite sprite in Entity.Sprites)
                    {
                        ghostRenderer.LastSeenState.Add(sprite.Animation);
                        ghostRenderer.LastSeenFrame.Add(sprite.Frame);
                    }
                    ghostRenderer.LastSeenAngle = GetAngle();
                }
                // While cloak is active or exiting, only the owning team sees the structure.
                if (Entity.IsPostureActiveOrExiting(PostureType.CLOAK) && team != Entity.Team)
                {
                    return;
                }
            }
            Color color;
            GetRenderColor(out color);
            DrawStructure(color, team, true, false);
        }

        public override void DrawGhost(Team team)
        {
            base.Draw(team);
            if (!IsOnScreen)
            {
                return;
            }
            // Stored for DrawSprite, which reads this field.
            _drawPos = Entity.World.GetWorldPixelPosition(Entity.DrawPosition);
            List<AnimatedSprite> sprites = Entity.Sprites;
            if (Entity.Sprites.Count == 0)
            {
                return;
            }
            AnimatedSprite first = sprites.First();
            _destRect = first.GetDestinationRectangle(_drawPos, GetScale(), first.SpriteData.Pivot);
            // The reflection rectangle is the destination rectangle moved down by 12 times the
            // draw height plus the pivot's Z minus the frame height; the ghost is skipped only
            // when both rectangles are off screen.
            _reflectionRect = new Rectangle(_destRect.X, _destRect.Bottom + (int)(12 * _entity.DrawPosition.Y) + first.SpriteData.Pivot.Z - first.SpriteData.FrameHeight, _destRect.Width, _destRect.Height);
            if (!Entity.World.IsOnScreen(_destRect) && !Entity.World.IsOnScreen(_reflectionRect))
            {
                return;
            }
            if (Entity.SpriteBillboards.Count == 0)
            {
                return;
            }
            // While the live structure is temporarily visible, it is drawn in its own right and
            // the ghost is hidden.
            if (Entity.GhostParent.Get(Entity.World) != null)
            {
                StructureRenderer parentRenderer = Entity.GhostParent.Get(Entity.World).Renderer as StructureRenderer;
                if (parentRenderer.IsTempVisible())
                {
                    return;
                }
            }
            Color color;
            GetRenderColor(out color);
            // A ghost with no live parent is scaled to a quarter on every channel, so white
            // becomes (0.25, 0.25, 0.25, 0.25).
            if (Entity.GhostParent.Get(Entity.World) == null)
            {
                color *= 0.25f;
            }
            foreach (AnimatedSprite sprite in Entity.SpriteBillboards)
            {
                // Facing comes from the saved angle, not from GetAngle.
                DrawSprite(CameraTeam(team), sprite, color, LastSeenAngle, false);
                if (Entity.World.Script.ShouldDrawShadows)
                {
                    // Ghost shadows are drawn at height 0 at the draw position.
                    sprite.QueueVertexBuffer(CameraTeam(team), _drawPos, Vector2.One * GetScale(), 0f, 0, Entity.World.Weather.Data.TimeOfDay, Entity.World.Weather.Data.SunPosition);
                }
            }
        }

        private void GetRenderColor(out Color color)
        {
            // An override color wins outright.
            if (_tintOverride.HasValue)
            {
                color = _tintOverride.Value;
                return;
            }
            // The lerp amount is (1 - _damageFade) * 0.75 + 0.25: a _damageFade of 0 gives pure
            // white, and 1 gives 0.25, a color three quarters red.
            color = Color.Lerp(Color.Red, Color.White, (1f - _damageFade) * 0.75f + 0.25f);
        }

        public override void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, NuclearWinter.UI.UIControlMode controlMode)
        {
            if (!_entity.IsVisible(camera.Team, true))
            {
                return;
            }
            if (!_entity.ShowHud)
            {
                return;
            }
            // This is the same build-queue hiding as in Draw, but it is decided by
            // camera.CanViewTeam.
            if (Entity.Faction != null && Entity.World.Factions.ContainsKey(Entity.PlayerIndex) && Entity.World.Factions[Entity.PlayerIndex].Army.BuildQueue.Contains(Entity) && !camera.CanViewTeam(Entity.Faction.Team))
            {
                return;
            }
            if (!IsOnScreen)
            {
                return;
            }
            // Own-team health is hidden when the script turns actor health off.
            if (!Entity.World.Script.ShowActorHealth && Entity.Team == camera.Team)
            {
                return;
            }
            // Guards the divisions by zoom, standard zoom and max health further down.
            if (camera.Zoom == 0 || camera.StandardZoom == 0 || Entity.GetMaxHealth() == 0)
            {
                return;
            }
            base.DrawHUD(spriteBatch, camera, observerMode, controlMode);
            Armada.Behaviors.Production production = Entity.GetBehavior<Armada.Behaviors.Production>();
            int barNumber = 0;
            int hudOffset = 0;
            if (Entity.SellProgress > 0)
            {
                _buttonTimerText = Localization.Get(ArmadaData.LocString.HUD_Selling, "");
                _buttonTimerAlpha = 1f;
                _buttonTimerAction = null;
                // The time fraction is the remaining sell time over the total, capped at 1; a
                // SellTime of 4 with progress 1 gives 0.75.
                _buttonTimerTime = System.Math.Min(1f, (float)((Entity.GetData().SellTime - Entity.SellProgress) / Entity.GetData().SellTime));
                float pulseScale = 0.75f + 0.75f * (1f - GameUtils.RenderPulse(6f));
                DrawButtonTimer(controlMode, spriteBatch, camera, Entity.DrawPosition, (int)(Entity.GetData().HealthBarYOffset * camera.Zoom), _buttonTimerTime, _buttonTimerAlpha, _buttonTimerText, _buttonTimerAction, false, pulseScale);
            }
            else if (Entity.TargetingAllowed() || !Entity.BuildComplete)
            {
                // Unit info needs a Production behavior and one of these: the camera's own team, a
                // camera team index of -1, or data that reveals the unit type.
                bool showUnitInfo = (camera.TeamIndex == Entity.TeamIndex || camera.TeamIndex == -1 || Entity.GetData().RevealUnitType) && production != null;
                bool showPog = showUnitInfo && Entity.GetData().ShowPog;
                bool gristmillPog = false;
                // A gristmill with no unit info still shows a pog while its XP is under 4 and it
                // is below its max level.
                if (!showPog && Entity.GetData() == DataSet.Active.GristmillData && Entity.XP < 4 && Entity.Level < Entity.GetData().MaxLevel)
                {
                    showPog = true;
                    gristmillPog = true;
                }
                // The bar appears when there is a pog or any damage.
                if (showPog || Entity.Health < Entity.GetMaxHealth())
                {
                    RectTexture pogTexture = showUnitInfo ? DataTextureExtensions.Get(Entity.GetData().PogTexture, true) : null;
                    RectTexture pogTint = showUnitInfo ? DataTextureExtensions.Get(Entity.GetData().PogTint, true) : null;
                    Color barColor = Entity.GetColor();
                    // Pog size scales with the zoom ratio; StandardZoom 2 with Zoom 1 gives a
                    // factor of 1 - 1/2 = 0.5.
                    float pogScale = camera.PogScale * (1f - (float)(camera.StandardZoom - camera.Zoom) / (float)camera.StandardZoom);
                    if (showUnitInfo)
                    {
                        barColor *= 0.5f;
                    }
                    float healthFraction = 0f;
                    float fadeAlpha = camera.GetPogFadeAlpha();
                    // A queued structure keeps a health fraction of zero and gets a Queued label
                    // box instead: 52 pixels wider than the text, 40 tall, and vertically centred
                    // on the bar's height offset.
                    if (Entity.Faction == null || !Entity.World.Factions.ContainsKey(Entity.PlayerIndex) || !Entity.World.Factions[Entity.PlayerIndex].Army.BuildQueue.Contains(Entity))
                    {
                        healthFraction = (float)Entity.Health / (float)Entity.GetMaxHealth();
                    }
                    else
                    {
                        SpriteFont font = FontManager.GetFont(FontManager.GameFont.SnowstormRegular24);
                        Vector2 textSize = font.MeasureString(Localization.Get(ArmadaData.LocString.HUD_Queued, ""));
                        Vector3 screenPos = camera.GetScreenPosition(Entity.DrawPosition);
                        RectTexture background = DataTextureExtensions.Get(new DataTexture("atlas", "ui", "blackbg_keymessage"), true);
                        Point boxSize = new Point((int)(textSize.X + 52f), 40);
                        Point boxPos = new Point((int)screenPos.X, (int)screenPos.Z - (int)(Entity.GetData().HealthBarYOffset * camera.Zoom) - boxSize.Y / 2);
                        float depth = camera.GetScreenDepth(screenPos.Y);
                        spriteBatch.Draw(background.Texture, new Rectangle(boxPos.X, boxPos.Y, boxSize.X, boxSize.Y), background.SrcRect, Color.White * fadeAlpha, 0f, Vector2.Zero, SpriteEffects.None, depth);
                        spriteBatch.DrawString(font, Localization.Get(ArmadaData.LocString.HUD_Queued, ""), new Vector2(boxPos.X + 30, boxPos.Y + 8), GUIManager.MenuTextColor * fadeAlpha);
                    }
                    if (Entity.GetData() == DataSet.Active.GristmillData)
                    {
                        // Gristmills print their whole health value on the bar.
                        barNumber = Entity.Health.IntValue;
                    }
                    // The bar's returned height, divided by zoom, is added to hudOffset so that
                    // the status effects drawn next start past it.
                    hudOffset += (int)(DrawHealthBar(spriteBatch, camera, Entity.DrawPosition, GetHealthBarSize(camera), (int)(Entity.GetData().HealthBarYOffset * camera.Zoom) + hudOffset, healthFraction, barColor, pogScale, fadeAlpha, barNumber, FontManager.GameFont.eTinyFont, pogTexture, pogTint, gristmillPog) / camera.Zoom);
                }
            }
            // Runs after the selling branch, after the bar branch, and when neither applies.
            DrawStatusEffects(spriteBatch, camera, ref hudOffset);
        }
    }
}

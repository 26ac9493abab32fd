/*
 * Renders actor entities in the world and draws their on-screen HUD. Update computes the entity's
 * draw position through GetUpdatedDrawPosition, which either replays the local player's unapplied
 * inputs for its commander or extrapolates other actors' thrust. Update also fires water enter and
 * exit events on state changes and picks a facing angle from player input or the current behavior
 * target. Draw adds a short hit nudge that DamageEvent sets, then queues every sprite billboard
 * with its tint, faction overlay, muzzle flash and shadow. DrawHUD resets _hudYOffset and then
 * adds to it so the health bar, status effects and button timer stack vertically.
 */
using Armada.Behaviors;
using Armada.Graphics;
using ArmadaData;
using static ArmadaData.Bindings;
using ArmadaDebug;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using System;
using System.Threading;

namespace Armada.Graphics.EntityRenderers
{
    public class ActorRenderer : BuildableRenderer<Actor>
    {
        /// <summary>
        /// Facing angle, recomputed in Update; GetDesiredAngle falls back to it when no aiming
        /// weapon overrides it.
        /// </summary>
        FInt _angle;
        /// <summary>
        /// Horizontal hit displacement set by DamageEvent: its Y is zeroed and its length is scaled
        /// to NUDGE_DISTANCE after normalizing.
        /// </summary>
        FPoint _nudge;
        /// <summary>
        /// Counts down from NUDGE_TIME inside Draw; zero means no nudge is applied.
        /// </summary>
        FInt _nudgeTimer;
        
        /// <summary>
        /// Nudge duration is in the units of GameWrapper.FrameTime; NUDGE_DISTANCE is the peak
        /// offset in world units.
        /// </summary>
        const float NUDGE_TIME = 0.1f;
        const float NUDGE_DISTANCE = 0.2f;

        /// <summary>
        /// Scratch physics state. GetUpdatedDrawPosition rebuilds it from the entity before every
        /// prediction, so predicted moves never build up across frames, and its WorldPosition
        /// becomes the draw position.
        /// </summary>
        Actor.PhysicalUpdateActor _physicalUpdateData;
        /// <summary>
        /// Water state from the previous Update, compared with the current one so that OnEnterWater
        /// and OnExitWater fire once per transition rather than every update.
        /// </summary>
        bool _inWater;

        /// <summary>
        /// Vertical HUD stacking offset. DrawHUD resets it to zero and then grows it, and
        /// IncrementHudYOffset lets other code push later elements further down.
        /// </summary>
        int _hudYOffset = 0;
        public int GetHudYOffset()
        {
            return _hudYOffset;
        }
        public void IncrementHudYOffset(int y)
        {
            _hudYOffset += y;
        }

        public ActorRenderer(DrawableEntity ent) : base(ent)
        {
            _physicalUpdateData = new Actor.PhysicalUpdateActor(Entity);
            // Only commanders and actors with a positive sell time get a refund timer sprite.
            if( Entity.GetData().IsCommander || Entity.GetData().SellTime > 0 )
            {
                _refundTimerSprite = _entity.World.Sprites.Create();
                _refundTimerSprite.Init(SpriteData.GetData("refund_timer"), 0);
            }
        }

        public override void Remove()
        {

            base.Remove();

        }

        /// <summary>
        /// Only bullet and crit hits, or explosion and melee hits, from a non-null source start a
        /// nudge; other damage types are ignored. Bullets push along the attacker's XZ velocity,
        /// for example velocity (3,0,4) normalizes to (0.6,0,0.8) and scales to (0.12,0,0.16).
        /// Explosions and melee use the direction from this actor toward the attacker.
        /// </summary>
        public void DamageEvent(FInt d, WeaponData.DamageType damageType, GameplayEntity from)
        {
            if( from != null && Entity != null )
            {
                if( damageType == WeaponData.DamageType.BULLET || damageType == WeaponData.DamageType.CRIT )
                {
                    // Restarting the timer means a new hit replaces any nudge still in progress.
                    _nudgeTimer = NUDGE_TIME;
                    _nudge = from.Velocity;
                    _nudge.NormalizeXZ();
                    _nudge.Y = 0;
                    _nudge *= NUDGE_DISTANCE;
                }
                else if( damageType == WeaponData.DamageType.EXPLOSION || damageType == WeaponData.DamageType.MELEE )
                {
                    _nudgeTimer = NUDGE_TIME;
                    _nudge = from.WorldPosition - Entity.WorldPosition;
                    _nudge.NormalizeXZ();
                    _nudge.Y = 0;
                    _nudge *= NUDGE_DISTANCE;
                }
                
            }
        }

        public override void Draw(Team team)
        {
            // Burrowed actors and actors on cells unexplored by the team are not drawn, and their
            // nudge timer does not advance.
            if( Entity.IsPostureActive(PostureType.BURROW_HOME))
            {
                return;
            }
            if( !_entity.World.GetExplored(team, _entity.GridPosition))
            {
                return;
            }

            // The offset follows sin(elapsed / NUDGE_TIME * pi), rising from 0 to 1 and back to 0.
            // With 0.05 left, elapsed is 0.05 and sin(pi/2) = 1, giving the full 0.2 offset. On
            // the frame the timer crosses zero it is clamped and no offset is added.
            if( _nudgeTimer > 0)
            {
                _nudgeTimer -= GameWrapper.FrameTime;
                if( _nudgeTimer < 0)
                {
                    _nudgeTimer = 0;
                }
                else
                {
                    Entity.DrawPosition += _nudge * (FInt)Math.Sin((float)(NUDGE_TIME - _nudgeTimer) / NUDGE_TIME * Math.PI);
                }
            }



            // _drawPos is taken after the nudge so the pixel position includes it.
            base.Draw(team);
            _drawPos = Entity.World.GetWorldPixelPosition(Entity.DrawPosition);
            // Tint priority is the override first, then a red damage flash, then plain white. For
            // example, a _damageFade of 1 gives lerp amount 0.25, which is mostly red, and 0.5
            // gives 0.625.
            if( _tintOverride.HasValue )
            {
                DrawTintedActor(team, _tintOverride.Value);
            }
            else
            {
                if( _damageFade > 0 )
                {
                    DrawTintedActor(team, Color.Lerp(Color.Red, Color.White, ((1 - _damageFade) *0.75f+0.25f)));
                }
                else
                {
                    DrawTintedActor(team, Color.White);
                }
            }
            
        }

        /// <summary>
        /// Starts from the entity's current thrust and replays every unapplied input of the faction
        /// while holding a lock on that collection. Outside burrow, a warp-home input zeroes thrust
        /// and velocity, and any other input sets thrust to the desired direction times
        /// acceleration and moves for one scene frame scaled by SimSpeed. While burrowed, left or
        /// right warp inputs jump to the previous or next HQ. In the shown call physicalUpdate is
        /// _physicalUpdateData itself, so the final interpolation move advances the same state.
        /// </summary>
        public void PredictMotion(ref Actor.PhysicalUpdateActor physicalUpdate)
        {

            physicalUpdate.Init(Entity.Thrust);

            // If the lock cannot be taken within GameWrapper.LockTimeout, the else branch reports
            // a fatal error; the finally block releases the lock only when it was acquired.
            if (Monitor.TryEnter(Entity.Faction.UnappliedInputs, GameWrapper.LockTimeout))
            {
                try
                {
                    foreach (var i in Entity.Faction.UnappliedInputs)
                    {

                        if (!Entity.IsPostureActiveOrExiting(PostureType.BURROW_HOME))
                        {
                            if (i.Input.GetAction(Input.ActionType.eWarpHome))
                            {
                                physicalUpdate.Thrust = FPoint.Zero;
                                physicalUpdate.Velocity = FPoint.Zero;

                            }
                            else
                            {
                                physicalUpdate.Thrust = i.Input.DesiredThrust.ToVector() * Entity.GetData().Acceleration;

                                // GridPosition is brought back in step with WorldPosition before
                                // each MoveActor call.
                                physicalUpdate.GridPosition = new Point2(physicalUpdate.WorldPosition);
                                Actor.MoveActor(Entity.World.Scene.FrameTime * Entity.SimSpeed, ref physicalUpdate);
                            }
                        }
                        else
                        {

                            Army factionArmy = Entity.World.Factions[Entity.PlayerIndex].Army;
                            FPoint worldPosition = physicalUpdate.WorldPosition;
                            // The HQ search uses the truncated X and Z of the predicted position
                            // as its grid cell.
                            Point2 point = new Point2((int)worldPosition.X, (int)worldPosition.Z);
                            
                            if (i.Input.GetAction(Input.ActionType.eWarpHomeLeft))
                            {
                                Structure nextHQ = factionArmy.GetNextHQ(point, false);
                                if (nextHQ != null)
                                {
                                    // Places the actor at the HQ cell center plus its spawn
                                    // offset, at the HQ cell's elevation. For example, an HQ at
                                    // grid (10,4) with spawn offset X = 1 gives X = 11.5 and Z =
                                    // 4.5.
                                    physicalUpdate.WorldPosition = new FPoint(nextHQ.GridPosition.X + FIntConst.OneHalf + nextHQ.SpawnOffset.X, Entity.World.GetElevation(nextHQ.GridPosition),
                                                                               nextHQ.GridPosition.Z + FIntConst.OneHalf + nextHQ.SpawnOffset.Z);
                                    physicalUpdate.GridPosition = new Point2(physicalUpdate.WorldPosition);
                                }
                            }

                            else if (i.Input.GetAction(Input.ActionType.eWarpHomeRight))
                            {

                                Structure nextHQ = factionArmy.GetNextHQ(point, true);
                                if (nextHQ != null)
                                {
                                    physicalUpdate.WorldPosition = new FPoint(nextHQ.GridPosition.X + FIntConst.OneHalf + nextHQ.SpawnOffset.X, Entity.World.GetElevation(nextHQ.GridPosition),
                                                                                nextHQ.GridPosition.Z + FIntConst.OneHalf + nextHQ.SpawnOffset.Z);
                                    physicalUpdate.GridPosition = new Point2(physicalUpdate.WorldPosition);
                                }
                            }


                            
                        }

                    }

                    // After all inputs are replayed, a non-burrowed actor is also moved forward by
                    // the renderer's last interpolation time.
                    if (!Entity.IsPostureActiveOrExiting(PostureType.BURROW_HOME))
                    {
                        if (Entity.World.Renderer.LastInterpolationTime > 0)
                        {
                            Actor.MoveActor(Entity.World.Renderer.LastInterpolationTime * Entity.SimSpeed, ref _physicalUpdateData);

                        }
                    }

                }
                finally
                {
                    Monitor.Exit(Entity.Faction.UnappliedInputs);
                }
            }
            else
            { 
                
                DebugTools.Fatal("Failed to acquire lock on Entity.Faction.UnappliedInputs");
            }

        }

        /// <summary>
        /// Routes through DrawTintedActor with pureTinted set, which selects the PureTint sprite
        /// type.
        /// </summary>
        public override void DrawTinted(Team team, Color tint)
        {
            DrawTintedActor(team, tint, true);
        }

        /// <summary>
        /// Cloaked actors are hidden from any other non-null team and shown at 25% alpha to their
        /// own team. The invincibility blink dims when (int)(timer * 4) is even: a timer of 1.1
        /// gives 4, which is dimmed, and 1.3 gives 5, which is normal, so the state toggles every
        /// quarter unit.
        /// </summary>
        public void DrawTintedActor(Team team, Color color, bool pureTinted = false)
        {
            if( !IsOnScreen)
            {
                return;
            }
            var drawPos = Entity.DrawPosition;
            if ( Entity.IsPostureActive(PostureType.CLOAK) )
            {
                if( Entity.Team != null && team != Entity.Team && team != null)
                {
                    return;
                }
                color *= 0.25f;

            }
            if (Entity.InvincibleTimer > 0 && (int)(Entity.InvincibleTimer * 4) % 2 == 0)
                color *= 0.25f;

            FInt angle = GetDesiredAngle();
            foreach (var sprite in Entity.SpriteBillboards)
            {
                // Sprite angle index is (int)(1 + WrapAngle(angle - pi/4) / pi). For example, an
                // angle of pi/4 wraps to 0 and gives index 1.
                sprite.SetAngle((int)(1 + FInt.WrapAngle((angle - FIntConst.PiOver2 / 2)) / FIntConst.PI));
                // Type precedence is PureTint when requested, then Obscurer, then Outlined for
                // stencilable entities, then Simple.
                var spriteDrawMethod = pureTinted ?
                    EntitySpriteBatcher.SpriteType.PureTint :
                    Entity.GetData().ObscuresOtherEntities ?
                        EntitySpriteBatcher.SpriteType.Obscurer :
                        Entity.GetData().CanBeStenciled ?
                            EntitySpriteBatcher.SpriteType.Outlined :
                            EntitySpriteBatcher.SpriteType.Simple;

                // Getting flicker issues.  Using queue no cache for sprites that have a different color or a rotation
                if( color == Color.White )
                {
                    // The last argument is identical in every queue call: 12 * DrawPosition.Y -
                    // FrameHeight + pivot Y. For example, Y = 2, FrameHeight = 32 and pivot Y = 28
                    // give 20.
                    sprite.QueueSprite(spriteDrawMethod, CameraTeam(team), _drawPos, 0, color, Entity.GetColor(), Vector2.One * GetScale(), Entity.World.GetWorldDepth(drawPos),
                        (int)(2 * Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + (FInt)sprite.SpriteData.Pivot.ToVector().Y));
                }
                else
                {
                    sprite.QueueSpriteNoCache(spriteDrawMethod, CameraTeam(team), _drawPos, 0, color, Entity.GetColor(), Vector2.One * GetScale(), Entity.World.GetWorldDepth(drawPos),
                        (int)(2 * Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + (FInt)sprite.SpriteData.Pivot.ToVector().Y));
                }
                

                // The faction flag overlay is drawn only when the sprite has an overlay map and
                // the faction's flag has an icon; it is tinted with the faction's secondary color.
                if (sprite.SpriteData.OverlayMap.Get() != null && Entity.Faction != null)
                {
                    DataTexture icon = Entity.Faction.Flag?.Data?.Icon;
                    if( icon != null )
                    {
                        sprite.QueueSpriteNoCache(EntitySpriteBatcher.SpriteType.Overlay, CameraTeam(team), sprite.SpriteData.OverlayMap, icon,
                                _drawPos, 0,
                                Entity.Faction.Data.SecondaryColor.Get(), Color.White, Vector2.One * GetScale(), Entity.World.GetWorldDepth(drawPos),
                                (int)(2 * Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + (FInt)sprite.SpriteData.Pivot.ToVector().Y));
                    }
                }

                if (sprite.SpriteData.MuzzleFlash.Get() != null)
                {

                    // Muzzle flash alpha is cooldown divided by cooldown time, so 0.3 of 0.6 gives
                    // alpha 0.5, fading as the weapon cools down.
                    if (Entity?.CurBehavior?.Weapon.Get(Entity.World)?.Cooldown > 0)
                    {

                        var weapon = Entity.CurBehavior.Weapon.Get(Entity.World);
                        
                        sprite.QueueSprite(EntitySpriteBatcher.SpriteType.Simple, CameraTeam(team), sprite.SpriteData.MuzzleFlash, sprite.SpriteData.TintMap, _drawPos, 0, 
                            Color.White * (float)(weapon.Cooldown/weapon.GetCooldownTime()), Color.White, Vector2.One * GetScale(), Entity.World.GetWorldDepth(drawPos),
                            (int)(2 * Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + (FInt)sprite.SpriteData.Pivot.ToVector().Y));
                    }

                }

                if (Entity.World.Script.ShouldDrawShadows)
                {
                    // Shadow height is the draw Y minus the visible ground elevation, truncated.
                    // The shadow is placed on the ground directly beneath the actor.
                    int height = (int)(Entity.DrawPosition.Y - (Entity.World.GetVisibleElevation(Entity.DrawPosition)));
                    var worldPos = Entity.World.GetWorldPixelPosition(new FPoint(Entity.DrawPosition.X, Entity.World.GetVisibleElevation(Entity.DrawPosition), Entity.DrawPosition.Z));
                    sprite.QueueVertexBuffer(CameraTeam(team), worldPos,
                                             Vector2.One * GetScale(), 0, height, Entity.World.Weather.Data.TimeOfDay, Entity.World.Weather.Data.SunPosition);
                }
            }
        }

        /// <summary>
        /// The loop overwrites the result, so the last active, aiming weapon with a live target
        /// sets the angle; otherwise _angle is kept.
        /// </summary>
        private FInt GetDesiredAngle()
        {
            var drawAngle = _angle;
            foreach (var i in Entity.Weapons)
            {
                var weapon = i;
                if( weapon != null && weapon.GetData().AimAtTarget)
                {
                    var target = weapon.Target.Get(Entity.World);
                    if( weapon.Active && target != null )
                    {
                        var dir = target.WorldPosition - Entity.WorldPosition;
                        dir.NormalizeXZ();
                        drawAngle = FInt.Atan2(dir.Z, dir.X);
                        
                    }
                }
            }
            return drawAngle;
        }

        /// <summary>
        /// A PlateSize other than -1 wins. Otherwise the tier comes from the production facility,
        /// defaulting to 1: commanders and tier 3 get size 3, tier 2 gets size 2, and everything
        /// else gets 1.
        /// </summary>
        protected override int GetHealthBarSize(Camera camera)
        {
            int healthBarSize = 1;
            if (Entity.GetData().PlateSize != -1)
            {
                healthBarSize = Entity.GetData().PlateSize;
            }
            else
            {
                int tier = 1;
                if (Entity.GetData().ProductionFacility != null)
                {
                    tier = Entity.GetData().ProductionFacility.Tier;
                }

                if (Entity.GetData().IsCommander || tier == 3)
                {
                    healthBarSize = 3;
                }
                else if (tier == 2)
                {
                    healthBarSize = 2;
                }
            }

            return healthBarSize;
        }        

        /// <summary>
        /// Draws a one-pixel-high rectangle as long as the segment, rotated about point1 toward
        /// point2, using each point's Z as screen Y.
        /// </summary>
        private void DrawLine(GuardedSpriteBatch spriteBatch, Point2 point1, Point2 point2, Color color)
        {
            Texture2D texture = TextureManager.SimpleTexture;
            Rectangle rectangle = new Rectangle(point1.X, point1.Z, (int)(point2 - point1).Length(), 1);
            float angle = (float)Math.Atan2(point2.Z - point1.Z, point2.X - point1.X);
            spriteBatch.Draw(texture, rectangle, null, color, angle, Vector2.Zero, SpriteEffects.None, 0);

        }

        /// <summary>
        /// At full health, alpha follows HUDTimer capped at 1, so the bars fade out; damaged actors
        /// keep alpha 1 before the camera fade is applied.
        /// </summary>
        public override void DrawHUD( GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, UIControlMode controlMode )
        {
            _hudYOffset = 0;
            if (!IsOnScreen)
            {
                return;
            }
            base.DrawHUD(spriteBatch, camera, observerMode, controlMode);

            float healthPerc = Entity.Health;
            float maxHealth = Entity.GetMaxHealth();
            float alpha = 1;
            if (healthPerc >= maxHealth)
            {
                alpha = Math.Min(1, Entity.HUDTimer);
            }

            // Equivalent to PogScale * Zoom / StandardZoom; for example, zoom 0.5 with a standard
            // zoom of 1 halves the scale.
            float scale = camera.PogScale * (1.0f - (float)(camera.StandardZoom - camera.Zoom) / camera.StandardZoom);

            alpha *= camera.GetPogFadeAlpha();

            // Health is shown when the script flag is set, when health is above 10, or when the
            // camera belongs to another team.
            bool showHealth = _entity.World.Script.ShowActorHealth || Entity.Health > 10 || camera.Team != Entity.Team;

            if ( alpha > 0 || (healthPerc < maxHealth && maxHealth > 0) )
            {
                if ((_entity.World.GetVisible(camera.TeamIndex, new Point2((int)_entity.WorldPosition.X, (int)_entity.WorldPosition.Z))))
                {
                    if (Entity.Alive && _entity.IsVisible(camera.Team, true) && showHealth && camera.Zoom > 0)
                    {
                        // The bar's returned height is divided by zoom and added to the stacking
                        // offset; the Zoom > 0 check keeps that division defined.
                        _hudYOffset += (int)(DrawHealthBar(spriteBatch, camera, Entity.GUIPosition, GetHealthBarSize(camera),
                                                (int)(_entity.GetData().HealthBarYOffset * camera.Zoom + _hudYOffset), healthPerc / maxHealth,
                                                _entity.GetColor(), scale, alpha, GetHealthText(), FontManager.GameFont.eNumberFarmFont, null, null, false) / camera.Zoom);
                    }
                }
            }

            if( showHealth && _entity.IsVisible(camera.Team,true))
            {
                DrawStatusEffects(spriteBatch, camera, ref _hudYOffset);
            }


            // The button timer is shown only to the owning player outside observer mode. Branch
            // precedence is respawning, then ready to emerge, then burrowing, then selling. Each
            // matching frame resets alpha to 1, and Update decays it by dt afterwards.
            if ( !observerMode && camera.PlayerIndex == Entity.PlayerIndex )
            {
                // Action prompts appear only when the team has more than one spawn point.
                bool showAction = Entity.Team.SpawnPoints.Count > 1;
                bool showActionMessage = false;
                if (Entity.RemoveTimer > 0 && Entity.IsPostureActive(PostureType.BURROW_HOME) 
                    && _entity.World.Script.RespawnTime > Entity.GetData().DeathWarpHomeTime)
                {
                    _buttonTimerText = Localization.Get(ArmadaData.LocString.HUD_Respawning);
                    _buttonTimerAlpha = 1;
                    // The respawn branch condition keeps this denominator positive.
                    _buttonTimerTime = (float)(Entity.RemoveTimer / (Entity.World.Script.RespawnTime-Entity.GetData().DeathWarpHomeTime));
                    _buttonTimerAction = null;
                    showActionMessage = showAction;

                }
                else if (Entity.IsPostureActive(PostureType.BURROW_HOME) && (showAction || Entity.BurrowHomeTimer <= 0))
                {
                    _buttonTimerText = Localization.Get(ArmadaData.LocString.HUD_Emerge);
                    _buttonTimerAlpha = 1;
                    // A time of -1 is passed while the actor waits to emerge, rather than a
                    // progress fraction.
                    _buttonTimerTime = -1;
                    _buttonTimerAction = GameActions.BuildStructure;

                    showActionMessage = showAction || Entity.BurrowHomeTimer <= 0;
                }
                else if( Entity.IsPostureEntering(PostureType.BURROW_HOME) && Entity.Postures[(int)PostureType.BURROW_HOME].GetData().EntryTime > 0)
                {
                    _buttonTimerText = Localization.Get(LocString.HUD_BurrowHome);
                    _buttonTimerAlpha = 1;
                    _buttonTimerTime =  (float)(Entity.Postures[(int)PostureType.BURROW_HOME].Timer / Entity.Postures[(int)PostureType.BURROW_HOME].GetData().EntryTime);
                    _buttonTimerAction = GameActions.WarpHome;
                }
                else if (Entity.SellProgress > 0 && Entity.GetData().SellTime > 0)
                {                        
                    _buttonTimerText = Localization.Get(ArmadaData.LocString.HUD_Selling);
                    _buttonTimerAlpha = 1;
                    _buttonTimerAction = null;
                    // For example, a sell time of 4 with sell progress 1 gives 0.75; the value is
                    // capped at 1.
                    _buttonTimerTime = Math.Min(1.0f, (float)((Entity.GetData().SellTime - Entity.SellProgress) / Entity.GetData().SellTime));
                }



                if ( _buttonTimerAlpha > 0 && camera.Zoom > 0)
                {
                    // A pulse of 0 gives a scale of 1.5 and a pulse of 1 gives 0.75.
                    var blinkScale = 0.75f + 0.75f * (1 - GameUtils.RenderPulse(6f));

                    DrawButtonTimer(controlMode, spriteBatch, camera, Entity.DrawPosition,
                                (int)(((_entity.GetData().HealthBarYOffset + _hudYOffset)) * camera.Zoom), _buttonTimerTime,
                                _buttonTimerAlpha, _buttonTimerText, _buttonTimerAction, showActionMessage, blinkScale );

                    // Reserves 50 screen units, converted to world units, below the button timer.
                    _hudYOffset += (int)(50/camera.Zoom);
                }
            }

        }

        /// <summary>
        /// Returns the entity's world position unless motion prediction is enabled, a faction
        /// exists, the session is not the editor, and the actor is alive. The local player's
        /// commander replays inputs; any other actor extrapolates its current thrust over the last
        /// interpolation time.
        /// </summary>
        public FPoint GetUpdatedDrawPosition(FInt dt)
        {
            var result = _entity.WorldPosition;

            if ( Entity.World.GetRules().PredictMotion &&
                    Entity.Faction != null && _entity.World.GetRules().CurrentSessionUsage != GameRules.Usage.Editor && Entity.Alive )
            {
                _physicalUpdateData = new Actor.PhysicalUpdateActor(Entity);
                if (Entity.Faction.PlayerControlled &&
                    Entity.Faction.IsLocal && Entity.GetData().IsCommander )
                {
                    PredictMotion(ref _physicalUpdateData);
                }
                else
                {
                    if( Entity.World.Renderer.LastInterpolationTime > 0 )
                    {
                        _physicalUpdateData.Thrust = Entity.Thrust;
                        _physicalUpdateData.GridPosition = new Point2(_physicalUpdateData.WorldPosition);
                        Actor.MoveActor(Entity.World.Renderer.LastInterpolationTime * Entity.SimSpeed, ref _physicalUpdateData);
                    }

                }


                result = _physicalUpdateData.WorldPosition;
            }

            return result;
        }

        public override void Update(FInt dt)
        {
            base.Update(dt);

            // Only commanders have their animation state updated here.
            if( Entity.GetData().IsCommander )
            {
                Entity.UpdateAnimationStateInternal();
            }
            Entity.DrawPosition = GetUpdatedDrawPosition(dt);

            if ( _buttonTimerAlpha > 0)
            {
                _buttonTimerAlpha -= dt;
            }


            // Flying actors never count as in water; others check the terrain at their grid cell,
            // and a null terrain entry counts as dry.
            bool inWater = false;
            if( !Entity.IsFlying() )
            {
                TerrainData td = Entity.World.GetTerrainData(Entity.GridPosition.X, Entity.GridPosition.Z);
                if( td != null && td.Water)
                {
                    inWater = true;
                }
            }
            if( _inWater && !inWater )
            {
                Entity.ExecuteEvent(EventType.OnExitWater);
            }
            else if( !_inWater && inWater)
            {
                Entity.ExecuteEvent(EventType.OnEnterWater);
            }
            _inWater = inWater;

            // Starts from the entity's angle. The local player's commander then faces its thrust
            // input when its XZ length exceeds 0.1; otherwise an actor faces its behavior's target
            // if one exists.
            _angle = Entity.Angle;

            if( Entity.Faction != null && Entity.Faction.IsLocal && Entity.Faction.Commander == Entity && Entity.Faction.PlayerControlled )
            {
                if( Entity.Alive && Entity.CanMove() )
                {
                    // This input is used only for the facing direction.
                    var input = Entity.Faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY();
                    FPoint desiredThrust = input.DesiredThrust.ToVector();


                    if( desiredThrust.LengthXZ() > 0.1f)
                    {
                        _angle = FInt.Atan2(desiredThrust.Z, desiredThrust.X);
                    }
                }
            }
            else if (Entity.CurBehavior != null)
            {
                GameplayEntity target = Entity.CurBehavior.Target.Get(Entity.World);
                if (target != null)
                {
                    FPoint desiredThrust = target.WorldPosition - Entity.WorldPosition;
                    _angle = FInt.Atan2(desiredThrust.Z, desiredThrust.X);
                }
            }
        }

        /// <summary>
        /// Returns Update's angle, without the weapon aim override that GetDesiredAngle applies.
        /// </summary>
        public FInt GetRenderAngle()
        {
            return _angle;
        }
    }
}

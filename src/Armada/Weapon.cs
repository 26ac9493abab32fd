/*
 * A timer-driven weapon entity attached to a Buildable parent. Cast validates a target, aims and
 * starts a cast timer. When that timer ends, or at once for zero cast time, Activate starts the
 * active, cooldown, idle, movement and reload timers and fires OnActivate. Update advances all
 * timers each tick, scaled by the owner's simulation speed when the data allows it. Data-defined
 * actions reach the static handlers registered in InitClass to spawn bullets or bombs. Create
 * builds a ghost weapon and then runs PostLoad and Start in that order.
 */
using System;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    public class Weapon : GameplayEntity
    {
        /// <summary>
        /// The divisor in SetDamage's per-second conversion; at 1 it leaves damage times interval
        /// unchanged.
        /// </summary>
        public const int DPSInterval = 1;
        /// <summary>
        /// Passed to the parent renderer's temporary visibility timer whenever a bullet or bomb is
        /// fired.
        /// </summary>
        private const float FireRevealTime = 1f;

        public EntityReference<DrawableEntity> Target;
        /// <summary>
        /// Each timer counts down toward zero in Update. Activate adds to Cooldown instead of
        /// replacing it.
        /// </summary>
        public FInt Cooldown, CooldownWarmupTimer, ReloadTimer, ActiveTimer, CastTimer, MovementCooldown;
        public int BulletsInClip;
        public FInt DamagePerAttack;
        public FInt IdleTimer; //the time until we are 'idle'
        public FPoint TargetPosition; //our target's world position, or out target point if no target
        [XmlIgnore]
        public int ValidTargets; //bitflag for description compiling

        private FPoint _direction;

        public WeaponData GetData()
        {
            return _data as WeaponData;
        }

        public FPoint FireDirection
        {
            get
            {
                return _direction;
            }
            set
            {
                _direction = value;
            }
        }

        [XmlIgnore]
        public bool Active
        {
            get
            {
                return ActiveTimer > 0;
            }
        }

        #region Entity Actions
        private static ActionRouter _actions = new ActionRouter();
        public override ActionRouter Actions
        {
            get { return _actions; }
        }

        public static void InitClass()
        {
            InitClass(_actions);

            _actions.ActionHandlers.Add(ActionType.Cast, EventCast);
            _actions.ActionHandlers.Add(ActionType.FireBullet, EventFireBullet);
            _actions.ActionHandlers.Add(ActionType.FireCooldownBullet, EventFireCooldownBullet);
            _actions.ActionHandlers.Add(ActionType.DropBomb, EventDropBomb);
        }
        #endregion

        public Weapon() : base() { }

        /// <summary>
        /// The parent reference is cleared only after the base deletion has run.
        /// </summary>
        public override void Delete()
        {
            base.Delete();

            Parent.Clear();
        }

        /// <summary>
        /// _isGhost is set before the base call. The player index is copied from the parent before
        /// SetDamage, and the parent offset is derived from the parent's health-bar Y offset. The
        /// clip starts full.
        /// </summary>
        public void OnCreateGhost(World world, WeaponData data, Buildable parent, FInt dmg)
        {
            _isGhost = true;

            base.OnCreateGhost(world, data, null); //we don't care about owner when creating as ghost

            if (parent != null)
            {
                SetPlayerIndex(parent.PlayerIndex);
            }

            SetDamage(dmg);

            if (parent != null)
            {
                Parent = new EntityReference<Entity>(parent);
                ParentOffset = new FPoint(0, parent.GetData().HealthBarYOffset / 2 / 6, 0);
            }

            Target = new EntityReference<DrawableEntity>();
            BulletsInClip = GetData().ClipSize;
        }

        /// <summary>
        /// OnCreateGhost sets data, parent and damage. PostLoad then builds ValidTargets from that
        /// data, and Start runs last.
        /// </summary>
        public static Weapon Create(WeaponData data, World world, Buildable parent, FInt dmg)
        {
            var ret = new Weapon();

            ret.OnCreateGhost(world, data, parent, dmg);

            ret.PostLoad(); //postload for ghost entity
            ret.Start(); //start for ghost entity

            return ret;
        }

        public override void PostLoad()
        {
            base.PostLoad();

            UpdateTargetTypes();
        }

        public override void Update(FInt dt)
        {
            // The time scale is the owner's SimSpeed only when the owner is a Buildable and
            // CanAdjustSimulationSpeed is set; e.g. dt 0.1 with SimSpeed 2 drains timers by 0.2.
            // base.Update still gets the raw dt.
            var owner = Parent.Get(_world) as Buildable;
            var simSpeed = FIntConst.OneF;
            if (owner != null && GetData().CanAdjustSimulationSpeed)
            {
                simSpeed *= owner.SimSpeed;
            }
            var adjustedDt = dt * simSpeed;

            base.Update(dt);

            // Cooldown drains only while nothing is active. Because of the else-if, reload
            // progresses only once cooldown is zero, nothing is active and no cast is pending.
            if (Cooldown > FIntConst.Zero && ActiveTimer == FIntConst.Zero)
            {
                Cooldown -= adjustedDt;
                if (Cooldown <= FIntConst.Zero)
                {
                    Cooldown = FIntConst.Zero;
                }
            }
            else if (ReloadTimer > FIntConst.Zero && ActiveTimer == FIntConst.Zero && CastTimer <= FIntConst.Zero)
            {
                // With DoNotAdjustReloadSpeed set, reload uses the raw dt and ignores the owner's
                // speed.
                if (GetData().DoNotAdjustReloadSpeed)
                {
                    ReloadTimer -= dt;
                }
                else
                {
                    ReloadTimer -= adjustedDt;
                }
                if (ReloadTimer <= FIntConst.Zero)
                {
                    ReloadTimer = FIntConst.Zero;
                    // Refills the whole clip, even one that was only partly spent.
                    BulletsInClip = GetData().ClipSize;
                }
            }

            // The aim point is refreshed every tick while the target is a GameplayEntity, so
            // SetTargetPosition's spread is re-rolled every tick.
            var target = Target.Get(_world) as GameplayEntity;
            if (target != null)
            {
                if (GetData().AimAtClosestTile && owner != null)
                {
                    SetTargetPosition(World.GetWorldPosition(target.GetClosestTile(owner)));
                }
                else
                {
                    SetTargetPosition(target.GetCenterMass());
                }
            }

            if (MovementCooldown > FIntConst.Zero)
            {
                MovementCooldown -= adjustedDt;
            }

            if (CastTimer > FIntConst.Zero)
            {
                // Losing a required target cancels the cast. The second CastTimer check is needed
                // because Cancel zeroes it; if the timer crosses zero, Activate runs.
                if (target == null && GetData().RequiresTarget)
                {
                    Cancel();
                }

                if (CastTimer > FIntConst.Zero)
                {
                    CastTimer -= adjustedDt;
                    if (CastTimer <= FIntConst.Zero)
                    {
                        CastTimer = FIntConst.Zero;
                        Activate();
                    }
                }
            }

            if (ActiveTimer > FIntConst.Zero)
            {
                if (target == null && GetData().RequiresTarget)
                {
                    Cancel();
                }

                if (ActiveTimer > FIntConst.Zero)
                {
                    // Angle follows FireDirection every active tick. The continuous event carries
                    // DamagePerAttack times adjustedDt, e.g. 20 times 0.05 gives 1.
                    Angle = FInt.Atan2(FireDirection.Z, FireDirection.X);
                    ActiveTimer -= adjustedDt;
                    ExecuteEvent(EventType.OnActivateContinuous, DamagePerAttack * adjustedDt, null);
                    if (ActiveTimer <= FIntConst.Zero)
                    {
                        ActiveTimer = FIntConst.Zero;
                        // OnFinishActivating fires once, with the current target, on the tick the
                        // active timer runs out.
                        ExecuteEvent(EventType.OnFinishActivating, target);
                    }
                }
            }

            // The warmup timer builds while the weapon is in use and decays when it is not, and
            // GetCooldownTime shortens cooldowns as it fills.
            if (GetData().CoolDownWarmUpTime > FIntConst.Zero) //if cds warm up with use
            {
                if (CastTimer == FIntConst.Zero && Cooldown == FIntConst.Zero && IdleTimer == FIntConst.Zero)
                {
                    // Fully idle, the timer decays at CoolDownWarmUpTime / CooldownWarmDownTime
                    // per second. E.g. warmup 2 and warmdown 4 drain 0.5 per second, so a full
                    // timer empties in 4 seconds.
                    CooldownWarmupTimer = FInt.Max(FIntConst.Zero, CooldownWarmupTimer - adjustedDt * GetData().CoolDownWarmUpTime / GetData().CooldownWarmDownTime);
                }
                else if (CooldownWarmupTimer < GetData().CoolDownWarmUpTime)
                {
                    // Any pending cast, cooldown or idle countdown warms the timer by adjustedDt,
                    // capped at CoolDownWarmUpTime. OnWarmedUp fires on the tick the cap is
                    // reached.
                    CooldownWarmupTimer += adjustedDt;
                    if (CooldownWarmupTimer >= GetData().CoolDownWarmUpTime)
                    {
                        CooldownWarmupTimer = GetData().CoolDownWarmUpTime;
                        ExecuteEvent(EventType.OnWarmedUp);
                    }
                }
            }

            // The idle timer counts down only between attacks. OnWeaponStop fires at zero, which
            // pairs with OnWeaponStart in Activate.
            if (Cooldown == FIntConst.Zero && CastTimer == FIntConst.Zero && IdleTimer > FIntConst.Zero)
            {
                IdleTimer -= adjustedDt;
                if (IdleTimer <= FIntConst.Zero)
                {
                    IdleTimer = 0;
                    ExecuteEvent(EventType.OnWeaponStop);
                }
            }
        }

        public void UpdateTargetTypes()
        {
            // Reset first so flags from earlier data do not survive the rebuild.
            ValidTargets = 0;
            WeaponData w = GetData();
            for (int i = 0; i < w.ValidTargets.Count; ++i)
            {
                ValidTargets |= (int)w.ValidTargets[i];
            }
        }

        private void SetTargetPosition(FPoint pos)
        {
            TargetPosition = pos;
            // Spread picks a random angle in 0 to 2π and a radius up to SpreadRange from the
            // owner's behavior-group random stream, around the truncated tile center. E.g. target
            // (3.7, y, 5.2) with angle 0 and radius 1 gives (4.5, y, 5.5).
            if (GetData().SpreadRange > 0)
            {
                var owner = GetOwner();
                if (owner != null)
                {
                    FInt a = (FInt)World.BehaviorRandom[owner.BehaviorGroup].NextDouble() * FIntConst.TwoPi;
                    FInt r = (FInt)World.BehaviorRandom[owner.BehaviorGroup].NextDouble() * GetData().SpreadRange;
                    TargetPosition = new FPoint((int)TargetPosition.X + FIntConst.OneHalf + FInt.Cos(a) * r,
                                                TargetPosition.Y,
                                                (int)TargetPosition.Z + FIntConst.OneHalf + FInt.Sin(a) * r);
                }
            }
            // Snaps to the tile center, e.g. X 3.7 becomes 3.5; a spread point is snapped again.
            if (GetData().AimAtTileCenter)
            {
                TargetPosition = new FPoint(
                    (int)TargetPosition.X + FIntConst.OneHalf,
                    TargetPosition.Y,
                    (int)TargetPosition.Z + FIntConst.OneHalf);
            }
        }

        public void Cast(GameplayEntity target, FPoint dir)
        {
            if (!CanCast())
            {
                return;
            }

            // A cast while already active restarts the active period, even when this cast is then
            // rejected below.
            if (Active)
            {
                ActiveTimer = GetData().ActiveTime;
            }

            // A required target must exist and be within AttackRange on the grid circle around the
            // parent.
            if (GetData().RequiresTarget)
            {
                if (target == null)
                {
                    return;
                }

                if (!GameUtils.IsWithinGridCircle(target, Parent.Get<GameplayEntity>(_world), (int)GetData().AttackRange))
                {
                    return;
                }
            }

            FireDirection = dir;

            var parentEnt = Parent.Get<Buildable>(_world);
            // While casting or active, only the target may change, and only if AllowRetarget is
            // set; the timers and the aim point are left as they are.
            if (CastTimer > 0 || Active) //we can retarget
            {
                if (GetData().AllowRetarget)
                {
                    Target.Set(target);
                }
                return;
            }

            Target.Set(target);
            if (target == null)
            {
                // With no target, the weapon aims at its own world position.
                SetTargetPosition(WorldPosition);
            }
            else if (GetData().AimAtClosestTile && parentEnt != null)
            {
                SetTargetPosition(World.GetWorldPosition(target.GetClosestTile(parentEnt)));
            }
            else //target tile center mass
            {
                SetTargetPosition(Target.Get(_world).GetCenterMass());
            }

            // Actor parents play an animation built from parts; e.g. a swimming parent moving
            // faster than 0.1 without FreezeMovement plays "swim_castrun".
            if (parentEnt is Actor)
            {
                string anim = "";
                if (((Actor)parentEnt).IsSwimming()) //for now
                {
                    anim += "swim_";
                }
                anim += "cast";
                if (parentEnt.Velocity.Length() > (FInt)0.1f && !GetData().FreezeMovement)
                {
                    anim += "run";
                }
                parentEnt.PlayAnimation(anim);
            }

            ExecuteEvent(EventType.OnCast, DamagePerAttack, target);

            // A zero CastTime activates in the same call, so the decal below uses an aim that is
            // already set.
            CastTimer = GetData().CastTime;
            if (GetData().CastTime == 0)
            {
                Activate();
            }

            if (GetData().TargetDecal != null)
            {
                FPoint pos = TargetPosition;
                // The decal sits at the visible ground elevation under the target point.
                pos.Y = World.GetVisibleElevation(pos);
                World.Decals.Create(GetData().TargetDecal.Data, pos);
            }
        }

        public void SetDamage(FInt newDamage)
        {
            // UseDps treats newDamage as damage per second times the time between attacks. E.g.
            // cooldown 1, cast 0.5, active 0, reload 2 with clip 4 gives 2.0, so 10 becomes 20 per
            // attack.
            if (GetData().UseDps)
            {
                FInt timeBetween = GetData().CoolDown + GetData().CastTime + GetData().ActiveTime + (GetData().ReloadTime / GetData().ClipSize);
                // Rounds to two decimals, e.g. 1.2345 becomes 123.45, then 123, then 1.23.
                if (DataSet.Active.BalanceData.RoundDamage)
                {
                    timeBetween *= 100;
                    timeBetween = FInt.Round(timeBetween);
                    timeBetween /= 100;
                }
                DamagePerAttack = (newDamage * timeBetween) / DPSInterval;
            }
            else
            {
                DamagePerAttack = newDamage;
            }
        }

        public FInt GetCooldownTime()
        {
            if (GetData().CoolDownWarmUpTime == 0) //if nothing is affecting cds
            {
                return GetData().CoolDown;
            }
            // Moves from CoolDownMax when cold to CoolDown when fully warm. E.g. cooldown 0.5, max
            // 2, warmup 4 and timer 1 give 1.5 times 0.75 plus 0.5, which is 1.625.
            return (GetData().CoolDownMax - GetData().CoolDown) * (1 - CooldownWarmupTimer / GetData().CoolDownWarmUpTime) + GetData().CoolDown;
        }

        public void Activate()
        {
            // OnWeaponStart fires only when the idle timer has already run out.
            if (IdleTimer <= 0)
            {
                ExecuteEvent(EventType.OnWeaponStart);
            }
            IdleTimer = GetData().IdleTime;
            Cooldown += GetCooldownTime();
            ActiveTimer = GetData().ActiveTime;
            MovementCooldown = GetData().MovementCooldown;
            // The reload timer restarts on every activation, so a reload finishes only after a
            // full ReloadTime without firing.
            ReloadTimer = GetData().ReloadTime;
            // Ammo is spent only when ReloadTime is positive; otherwise BulletsInClip never drops
            // and never blocks CanCast.
            if (GetData().ReloadTime > 0)
            {
                --BulletsInClip;
                if (BulletsInClip == 0)
                {
                    ExecuteEvent(EventType.OnReload);
                }
            }

            var target = Target.Get(_world);
            ExecuteEvent(EventType.OnActivate, DamagePerAttack, target);
        }

        /// <summary>
        /// Ends a cast or active period without touching cooldown; OnFinishActivating fires only if
        /// the weapon was active.
        /// </summary>
        public void Cancel()
        {
            if (ActiveTimer > 0)
            {
                ExecuteEvent(EventType.OnFinishActivating, Target.Get(_world));
            }
            ActiveTimer = 0;
            CastTimer = 0;
        }

        public bool CanCast()
        {
            // Requires the cooldown to be exactly zero, at least one bullet, and a living weapon.
            return Cooldown == 0 && BulletsInClip > 0 && Alive;
        }

        public Buildable GetOwner()
        {
            return Parent.Get<Buildable>(_world);
        }

        private static void EventCast(Entity e, ActionData actionData, FInt value, DrawableEntity target)
        {
            Weapon w = e as Weapon;
            w.Cast(target as GameplayEntity, w.FireDirection);
        }

        private static void EventFireBullet(Entity e, ActionData actionData, FInt value, DrawableEntity target)
        {
            var w = e as Weapon;

            // Rotates the angle randomly within plus or minus BulletSpread degrees, converted to
            // radians; e.g. spread 10 gives up to about ±0.1745.
            w.Angle += ((FInt.Create(e.World.Random.NextDouble()) * 2) - 1)
                       * FIntConst.PI
                       * w.GetData().BulletSpread
                       / 180;

            var d = w.GetData().Bullet;
            // The action's data can name a different bullet from the weapon's default.
            if (actionData.Data != null)
            {
                d = BulletData.GetData(actionData.Data);
            }

            // Bullet damage is value times the action's Value, aimed from the weapon at
            // TargetPosition.
            var b = e.World.CreateBullet(d, e.Parent.Get<GameplayEntity>(e.World), w.PlayerIndex, value * actionData.Value, target as GameplayEntity,
                                             w.WorldPosition, w.TargetPosition, actionData.AngleOffset, w.GetData().AttackRange);
            // Briefly reveals a drawable parent after each shot.
            if (e.Parent.Get(e.World) is DrawableEntity)
            {
                ((e.Parent.Get(e.World) as DrawableEntity).Renderer as Graphics.EntityRenderers.EntityCoreRenderer).SetTempVisTimer(FireRevealTime);
            }
        }

        private static void EventDropBomb(Entity e, ActionData actionData, FInt value, DrawableEntity target)
        {
            var w = e as Weapon;

            var d = w.GetData().Bullet;
            if (actionData.Data != null)
            {
                d = BulletData.GetData(actionData.Data);
            }

            FPoint startPos = w.WorldPosition;
            // Bombs start 40 units above the weapon. The X and Z offsets are Next(spread) times 2
            // minus spread; e.g. spread 5 gives one of -5, -3, -1, 1 or 3.
            startPos.Y = startPos.Y + 40;
            startPos.X = startPos.X + e.World.Random.Next((int)w.GetData().BulletSpread) * 2 - w.GetData().BulletSpread;
            startPos.Z = startPos.Z + e.World.Random.Next((int)w.GetData().BulletSpread) * 2 - w.GetData().BulletSpread;
            // A drop point outside the world creates no bomb.
            if (!w.World.IsInWorld(new Point2(startPos)))
            {
                return;
            }

            // Start and target positions are the same point.
            var b = e.World.CreateBullet(d, e.Parent.Get<GameplayEntity>(e.World), w.PlayerIndex, value * actionData.Value, target as GameplayEntity,
                                             startPos, startPos, actionData.AngleOffset, w.GetData().AttackRange);
            if (e.Parent.Get(e.World) is DrawableEntity)
            {
                ((e.Parent.Get(e.World) as DrawableEntity).Renderer as Graphics.EntityRenderers.EntityCoreRenderer).SetTempVisTimer(FireRevealTime);
            }
        }

        private static void EventFireCooldownBullet(Entity e, ActionData actionData, FInt value, DrawableEntity target)
        {
            var w = e as Weapon;

            w.Angle += ((FInt.Create(e.World.Random.NextDouble()) * 2) - 1)
                       * FIntConst.PI
                       * w.GetData().BulletSpread
                       / 180;

            // Picks a warmup tier from 0 to 3; e.g. timer 1.5 of warmup 2 gives 3, and a full
            // timer gives 4, which is clamped to 3.
            int index = Math.Min(3, ((int)(w.CooldownWarmupTimer / w.GetData().CoolDownWarmUpTime * 4))); //index to string data to get right bullet to fire
            // The tier number is appended to the action's data string to look up the bullet.
            var d = BulletData.GetData(actionData.Data + index);
            var b = e.World.CreateBullet(d, e.Parent.Get<GameplayEntity>(e.World), w.PlayerIndex, value * actionData.Value, target as GameplayEntity,
                                             w.WorldPosition, w.TargetPosition, actionData.AngleOffset, w.GetData().AttackRange);
            if (e.Parent.Get(e.World) is DrawableEntity)
            {
                ((e.Parent.Get(e.World) as DrawableEntity).Renderer as Graphics.EntityRenderers.EntityCoreRenderer).SetTempVisTimer(FireRevealTime);
            }
        }

        protected static void EventHarvest(Entity e, ActionData actionData, FInt value, GameplayEntity target)
        {
            var w = e as Weapon;

            // The mineral comes from the weapon's own Target, while the HUD text uses the target
            // argument.
            var baseEnt = w.Target.Get(w.World);
            if (baseEnt != null && baseEnt is Mineral)
            {
                var targetBase = baseEnt as Mineral;
                FInt amount = actionData.Value;
                // Takes no more than the mineral holds; e.g. 5 left with a value of 8 moves 5.
                amount = FInt.Min(targetBase.Minerals, amount);

                targetBase.Minerals = targetBase.Minerals - amount;
                w.Faction.Food = w.Faction.Food + amount;

                w.World.Events.HUDTextEvents.FireEvent(w, new WorldEvents.EventArgsHUDText
                {
                    PlayerIndex = target.PlayerIndex,
                    Entity = target,
                    Text = "+" + amount,
                    Color = GUIManager.GameTextColor
                });

                if (targetBase.Minerals <= 0)
                {
                    // OnMineOut goes to the parent once the mineral is empty.
                    w.Parent.Get(w.World).ExecuteEvent(EventType.OnMineOut);
                }
            }
        }

        protected static void EventSteal(Entity e, ActionData actionData, FInt value, GameplayEntity target)
        {
            if (target == null)
            {
                return;
            }
            if (target.Faction == null)
            {
                return;
            }
            var w = e as Weapon;
            FInt amount = actionData.Value;
            // Steals no more than the target faction has.
            amount = FInt.Min(target.Faction.Food, amount);

            target.Faction.Food = target.Faction.Food - amount;
            w.Faction.Food = w.Faction.Food + amount;

            // The text shows "+" when the thief's faction is local and "-" when the victim's is;
            // neither shows nothing.
            if (w.Faction.IsLocal)
            {
                w.World.Events.HUDTextEvents.FireEvent(w, new WorldEvents.EventArgsHUDText
                {
                    PlayerIndex = target.PlayerIndex,
                    Entity = target,
                    Text = "+" + amount,
                    Color = GUIManager.GameTextColor
                });
            }
            else if (target.Faction.IsLocal)
            {
                w.World.Events.HUDTextEvents.FireEvent(w, new WorldEvents.EventArgsHUDText
                {
                    PlayerIndex = target.PlayerIndex,
                    Entity = target,
                    Text = "-" + amount,
                    Color = GUIManager.GameTextColor
                });
            }
        }

        protected static void EventRepair(Entity e, ActionData actionData, Entity target)
        {
            //units currently only
            var owner = e.Parent.Get(e.World) as Actor;
            // Repair needs an Actor parent; otherwise nothing happens.
            if (owner == null)
            {
                return;
            }

            if (target != null)
            {
                // Actors and structures are healed by the action's Value as MEDIC damage type, and
                // RemoveAll is called for Poisoned effects with the owner passed; any other target
                // is ignored.
                if (target is Actor)
                {
                    var a = target as Actor;

                    a.Heal(actionData.Value, WeaponData.DamageType.MEDIC, owner);

                    a.Effects.RemoveAll(DataSet.Active.Poisoned, owner);
                }
                else if (target is Structure)
                {
                    var s = target as Structure;
                    s.Heal(actionData.Value, WeaponData.DamageType.MEDIC, owner);

                    s.Effects.RemoveAll(DataSet.Active.Poisoned, owner);
                }
            }
        }
    }
}

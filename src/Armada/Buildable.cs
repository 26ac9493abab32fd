/*
 * Holds the shared state and per-frame logic of a damageable game entity that either an Actor or a
 * Structure can be: health, max health and levels, status effects, queued damage-over-time, five
 * posture slots (cloak, siege, flying, burrow and buried), weapons, data-driven behaviors, and the
 * grid tiles the entity reveals to its teams. OnCreate or PostLoad builds the postures and
 * behaviors from the entity's BuildableData, Spawn fixes max health and rally point, and then
 * Update runs each frame. Update refreshes vision, ticks effects, weapons and postures, runs the
 * chosen behavior, applies effect damage, queued DOTs and timed healing, and grants XP. InitClass
 * registers the static Event* handlers so data actions can damage, heal, spawn or apply effects.
 * The static validators and GetClosest* finders let behaviors pick targets, and FinishSell with
 * RedistributeOrphans handles selling a producing structure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;
using Armada.Behaviors;
using Armada.Utils;

namespace Armada
{
    public class Buildable : GameplayEntity
    {
        /// <summary>
        /// Shape shared by the GetClosest* finders, so a behavior can hold whichever search it uses
        /// and call it with a position, a source entity, candidates, a validator and a range limit.
        /// </summary>
        public delegate T EntityFinder<T>(ArmadaData.FPoint pos, Buildable sourceEntity, List<T> list, GetClosestEntityValidator isValid, ArmadaData.FInt maxGridDistFromPosition) where T : GameplayEntity;
        /// <summary>
        /// Predicate taking the searching entity as a and a candidate as b; the static validators
        /// below match this shape.
        /// </summary>
        public delegate bool GetClosestEntityValidator(Buildable a, GameplayEntity b);

        /// <summary>
        /// Health is read against GetMaxHealth throughout. Damage only compares it to zero, so any
        /// reduction comes from handlers it triggers.
        /// </summary>
        public ArmadaData.FInt Health = 0;
        public ArmadaData.FInt RemoveTimer = 0;
        /// <summary>
        /// Counts up in Update until the OnHealTimer event's Time is reached; EventResetHealTimer
        /// sets it back to zero.
        /// </summary>
        public ArmadaData.FInt HealTimer = 0;
        /// <summary>
        /// While positive it counts down in Update, and crossing zero forces UpdateBehaviorEval;
        /// SetRallyActive arms it.
        /// </summary>
        public ArmadaData.FInt ForceBehaviorUpdateTimer = 0;
        /// <summary>
        /// Tile radius used by UpdateVisibility; a negative value makes the entity reveal no tiles.
        /// </summary>
        public int VisibilityRange = -1;
        /// <summary>
        /// The one non-always-active behavior that Update executes, chosen by UpdateBehaviorEval;
        /// null means only always-active behaviors run.
        /// </summary>
        public Behavior CurBehavior = null;
        public bool IgnoreRally = false;
        public bool DelayedCharge = false;
        public bool WasFree = false;
        public bool Sellable = true;
        public bool RevealOnSell = false;
        /// <summary>
        /// Any value above zero makes IsSelling report true.
        /// </summary>
        public ArmadaData.FInt SellProgress = 0;
        public bool CanRecruit = false;
        public bool IsObjective = false;
        /// <summary>
        /// Counts down in Update and clears Invincible when it reaches zero; it is frozen while the
        /// burrow posture is active or exiting.
        /// </summary>
        public ArmadaData.FInt InvincibleTimer = 0;
        public ArmadaData.FInt MaxHealth = 0;
        public ArmadaData.FInt XP = 0;
        /// <summary>
        /// -1 means the entity's vision is shared with every team whose key is zero or more; any
        /// other value names one team.
        /// </summary>
        int _visibilityTeam = -1;
        /// <summary>
        /// Teams whose visibility grids receive this entity's VisibilityTiles; rebuilt by the
        /// VisibilityTeam setter.
        /// </summary>
        List<Team> VisibilityTeams;
        /// <summary>
        /// XmlSerializer needs each concrete Behavior subclass and its element name listed here to
        /// write and read the polymorphic list; a subclass not listed cannot be serialized in this
        /// list.
        /// </summary>
        [XmlArrayItem(typeof(Armada.Behaviors.Attack), ElementName = "Attack")]
        [XmlArrayItem(typeof(Armada.Behaviors.Defend), ElementName = "Defend")]
        [XmlArrayItem(typeof(Armada.Behaviors.Farm), ElementName = "Farm")]
        [XmlArrayItem(typeof(Armada.Behaviors.Formation), ElementName = "Formation")]
        [XmlArrayItem(typeof(Armada.Behaviors.FormationAttack), ElementName = "FormationAttack")]
        [XmlArrayItem(typeof(Armada.Behaviors.Heal), ElementName = "Heal")]
        [XmlArrayItem(typeof(Armada.Behaviors.Idle), ElementName = "Idle")]
        [XmlArrayItem(typeof(Armada.Behaviors.Commander), ElementName = "Commander")]
        [XmlArrayItem(typeof(Armada.Behaviors.Production), ElementName = "Production")]
        [XmlArrayItem(typeof(Armada.Behaviors.Refinery), ElementName = "Refinery")]
        [XmlArrayItem(typeof(Armada.Behaviors.Scatter), ElementName = "Scatter")]
        [XmlArrayItem(typeof(Armada.Behaviors.Steal), ElementName = "Steal")]
        [XmlArrayItem(typeof(Armada.Behaviors.Stim), ElementName = "Stim")]
        [XmlArrayItem(typeof(Armada.Behaviors.SupportConstruction), ElementName = "SupportConstruction")]
        public List<Behavior> Behaviors = new List<Behavior>();
        public List<Weapon> Weapons = new List<Weapon>();
        public StatusEffect.Collection Effects = new StatusEffect.Collection();
        /// <summary>
        /// Indexed by casting PostureType to int; an empty slot means the entity lacks that
        /// posture, and the Is* helpers below treat it as inactive.
        /// </summary>
        public Posture[] Postures = new Posture[5];
        /// <summary>
        /// DOTs queued by ApplyDOT since the last Update; Update applies each one scaled by dt and
        /// then empties the list, so a DOT affects only the next update unless it is queued again.
        /// </summary>
        private List<DotInfo> Dots = new List<DotInfo>();
        public BurrowType BurrowCause = BurrowType.INITIAL_SPAWN;
        public ArmadaData.FPoint RallyPosition = ArmadaData.FPoint.Zero;
        /// <summary>
        /// Cleared by UpdateBehaviorEval after every re-evaluation.
        /// </summary>
        public bool RallyPositionChanged = false;
        public bool RallyActive = false;
        /// <summary>
        /// Set by SetRallyActive when rallying switches on: the short retreat delay if the current
        /// behavior asks for one, otherwise zero.
        /// </summary>
        public ArmadaData.FInt RallyActiveTimer = 0;
        public int Level = 1;
        [XmlIgnore]
        public float HUDTimer = 0.0f;

        [XmlAttribute]
        public override int PlayerIndex { get; set; }
        /// <summary>
        /// Changing the team first releases every tile this entity revealed to the old team list,
        /// so no grid is left holding stale visibility. It then rebuilds the list and marks vision
        /// dirty so the next Update reveals the tiles again. Ghost entities ignore the change
        /// entirely. Without a world the index is stored but the team list is left as it was.
        /// </summary>
        public int VisibilityTeam
        {
            get { return _visibilityTeam; }
            set
            {
                if (this.IsGhost)
                    return;

                ResetVisibility();
                _visibilityTeam = value;
                _visibilityDirty = true;
                if (_world != null)
                {
                    if (VisibilityTeam == -1)
                    {
                        // -1 selects every team with a key of zero or more, so the entity's vision
                        // is shared with all of them.
                        VisibilityTeams = _world.Teams.Where((KeyValuePair<int, Team> t) => { return t.Key >= 0; }).Select((KeyValuePair<int, Team> t) => { return t.Value; }).ToList();
                    }
                    else
                    {
                        Team team;
                        if (_world.Teams.TryGetValue(value, out team))
                        {
                            VisibilityTeams = new List<Team>() { team };
                        }
                        else
                        {
                            // An index with no matching team yields an empty list, so the entity
                            // reveals nothing until the index changes.
                            VisibilityTeams = new List<Team>();
                        }
                    }
                }
            }
        }
        public ArmadaData.BuildableData GetData()
        {
            // Returns null if the entity's data is not BuildableData; most members here
            // dereference the result without a check.
            return _data as ArmadaData.BuildableData;
        }

        [XmlIgnore]
        public List<ArmadaData.Point2> Tiles { get; protected set; }
        [XmlIgnore]
        public List<ArmadaData.Point2> VisibilityTiles = new List<ArmadaData.Point2>();
        [XmlIgnore]
        public List<ArmadaData.Point2> DetectionTiles = new List<ArmadaData.Point2>();
        [XmlIgnore]
        public bool AutoHealAllowed = true;
        [XmlIgnore]
        public override bool CanDisplayDialog
        {
            get
            {
                // True when the entity is recruitable, or when it has NPC dialog and a current
                // dialog entry is available.
                return CanRecruit || (DialogComponent != null && DialogComponent.NPCDialog.Count > 0 && DialogComponent.GetCurrentDialog() != null);
            }
        }

        /// <summary>
        /// Starts true so the first Update computes vision; set again by ResetVisibility, grid
        /// moves and team changes.
        /// </summary>
        protected bool _visibilityDirty = true;
        /// <summary>
        /// _isHealing is set by any Heal call and cleared at the end of Update; _wasHealing keeps
        /// the previous frame's value so Update can fire OnHealStart and OnHealStop on the
        /// transitions only.
        /// </summary>
        protected bool _isHealing = false;
        protected bool _wasHealing = false;

        [XmlIgnore]
        public int BehaviorGroup = 0;

        public Buildable()
        {
        }

        /// <summary>
        /// Weapons are separate entities, so they need the world passed on as well.
        /// </summary>
        public override void SetWorld(World w)
        {
            base.SetWorld(w);
            foreach (Weapon weapon in Weapons)
            {
                weapon.SetWorld(w);
            }
        }

        /// <summary>
        /// Rebuilds runtime state after loading: behaviors are recreated or re-initialized, stale
        /// visibility tiles are dropped, and setting VisibilityTeam rebuilds the team list and
        /// marks vision dirty. Posture slots are restored to five, and each loaded posture, effect
        /// and weapon is re-attached.
        /// </summary>
        public override void PostLoad()
        {
            BehaviorGroup = MathHelper.Clamp(PlayerIndex, 0, 4);
            AddBehaviors();
            VisibilityTiles.Clear();
            base.PostLoad();
            Effects.PostLoad(this);
            VisibilityTeam = TeamIndex;
            // A loaded array shorter than five is replaced by an empty one, which drops any
            // postures it held; indexing by PostureType needs all five slots.
            if (Postures.Length < 5)
                Postures = new Posture[5];
            for (int i = 0; i < 5; i++)
            {
                if (Postures[i] != null)
                    Postures[i].PostLoad(this);
            }
            Tiles = new List<ArmadaData.Point2>() { GridPosition };

            UpdateTargetType();
            foreach (Weapon weapon in Weapons)
            {
                weapon.PostLoad();
            }
        }

        /// <summary>
        /// Recreates the behavior list from data only when the counts differ, for example on first
        /// creation or after loading a save made with a different data set. Every behavior is then
        /// initialized with the data entry at its own index, so the list order must match
        /// GetData().Behaviors.
        /// </summary>
        private void AddBehaviors()
        {
            if (Behaviors.Count != GetData().Behaviors.Count)
            {
                Behaviors.Clear();
                foreach (ArmadaData.BehaviorData behaviordata in GetData().Behaviors)
                {
                    Behaviors.Add(Behavior.Create(_world, this, behaviordata));
                }
            }
            foreach (Behavior behavior in Behaviors)
            {
                behavior.Init(_world, this, GetData().Behaviors[Behaviors.IndexOf(behavior)]);
            }
        }

        /// <summary>
        /// Registers the static handlers for each action type this class handles, after the base
        /// class has added its own, so data-driven actions reach the methods below.
        /// </summary>
        public static void InitClass(Entity.ActionRouter router)
        {
            GameplayEntity.InitClass(router);

            router.ActionHandlers.Add(ArmadaData.ActionType.StatusEffect, EventStatusEffect);
            router.ActionHandlers.Add(ArmadaData.ActionType.ClearStatusEffect, EventClearStatusEffect);
            router.ActionHandlers.Add(ArmadaData.ActionType.SpawnUnit, EventSpawnUnit);
            router.ActionHandlers.Add(ArmadaData.ActionType.Damage, EventDamage);
            router.ActionHandlers.Add(ArmadaData.ActionType.DamageInstant, EventDamageInstant);
            router.ActionHandlers.Add(ArmadaData.ActionType.Heal, EventHeal);
            router.ActionHandlers.Add(ArmadaData.ActionType.ResetHealTimer, EventResetHealTimer);
            router.ActionHandlers.Add(ArmadaData.ActionType.ResetTimer, EventResetTimer);
            router.ActionHandlers.Add(ArmadaData.ActionType.HealPerSecond, EventHealPerSecond);
            router.ActionHandlers.Add(ArmadaData.ActionType.HealPercentPerSecond, EventHealPercentPerSecond);
            router.ActionHandlers.Add(ArmadaData.ActionType.DamageOverTime, EventDamageOverTime);
            router.ActionHandlers.Add(ArmadaData.ActionType.UseWeapon, EventUseWeapon);
            router.ActionHandlers.Add(ArmadaData.ActionType.SetProductionProgress, EventSetProductionProgress);
            router.ActionHandlers.Add(ArmadaData.ActionType.SpawnStructure, EventSpawnStructure);
        }

        /// <summary>
        /// Postures are created only for data blocks that exist and only into empty slots, so
        /// postures that already exist are kept. HealTimer starts at 10, so a freshly created
        /// entity may already be past a short OnHealTimer time.
        /// </summary>
        public override void OnCreate(World world, ArmadaData.EntityData data, int playerIndex)
        {
            base.OnCreate(world, data, playerIndex);

            VisibilityRange = GetData().VisibilityRange;
            this.IgnoreRally = GetData().IgnoreRally;
            HealTimer = 10;

            if (GetData().CloakData != null)
            {
                if (Postures[(int)PostureType.CLOAK] == null)
                {
                    Postures[(int)PostureType.CLOAK] = new Posture(this, PostureType.CLOAK, GetData().CloakData);
                }
            }
            if (GetData().SiegeData != null)
            {
                if (Postures[(int)PostureType.SIEGE] == null)
                {
                    Postures[(int)PostureType.SIEGE] = new Posture(this, PostureType.SIEGE, GetData().SiegeData);
                }
            }
            if (GetData().FlyingData != null)
            {
                if (Postures[(int)PostureType.FLYING] == null)
                {
                    Postures[(int)PostureType.FLYING] = new Posture(this, PostureType.FLYING, GetData().FlyingData);
                }
            }
            if (GetData().BurrowData != null)
            {
                if (Postures[(int)PostureType.BURROW_HOME] == null)
                {
                    Postures[(int)PostureType.BURROW_HOME] = new Posture(this, PostureType.BURROW_HOME, GetData().BurrowData);
                }
            }
            if (GetData().BuriedData != null)
            {
                if (Postures[(int)PostureType.BURIED] == null)
                {
                    Postures[(int)PostureType.BURIED] = new Posture(this, PostureType.BURIED, GetData().BuriedData);
                }
            }

            AddBehaviors();
        }

        /// <summary>
        /// Max health starts at the data value here and can later grow through LevelUp. A
        /// flying-capable entity gets a rally point one unit off in X and Z.
        /// </summary>
        public override void Spawn()
        {
            base.Spawn();
            MaxHealth = GetData().Health;
            RallyPosition = WorldPosition + (IsFlyingCapable() ? new ArmadaData.FPoint(1, 0, 1) : ArmadaData.FPoint.Zero);
            RallyActive = false;
            // Applies the world script's vision modifier on top of the data range with a floor.
            // Example: range 8 and modifier -10 give Max(Min(8,1), -2) = 1, so a penalty cannot
            // push a unit below one tile unless its data range is already below one.
            VisibilityRange = Math.Max(Math.Min(GetData().VisibilityRange, 1), VisibilityRange + World.Script.VisibilityModifier);
        }

        /// <summary>
        /// Releases this entity's revealed tiles before the base removal runs.
        /// </summary>
        public override void OnActualRemoval()
        {
            ResetVisibility();
            base.OnActualRemoval();
        }

        public override void Dispose()
        {
            base.Dispose();
            foreach (Weapon weapon in Weapons)
            {
                weapon.Dispose();
            }
        }

        public override void SetPaused(bool p)
        {
            base.SetPaused(p);
            foreach (Weapon weapon in Weapons)
            {
                weapon.SetPaused(p);
            }
        }

        /// <summary>
        /// Weapons follow the owner's player index, and the visibility team is recomputed because
        /// the team may have changed with the player.
        /// </summary>
        public override void SetPlayerIndex(int p)
        {
            base.SetPlayerIndex(p);
            foreach (Weapon weapon in Weapons)
            {
                weapon.SetPlayerIndex(p);
            }
            VisibilityTeam = TeamIndex;
        }

        /// <summary>
        /// Per-frame driver. The order matters: vision range and vision come first; then the forced
        /// behavior re-evaluation, the base update and target flags; then effects, SimSpeed,
        /// weapons and postures; then behaviors, invincibility, effect damage, DOTs, timed healing,
        /// XP, and last the heal start/stop edge.
        /// </summary>
        public override void Update(ArmadaData.FInt dt)
        {
            // Blindness overrides everything with a fixed balance range. Flying vision adds four
            // tiles to the modified range. Otherwise the range is recomputed from data each frame,
            // so the Spawn-time adjustment is superseded after the first update.
            if (Effects.GetEffectCount(ArmadaData.DataSet.Active.Blinded) > 0)
            {
                VisibilityRange = ArmadaData.DataSet.Active.BalanceData.MaxBlindedRange;
            }
            else if (Effects.GetEffectCount(ArmadaData.DataSet.Active.FlyingVision) > 0)
            {
                VisibilityRange = GetData().VisibilityRange;
                VisibilityRange = Math.Max(Math.Min(GetData().VisibilityRange, 1), VisibilityRange + World.Script.VisibilityModifier);
                VisibilityRange += 4;
            }
            else
            {
                VisibilityRange = GetData().VisibilityRange;
                VisibilityRange = Math.Max(Math.Min(GetData().VisibilityRange, 1), VisibilityRange + World.Script.VisibilityModifier);
            }
            // Vision is recomputed only when something marked it dirty, not every frame.
            if (_visibilityDirty)
                UpdateVisibility();

            if (ForceBehaviorUpdateTimer > 0)
            {
                ForceBehaviorUpdateTimer -= dt;
                if (ForceBehaviorUpdateTimer <= 0)
                    UpdateBehaviorEval();
            }

            base.Update(dt);
            UpdateTargetType();

            Effects.Update(dt, this);
            // SimSpeed is rebuilt from one each frame, so stim and freezing multipliers never
            // compound across frames.
            SimSpeed = ArmadaData.FIntConst.OneF;
            if (Effects.HasEffect(ArmadaData.DataSet.Active.Stim))
            {
                SimSpeed *= ArmadaData.DataSet.Active.BalanceData.StimBoost;
            }
            if (Effects.HasEffect(ArmadaData.DataSet.Active.Freezing))
            {
                SimSpeed *= ArmadaData.FInt.Sqrt(ColdSpeed);
            }
            foreach (Weapon weapon in Weapons)
            {
                weapon.Update(dt);
            }
            for (int i = 0; i < 5; i++)
            {
                if (Postures[i] != null)
                    Postures[i].Update(dt);
            }

            // Dead entities skip behaviors, invincibility, effect damage, DOTs and healing, but
            // still run XP gain and the healing edge events below.
            if (Alive)
            {
                if (IsOperational())
                {
                    foreach (Behavior behavior in Behaviors)
                    {
                        // Only the current behavior and always-active behaviors execute; the rest
                        // stay idle until UpdateBehaviorEval picks them.
                        if (CurBehavior == behavior || behavior.Data.AlwaysActive)
                        {
                            behavior.Execute(dt);
                        }
                    }
                }

                // A timer of zero is never counted down here, so SetInvincibleTimer with zero or
                // less leaves Invincible set.
                if (InvincibleTimer > 0 && !IsPostureActiveOrExiting(PostureType.BURROW_HOME))
                {
                    InvincibleTimer -= dt;
                    if (InvincibleTimer <= 0)
                    {
                        InvincibleTimer = 0;
                        Invincible = false;
                    }
                }

                if (Effects.HasEffect(ArmadaData.DataSet.Active.Poisoned))
                {
                    // Damage scales with dt and with the stack count. Example: 5 per second, two
                    // stacks and dt 0.1 give 5*0.1*2 = 1.
                    Damage(ArmadaData.DataSet.Active.BalanceData.POISON_DamagePerSecond * dt * Effects.GetEffectCount(ArmadaData.DataSet.Active.Poisoned), ArmadaData.WeaponData.DamageType.POISON, null);
                }
                if (Effects.HasEffect(ArmadaData.DataSet.Active.Aflame))
                {
                    // Fire uses separate per-second rates for actors and structures, chosen by the
                    // runtime type.
                    Damage((this is Actor ? ArmadaData.DataSet.Active.BalanceData.FIRE_DamagePerSecond_Actor : ArmadaData.DataSet.Active.BalanceData.FIRE_DamagePerSecond_Structure) * dt * Effects.GetEffectCount(ArmadaData.DataSet.Active.Aflame), ArmadaData.WeaponData.DamageType.FIRE, null);
                }
                if (Effects.HasEffect(ArmadaData.DataSet.Active.Healing))
                {
                    Heal(ArmadaData.DataSet.Active.BalanceData.HEAL_HEALPerSecond * dt * Effects.GetEffectCount(ArmadaData.DataSet.Active.Healing), ArmadaData.WeaponData.DamageType.MEDIC, null);
                }
                // Queued DOTs apply once, scaled by dt; HEAL entries become heals of type
                // ENVIRONMENT and all others become damage carrying their source. Example: 10 per
                // second at dt 0.5 applies 5.
                foreach (DotInfo dot in Dots)
                {
                    if (dot.DamageType == ArmadaData.WeaponData.DamageType.HEAL)
                    {
                        Heal(dot.Damage * dt, ArmadaData.WeaponData.DamageType.ENVIRONMENT, null);
                    }
                    else
                    {
                        Damage(dot.Damage * dt, dot.DamageType, dot.Source);
                    }
                }
                Dots.Clear();
                // Natural healing: HealTimer climbs by dt until it reaches the OnHealTimer event's
                // Time. From then on it is not advanced here, and the event runs every update
                // while health is below max. Poison blocks this only when the balance flag is set
                // and the entity is a poisoned non-commander Actor; structures are never blocked.
                if (World.Script.AutoHealAllowed && AutoHealAllowed)
                {
                    ArmadaData.EventData healData = GetData().GetEvent(ArmadaData.EventType.OnHealTimer);
                    if (healData != null)
                    {
                        Actor actor = this as Actor;
                        if (HealTimer >= healData.Time)
                        {
                            if (Health < GetMaxHealth() && (!ArmadaData.DataSet.Active.BalanceData.PoisonPreventsNaturalHealing || actor == null || actor.GetData().IsCommander || !Effects.HasEffect(ArmadaData.DataSet.Active.Poisoned)))
                                ExecuteEvent(healData.Type, null);
                        }
                        else
                        {
                            HealTimer += dt;
                            // Only plays a sound cue for a swimming commander in water-healing
                            // conditions once the timer reaches 3; no healing happens on this
                            // branch.
                            if (actor != null && World.Script.WaterHeals && Faction != null && Faction.WaterHeals && actor.IsSwimming() && HealTimer >= 3 && actor.GetData().IsCommander)
                            {
                                AudioManager.Use.PlayCue("event:/sfx/story/02_hopper/oasis_heal");
                            }
                        }
                    }
                }
            }

            // Growth is tied to elapsed time: each update adds dt as XP until MaxLevel is reached
            // or the world script disallows leveling.
            if (GetData().MaxLevel > Level && World.Script.LevelUpAllowed)
            {
                IncrementXP(dt);
            }

            // Fires only on transitions between frames, using whether Heal was called since the
            // last update. _isHealing is then cleared so the next frame starts from not healing.
            if (!_isHealing && _wasHealing)
                ExecuteEvent(ArmadaData.EventType.OnHealStop, 1, null);
            else if (_isHealing && !_wasHealing)
                ExecuteEvent(ArmadaData.EventType.OnHealStart, 1, null);
            _wasHealing = _isHealing;
            _isHealing = false;
        }

        /// <summary>
        /// Re-picks CurBehavior. Behaviors are tried in list order and the first non-always-active
        /// one whose Evaluate returns true wins. Always-active behaviors before the winner are
        /// evaluated with their result ignored; those after it are not evaluated, because the loop
        /// stops at the winner. If none passes, CurBehavior stays null.
        /// </summary>
        public void UpdateBehaviorEval()
        {
            CurBehavior = null;
            ForceBehaviorUpdateTimer = 0;
            foreach (Behavior behavior in Behaviors)
            {
                if (behavior.Data.AlwaysActive)
                {
                    behavior.Evaluate(World);
                }
                else if (behavior.Evaluate(World))
                {
                    CurBehavior = behavior;
                    break;
                }
            }
            RallyPositionChanged = false;
        }

        public void SetInvincibleTimer(ArmadaData.FInt time)
        {
            Invincible = true;
            InvincibleTimer = time;
        }

        /// <summary>
        /// Rebuilds the target-type bitmask from scratch each call: exactly one of Flying or
        /// Ground, plus Cloaked while cloak is active or exiting, and Burrowed or Buried only while
        /// those postures are fully active.
        /// </summary>
        public virtual void UpdateTargetType()
        {
            TargetType = 0;
            if (IsFlying())
                TargetType |= (int)ArmadaData.WeaponData.TargetType.Flying;
            else
                TargetType |= (int)ArmadaData.WeaponData.TargetType.Ground;
            if (IsPostureActiveOrExiting(PostureType.CLOAK))
                TargetType |= (int)ArmadaData.WeaponData.TargetType.Cloaked;
            if (IsPostureActive(PostureType.BURROW_HOME))
                TargetType |= (int)ArmadaData.WeaponData.TargetType.Burrowed;
            if (IsPostureActive(PostureType.BURIED))
                TargetType |= (int)ArmadaData.WeaponData.TargetType.Buried;
        }

        public bool IsPostureEntering(PostureType postureType)
        {
            return Postures[(int)postureType] != null && Postures[(int)postureType].State == PostureState.Entry;
        }

        public bool IsPostureActive(PostureType postureType)
        {
            return Postures[(int)postureType] != null && Postures[(int)postureType].State == PostureState.Active;
        }

        public bool IsPostureActiveOrExiting(PostureType postureType)
        {
            return Postures[(int)postureType] != null && (Postures[(int)postureType].State == PostureState.Active || Postures[(int)postureType].State == PostureState.Exit);
        }

        public bool IsPostureExiting(PostureType postureType)
        {
            return Postures[(int)postureType] != null && Postures[(int)postureType].State == PostureState.Exit;
        }

        public bool IsPostureInactive(PostureType postureType)
        {
            // Unlike the other state checks, a missing posture counts as inactive here.
            return Postures[(int)postureType] == null || Postures[(int)postureType].State == PostureState.Inactive;
        }

        /// <summary>
        /// Does nothing for postures the entity lacks.
        /// </summary>
        public void TransitionPosture(PostureType postureType, bool active)
        {
            if (Postures[(int)postureType] != null)
                Postures[(int)postureType].Transition(active);
        }

        /// <summary>
        /// Cloaking needs an operational entity that is not Revealed, with every weapon able to
        /// cast and none mid-cast; an entity with no weapons passes the weapon check.
        /// </summary>
        public bool CanCloak()
        {
            if (!IsOperational())
                return false;
            if (this.Effects.GetEffectCount(ArmadaData.DataSet.Active.Revealed) > 0)
            {
                return false;
            }
            foreach (Weapon weapon in Weapons)
            {
                if (!weapon.CanCast() || weapon.CastTimer > 0)
                    return false;
            }
            return true;
        }

        public bool CanSiege()
        {
            if (!IsOperational())
                return false;
            if (GetData().SiegeData == null)
                return false;
            return true;
        }

        public bool CanBeBuried()
        {
            if (!IsOperational())
                return false;
            if (this.Effects.GetEffectCount(ArmadaData.DataSet.Active.Revealed) > 0)
            {
                return false;
            }
            if (GetData().BuriedData == null)
                return false;
            return true;
        }

        public bool CanFly()
        {
            if (!IsOperational())
                return false;
            if (GetData().FlyingData == null)
                return false;
            return true;
        }

        /// <summary>
        /// Includes the exit phase, so an entity still descending from flight counts as flying for
        /// targeting and vision.
        /// </summary>
        public bool IsFlying()
        {
            return Postures[(int)PostureType.FLYING] != null && (Postures[(int)PostureType.FLYING].State == PostureState.Active || Postures[(int)PostureType.FLYING].State == PostureState.Exit);
        }
        public bool HasFlyingVision()
        {
            // Tall data gives flying vision without any posture, which makes UpdateVisibility skip
            // line-of-sight checks.
            return IsFlying() || Effects.GetEffectCount(ArmadaData.DataSet.Active.FlyingVision) > 0 || GetData().Tall;
        }

        public bool IsFlyingCapable()
        {
            return GetData().FlyingData != null;
        }

        /// <summary>
        /// Cloak reacts on reaching Active and on Exit, while siege below reacts on Entry and Exit.
        /// </summary>
        public void OnCloakChange(PostureState state)
        {
            if (state == PostureState.Active)
            {
                PlayAnimation("cloakentry");
                ExecuteEvent(ArmadaData.EventType.OnCloakEnter, null);
            }
            else if (state == PostureState.Exit)
            {
                PlayAnimation("cloakexit");
                ExecuteEvent(ArmadaData.EventType.OnCloakExit, null);
            }
        }

        public void OnSiegeChange(PostureState state)
        {
            if (state == PostureState.Entry)
            {
                PlayAnimation("siegeentry");
                ExecuteEvent(ArmadaData.EventType.OnSiegeEnter, null);
            }
            else if (state == PostureState.Exit)
            {
                PlayAnimation("siegeexit");
                ExecuteEvent(ArmadaData.EventType.OnSiegeExit, null);
            }
        }

        public void OnBuriedChange(PostureState state)
        {
            if (state == PostureState.Entry)
            {
            }
        }

        public void OnFlyingChange(PostureState state)
        {
            // Visibility is recomputed at once, because entering or leaving flight changes whether
            // line of sight is checked.
            UpdateVisibility();
            if (state == PostureState.Entry)
            {
                ExecuteEvent(ArmadaData.EventType.OnFlyingEnter, null);
            }
            else if (state == PostureState.Exit)
            {
                ExecuteEvent(ArmadaData.EventType.OnFlyingExit, null);
            }
        }

        /// <summary>
        /// The target height is 6 above ground while moving down and 6.5 otherwise. With
        /// UpdateVerticalVelocity this makes lift push the entity up to 6.5, then stop until it has
        /// sunk below 6, so height stays in that band.
        /// </summary>
        public ArmadaData.FInt GetDesiredFlyingHeight()
        {
            if (Velocity.Y < 0)
                return _world.GetVisibleElevation(WorldPosition) + _flyingHeight;
            return _world.GetVisibleElevation(WorldPosition) + flyingBobHeight;
        }

        /// <summary>
        /// While flying, vertical speed is damped by the lift friction factor and lift is added
        /// below the desired height; gravity is added both when falling and when flying, so lift
        /// has to overcome it.
        /// </summary>
        public void UpdateVerticalVelocity(ref ArmadaData.FPoint newVelocity, ArmadaData.FInt dt)
        {
            if (IsFlying())
            {
                ArmadaData.FInt desiredFlyingHeight = GetDesiredFlyingHeight();
                newVelocity.Y = Velocity.Y * GetData().FlyingLiftFriction;
                if (WorldPosition.Y < desiredFlyingHeight)
                    newVelocity.Y += dt * GetData().FlyingLift;
            }
            if (IsFalling() || IsFlying())
                newVelocity.Y += dt * GetData().Gravity;
        }

        /// <summary>
        /// Replaces any existing weapons with one new weapon per data entry, each passed the
        /// entity's damage data and placed at the entity's position.
        /// </summary>
        protected void CreateWeapons()
        {
            Weapons = new List<Weapon>();
            foreach (ArmadaData.WeaponData weapondata in GetData().Weapons)
            {
                Weapon weapon = Weapon.Create(weapondata, _world, this, GetData().Damage);
                Weapons.Add(weapon);
                weapon.WorldPosition = this.WorldPosition;
            }
        }

        /// <summary>
        /// Spawns only weapons not yet spawned, moving each to the owner's current position first.
        /// </summary>
        protected void SpawnWeapons()
        {
            if (Weapons != null)
            {
                foreach (Weapon weapon in Weapons)
                {
                    if (!weapon.Spawned)
                    {
                        weapon.WorldPosition = this.WorldPosition;
                        weapon.Spawn();
                    }
                }
            }
        }

        /// <summary>
        /// Candidate must be on a team with index zero or more, on another team, spawned, alive,
        /// targetable and visible to the searcher's team.
        /// </summary>
        public static bool EntitiesEnemiesVisible(Buildable a, GameplayEntity b)
        {
            return b.TeamIndex >= 0 && a.TeamIndex != b.TeamIndex && b.Spawned && b.Alive && b.TargetingAllowed() && b.IsVisible(a.Team);
        }

        /// <summary>
        /// Every target-type bit of b must be present in the searcher's first weapon's valid
        /// targets. Example: a flying, cloaked b needs a weapon that accepts both Flying and
        /// Cloaked. a must have at least one weapon.
        /// </summary>
        public static bool EntitiesValidTarget(Buildable a, GameplayEntity b)
        {
            return (b.TargetType & a.Weapons[0].ValidTargets) == b.TargetType;
        }

        public static bool EntitiesFocusableEnemiesVisible(Buildable a, GameplayEntity b)
        {
            return EntitiesEnemiesVisible(a, b) && b.GetData().Focusable;
        }

        public static bool EntitiesFocusableValidTarget(Buildable a, GameplayEntity b)
        {
            return EntitiesValidTarget(a, b) && b.GetData().Focusable;
        }

        /// <summary>
        /// Heal candidate: another spawned, living member of the same team that is below max
        /// health, hittable by a's first weapon, carrying fewer Healing stacks than its max heals,
        /// and not an unfinished structure. b must be a Buildable.
        /// </summary>
        public static bool NeedsHeal(Buildable a, GameplayEntity b)
        {
            return a != b && a.TeamIndex == b.TeamIndex && b.Spawned && b.Alive && (b as Buildable).Health < (b as Buildable).GetMaxHealth() && (b.TargetType & a.Weapons[0].ValidTargets) == b.TargetType && (b as Buildable).Effects.GetEffectCount(ArmadaData.DataSet.Active.Healing) < (b as Buildable).GetMaxHeals() && !(b is Structure && !(b as Structure).BuildComplete);
        }

        /// <summary>
        /// Unlike NeedsHeal this ignores health, and it excludes entities sharing a's data and
        /// commander actors.
        /// </summary>
        public static bool PassiveHeal(Buildable a, GameplayEntity b)
        {
            return a != b && a.TeamIndex == b.TeamIndex && b.Spawned && b.Alive && (b.TargetType & a.Weapons[0].ValidTargets) == b.TargetType && a.GetData() != b.GetData() && !(b is Actor && (b as Actor).GetData().IsCommander);
        }

        /// <summary>
        /// Stim candidate: another spawned, living entity on the same team that is not already
        /// stimmed. A structure must be complete and, if it has a Production behavior, currently
        /// producing. The final say is the candidate's CanStim data flag.
        /// </summary>
        public static bool CanStim(Buildable a, GameplayEntity b)
        {
            if (a == b)
            {
                return false;
            }
            if (a.TeamIndex != b.TeamIndex)
            {
                return false;
            }
            if (!b.Spawned || !b.Alive)
            {
                return false;
            }
            Buildable bld = b as Buildable;
            if (bld.Effects.HasEffect(ArmadaData.DataSet.Active.Stim))
            {
                return false;
            }
            Structure structure = b as Structure;
            if (structure != null)
            {
                if (!structure.BuildComplete)
                {
                    return false;
                }
                Production productionBehavior = structure.GetBehavior<Production>();
                if (productionBehavior != null && !productionBehavior.IsProducing)
                {
                    return false;
                }
            }
            return bld.GetData().CanStim;
        }

		/// <summary>
		/// Only a same-team structure that has started building but is not complete, and is not
		/// stimmed, can qualify; the candidate's data flag decides the rest.
		/// </summary>
		public static bool CanSupportConstruction(Buildable a, GameplayEntity b)
        {
            if (a == b)
            {
                return false;
            }
            if (a.TeamIndex != b.TeamIndex)
            {
                return false;
            }
            if (!b.Spawned || !b.Alive)
            {
                return false;
            }
            Buildable bld = b as Buildable;
            if (bld.Effects.HasEffect(ArmadaData.DataSet.Active.Stim))
            {
                return false;
            }
            Structure structure = b as Structure;
            if (structure == null || structure.BuildComplete || structure.BuildProgress == 0)
            {
                return false;
            }
            return bld.GetData().CanSupportConstruction;
        }

		public static bool CanGiveDialog(Buildable a, GameplayEntity b)
		{
			return a != b && a.CanDisplayDialog || b.CanDisplayDialog;
		}

        /// <summary>
        /// Returns the valid entity with the smallest squared distance to pos, or default when none
        /// qualifies; strict comparison keeps the earlier of two equal entries. Blocking entities
        /// are measured by WorldDistanceSquaredTo and others by center mass. A negative
        /// maxGridDistFromPosition disables the grid-circle limit, otherwise the circle is centered
        /// on pos's truncated X and Z.
        /// </summary>
        public static T GetClosestToPosition<T>(ArmadaData.FPoint pos, Buildable sourceEntity, List<T> list, GetClosestEntityValidator isValid, ArmadaData.FInt maxGridDistFromPosition) where T : GameplayEntity
        {
            T closedEntity = default(T);
            ArmadaData.FInt closestDist = ArmadaData.FIntConst.MaxValue;
            ArmadaData.Point2 containerGridPosition = new ArmadaData.Point2(pos.X.ToInt(), pos.Z.ToInt());
            foreach (T entity in list)
            {
                if (isValid(sourceEntity, entity))
                {
                    ArmadaData.FInt entityDist;
                    if (entity.BlockMovement())
                        entityDist = entity.WorldDistanceSquaredTo(pos);
                    else
                        entityDist = (entity as Buildable).IsFlying() ? entity.WorldDistanceSquaredToCenterMass(pos, (ArmadaData.FInt)(-0.1)) : entity.WorldDistanceSquaredToCenterMass(pos);
                    if (entityDist < closestDist && (maxGridDistFromPosition < 0 || GameUtils.IsWithinGridCircle(containerGridPosition, entity, (int)maxGridDistFromPosition)))
                    {
                        closestDist = entityDist;
                        closedEntity = entity;
                    }
                }
            }

            return closedEntity;
        }

        /// <summary>
        /// Ranks by squared tile distance to pos and breaks ties by squared XZ world distance.
        /// Example: A at tile 4, world 5 is replaced by B at tile 4, world 3, but never by C at
        /// tile 5. The range limit is a grid circle around sourceEntity, not pos, and a negative
        /// limit disables it.
        /// </summary>
        public static T GetClosestToPositionWithinRangeOfEntity<T>(ArmadaData.FPoint pos, Buildable sourceEntity, List<T> list, GetClosestEntityValidator isValid, ArmadaData.FInt maxGridDistFromEntity) where T : GameplayEntity
        {
            T closedEntity = default(T);
            ArmadaData.FInt closestTileDist = ArmadaData.FIntConst.MaxValue;
            ArmadaData.FInt closestWorldDist = ArmadaData.FIntConst.MaxValue;
            ArmadaData.Point2 containerGridPosition = new ArmadaData.Point2(pos.X.ToInt(), pos.Z.ToInt());

            foreach (T entity in list)
            {
                if (isValid(sourceEntity, entity))
                {
                    ArmadaData.FInt entityTileDist = (ArmadaData.FInt)entity.TileDistanceSquaredTo(new ArmadaData.Point2(pos));
                    if (entityTileDist <= closestTileDist)
                    {
                        ArmadaData.FInt entityWorldDist = (pos - entity.WorldPosition).LengthSquaredXZ();
                        if ((entityTileDist < closestTileDist || entityWorldDist < closestWorldDist) && (maxGridDistFromEntity < 0 || GameUtils.IsWithinGridCircle(sourceEntity, entity, (int)maxGridDistFromEntity)))
                        {
                            closestWorldDist = entityWorldDist;
                            closestTileDist = entityTileDist;
                            closedEntity = entity;
                        }
                    }
                }
            }

            return closedEntity;
        }

        /// <summary>
        /// The search starts from minDist + 1, so only entities closer than that in tile distance
        /// count. Example: with minDist 5 an entity at 6 is rejected and one at 5 can win. Returns
        /// default if nothing qualifies.
        /// </summary>
        public static T GetClosestToEntity<T>(Buildable e, List<T> list, GetClosestEntityValidator isValid, ArmadaData.FInt minDist) where T : GameplayEntity
        {
            T closedEntity = default(T);
            ArmadaData.FInt closestDist = minDist + 1;
            foreach (T entity in list)
            {
                if (isValid(e, entity))
                {
                    ArmadaData.FInt entityDist = e.TileDistanceTo(entity);
                    if (entityDist < closestDist)
                    {
                        closestDist = entityDist;
                        closedEntity = entity;
                    }
                }
            }

            return closedEntity;
        }
		/// <summary>
		/// Each list element is cast to T, so every entry must be a T or the cast throws.
		/// Structures use their closest world distance squared and others their XZ squared
		/// center-mass distance. Anything at a squared distance of 1000000 or more (1000 units) is
		/// ignored.
		/// </summary>
		public static T GetClosestDrawableEntity<T>(ArmadaData.FPoint pos, List<Entity> list) where T : DrawableEntity
        {
            T closedEntity = default(T);
            ArmadaData.FInt closestDist = (ArmadaData.FInt)1000000;
            foreach (Entity e in list)
            {
                T entity = (T)e;
                ArmadaData.FInt entityDist;
                if (entity is Structure)
                    entityDist = ArmadaData.FInt.Pow((entity as Structure).GetClosestWorldDistance(pos), 2);
                else
                    entityDist = (pos - entity.GetCenterMass()).LengthSquaredXZ();
                if (entityDist < closestDist)
                {
                    closestDist = entityDist;
                    closedEntity = entity;
                }
            }

            return closedEntity;
        }

        /// <summary>
        /// The action's Data string names the damage type, and the amount is the incoming value
        /// times the action's Value.
        /// </summary>
        protected static void EventDamage(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, Entity target)
        {
            ArmadaData.WeaponData.DamageType type = ArmadaData.WeaponData.DamageType.MELEE;
            Enum.TryParse<ArmadaData.WeaponData.DamageType>(data.Data, true, out type);
            (e as Buildable).Damage(value * data.Value, type, target as GameplayEntity);
        }
        protected static void EventDamageInstant(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, Entity target)
        {
            ArmadaData.WeaponData.DamageType type = ArmadaData.WeaponData.DamageType.MELEE;
            Enum.TryParse<ArmadaData.WeaponData.DamageType>(data.Data, true, out type);
            (e as Buildable).Damage(value * data.Value, type, target as GameplayEntity);
        }
        protected static void EventHeal(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, Entity target)
        {
            ArmadaData.WeaponData.DamageType type = ArmadaData.WeaponData.DamageType.ENVIRONMENT;
            Enum.TryParse<ArmadaData.WeaponData.DamageType>(data.Data, true, out type);
            (e as Buildable).Heal(value * data.Value, type, target as GameplayEntity);
        }

        /// <summary>
        /// Health is not reduced in this method. It fires the world damage event, runs the OnDamage
        /// event except for POISON, ENVIRONMENT and FREEZING damage, and then checks Health, so any
        /// reduction comes from those listeners. Untargetable or invincible entities return before
        /// anything fires.
        /// </summary>
        public virtual void Damage(ArmadaData.FInt d, ArmadaData.WeaponData.DamageType damageType, GameplayEntity from)
        {
            if (!TargetingAllowed())
                return;

            if (Invincible)
                return;

            _world.Events.DamageEvents.FireEvent(this, new WorldEvents.EventArgsDamage() { DamageTo = this, DamageFrom = from, Damage = d, DamageType = damageType });

            switch (damageType)
            {
                case ArmadaData.WeaponData.DamageType.POISON:
                case ArmadaData.WeaponData.DamageType.ENVIRONMENT:
                case ArmadaData.WeaponData.DamageType.FREEZING:
                    break;
                default:
                    ExecuteEvent(ArmadaData.EventType.OnDamage, d);
                    break;
            }

            if (Health <= 0)
            {
                Die(from, damageType);
                // Kill credit goes to the attacker actor, or to the origin actor of a bullet or
                // tile effect; any other source gets no OnKill event.
                if (from != null)
                {
                    Actor killer = null;
                    if (from is Actor)
                        killer = from as Actor;
                    else if (from is Bullet)
                        killer = (from as Bullet).Origin.Get<Actor>(_world);
                    else if (from is TileEffect)
                        killer = (from as TileEffect).Origin.Get<Actor>(_world);
                    if (killer != null)
                        killer.ExecuteEvent(ArmadaData.EventType.OnKill, this);
                }
            }
        }

        protected class DotInfo
        {
            public ArmadaData.FInt Damage;
            public ArmadaData.WeaponData.DamageType DamageType;
            public GameplayEntity Source;
        }
        /// <summary>
        /// Queued only; the amount is per second and is applied by the next Update scaled by dt.
        /// </summary>
        public virtual void ApplyDOT(ArmadaData.FInt d, ArmadaData.WeaponData.DamageType damageType, GameplayEntity from)
        {
            Dots.Add(new DotInfo()
            {
                Damage = d,
                DamageType = damageType,
                Source = from,
            });
        }

        public ArmadaData.FInt GetLevelUpXP()
        {
            return GetData().LevelUpXP;
        }

        /// <summary>
        /// Fraction of the current level completed. Example: 15 XP with 30 needed gives 0.5.
        /// </summary>
        public ArmadaData.FInt GetLevelXPProgress()
        {
            return this.XP / this.GetLevelUpXP();
        }

        /// <summary>
        /// Adds XP and levels up while it exceeds the per-level requirement, carrying the
        /// remainder. Example: 29.9 plus 0.2 with 30 needed leaves 0.1 and gains one level; exactly
        /// 30 does not level up, because the test is strict.
        /// </summary>
        public void IncrementXP(ArmadaData.FInt xp)
        {
            if (Level < GetData().MaxLevel)
            {
                this.XP += xp;
                while (this.XP > this.GetLevelUpXP())
                {
                    this.XP -= this.GetLevelUpXP();
                    LevelUp();
                }
            }
        }

        /// <summary>
        /// Flight heights used by GetDesiredFlyingHeight; _retreatDelay is the RallyActiveTimer
        /// value set for behaviors with RallyDelay.
        /// </summary>
        private static ArmadaData.FInt _flyingHeight = (ArmadaData.FInt)6;
        private static ArmadaData.FInt flyingBobHeight = (ArmadaData.FInt)6.5;
        private static ArmadaData.FInt _retreatDelay = (ArmadaData.FInt).1f;

        /// <summary>
        /// A unit at full health stays full: with bonus 20, 100/100 becomes 120/120, while 80/100
        /// becomes 80/120. The level-up particle and HUD text show the bonus.
        /// </summary>
        public void LevelUp()
        {
            Level++;
            if (Health == MaxHealth)
            {
                Health += GetData().HealthBonusPerLevel;
            }
            MaxHealth += GetData().HealthBonusPerLevel;
            HUDTimer = Math.Max(HUDTimer, 2.0f);
            World.Particles.CreateSystem("RallySunRayFastEmitter", WorldPosition.ToVector3(), 0, 0, null, Vector3.Zero);

            World.Events.HUDTextEvents.FireEvent(this, new WorldEvents.EventArgsHUDText() { PlayerIndex = PlayerIndex, Entity = this, Text = ArmadaData.Localization.Format(ArmadaData.LocString.HUD_HPUp, GetData().HealthBonusPerLevel.ToString()), Color = GUIManager.GameTextColor, Size = 1, AllowRedundant = true, UponRedundantRefreshTimer = false, Time = 2.0f });
        }

        public virtual ArmadaData.FInt GetMaxHealth()
        {
            return MaxHealth;
        }

        public int GetMaxHeals()
        {
            return GetData().GetMaxHeals();
        }

        /// <summary>
        /// Marks the entity as healing even when nothing is restored, then caps the amount at the
        /// missing health. Example: max 100, health 90 and a heal of 25 restore 10 and fire the
        /// heal event with 10. Zero or negative amounts change nothing.
        /// </summary>
        public virtual void Heal(ArmadaData.FInt d, ArmadaData.WeaponData.DamageType damageType, GameplayEntity from)
        {
            _isHealing = true;
            d = ArmadaData.FInt.Min(d, GetMaxHealth() - Health);
            if (d > 0)
            {
                Health = ArmadaData.FInt.Min(Health + d, GetMaxHealth());
                _world.Events.HealEvents.FireEvent(this, new WorldEvents.EventArgsDamage() { DamageTo = this, DamageFrom = from, Damage = d });
            }
        }

        /// <summary>
        /// The status effect is named by the action's Data, with the action's Time as duration and
        /// Value scaled by the incoming value.
        /// </summary>
        protected static void EventStatusEffect(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, Entity target)
        {
            (e as Buildable).ApplyEffect(ArmadaData.StatusEffectData.GetData(data.Data), data.Time, data.Value * value);
        }
        protected static void EventClearStatusEffect(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, Entity target)
        {
            (e as Buildable).ClearEffect(ArmadaData.StatusEffectData.GetData(data.Data));
        }
        /// <summary>
        /// The new actor belongs to the spawner's player, appears at the spawner's position plus
        /// the action offset, and is spawned at once.
        /// </summary>
        protected static void EventSpawnUnit(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, GameplayEntity target)
        {
            Actor newEntity = new Actor();
            newEntity.OnCreate(e.World, ArmadaData.ActorData.GetData(data.Data), (e as Buildable).PlayerIndex, (e as Buildable).WorldPosition + data.Offset, e);
            newEntity.Spawn();
        }

		protected static void EventDamageOverTime(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, GameplayEntity target)
        {
            ArmadaData.FInt v = value * data.Value;
            ArmadaData.WeaponData.DamageType t = ArmadaData.WeaponData.DamageType.MELEE;
            Enum.TryParse<ArmadaData.WeaponData.DamageType>(data.Data, true, out t);
            (e as Buildable).ApplyDOT(v, t, target);
        }
        /// <summary>
        /// Fires the first weapon at the target along the vector from this entity to the target;
        /// the entity needs at least one weapon and a non-null target.
        /// </summary>
        protected static void EventUseWeapon(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, GameplayEntity target)
        {
            (e as Buildable).Weapons[0].Cast(target, target.WorldPosition - (e as Buildable).WorldPosition);
        }
        protected static void EventResetHealTimer(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, Entity target)
        {
            (e as Buildable).HealTimer = 0;
        }
        protected static void EventResetTimer(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, Entity target)
        {
            (e as Buildable).Timer = ArmadaData.FIntConst.Zero;
        }
        /// <summary>
        /// Queues the action's fixed Value as a per-second heal, ignoring the incoming value; like
        /// all DOTs it lasts one update unless queued again.
        /// </summary>
        protected static void EventHealPerSecond(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, GameplayEntity target)
        {
            (e as Buildable).ApplyDOT(data.Value, ArmadaData.WeaponData.DamageType.HEAL, target);
        }
        /// <summary>
        /// Heals a fraction of max health per second. Example: Value 0.05 on a 200-health entity
        /// queues 10 per second.
        /// </summary>
        protected static void EventHealPercentPerSecond(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, GameplayEntity target)
        {
            (e as Buildable).ApplyDOT(data.Value * (e as Buildable).GetMaxHealth(), ArmadaData.WeaponData.DamageType.HEAL, target);
        }
        /// <summary>
        /// Applies only to a completed structure with production data whose produced count is below
        /// MaxSpawnedAtOnce. The progress is set to the structure's build time times Value, for
        /// example 20 * 0.5 = 10.
        /// </summary>
        protected static void EventSetProductionProgress(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, Entity target)
        {
            Structure s = e as Structure;
            if (s != null && s.BuildComplete)
            {
                ArmadaData.BehaviorDataProduction bd = s.GetData().GetBehavior<ArmadaData.BehaviorDataProduction>();
                if (bd != null && s.GetBehavior<Production>().Produced.Count < bd.MaxSpawnedAtOnce)
                {
                    Production pb = s.Behaviors.Find((Behavior a) => { return a.Data == bd; }) as Production;
                    pb.ProductionProgress = s.GetData().BuildTime * data.Value;
                }
            }
        }
        /// <summary>
        /// Places the structure at the spawner's grid cell plus the integer part of the offset. It
        /// is built only when the army's build check returns exactly Valid with no other flags, and
        /// the incoming value being at least one is passed as OnCreate's last argument.
        /// </summary>
        protected static void EventSpawnStructure(Entity e, ArmadaData.ActionData data, ArmadaData.FInt value, GameplayEntity target)
        {
            ArmadaData.StructureData structData = ArmadaData.DataSet.Active.GetData<ArmadaData.StructureData>(data.Data);
            if (structData == null)
            {
                return;
            }
            Buildable b = e as Buildable;
            ArmadaData.Point2 p = new ArmadaData.Point2(b.GridPosition.X + data.Offset.X.IntValue, b.GridPosition.Z + data.Offset.Z.IntValue);
            int br = (e as Buildable).Faction.Army.CanBuild(structData, p);
            if (Bitwise.HasOnly(br, Army.BuildResponse.Valid))
            {
                Structure newStruct = new Structure();
                newStruct.OnCreate(e.World, ArmadaData.DataSet.Active.GetData<ArmadaData.StructureData>(data.Data), b.PlayerIndex, p, value >= 1);
                newStruct.Spawn();
            }
        }

        /// <summary>
        /// Dead or removing entities take no effects. With DivideTimeByTargetCost the duration is
        /// divided by the entity's cost, floored at 1, or by 60 when the cost is zero. Example: 30
        /// seconds on a 120-cost unit lasts 0.25.
        /// </summary>
        public void ApplyEffect(ArmadaData.StatusEffectData data, ArmadaData.FInt time, ArmadaData.FInt value)
        {
            if (Alive && !IsRemoving())
            {
                ArmadaData.FInt cost = (ArmadaData.FInt)GetCost();
                ArmadaData.FInt finalTime = data.DivideTimeByTargetCost ? time / (cost == ArmadaData.FIntConst.Zero ? 60 : ArmadaData.FInt.Max(1, cost)) : time;
                // Revealed always forces the cloak posture off, but the effect and its sound are
                // added only for entities that have cloak data.
                if (data == ArmadaData.DataSet.Active.Revealed)
                {
                    TransitionPosture(PostureType.CLOAK, false);
                    if (GetData().CloakData != null)
                    {
                        Effects.Add(this, data, finalTime, value);
                        AudioManager.Use.PlayCue("event:/sfx/unit/actors/t2/chameleon/sfx/steath_off", WorldPosition, 1.0f, AudioManager.VisibilityAdjustment.Volume, 6.0f);
                    }
                }
                else
                {
                    Effects.Add(this, data, finalTime, value);
                }
            }
        }

        public void ClearEffect(ArmadaData.StatusEffectData data)
        {
            Effects.RemoveAll(data, this);
        }

        public void OnStatusRemoved(ArmadaData.StatusEffectData data)
        {
            if (data == ArmadaData.DataSet.Active.Freezing)
            {
                ExecuteEvent(ArmadaData.EventType.OnFrozenStop, null);
            }
            else if (data == ArmadaData.DataSet.Active.Burning)
            {
                ExecuteEvent(ArmadaData.EventType.OnBurningStop, null);
            }
        }

        public void OnStatusAdded(ArmadaData.StatusEffectData data)
        {
            if (data == ArmadaData.DataSet.Active.Freezing)
            {
                ExecuteEvent(ArmadaData.EventType.OnFrozenStart, null);
            }
            else if (data == ArmadaData.DataSet.Active.Burning)
            {
                ExecuteEvent(ArmadaData.EventType.OnBurningStart, null);
            }
            else if (data == ArmadaData.DataSet.Active.Poisoned)
            {
                ExecuteEvent(ArmadaData.EventType.OnPoisonStart, null);
            }
        }

        public virtual int GetVisibiltyRange()
        {
            return VisibilityRange;
        }
        /// <summary>
        /// Withdraws every revealed tile from every visibility team and marks vision dirty, so the
        /// next Update reveals afresh; used on team change, death and removal.
        /// </summary>
        public void ResetVisibility()
        {
            if (VisibilityTeams != null)
            {
                foreach (Team t in VisibilityTeams)
                {
                    foreach (ArmadaData.Point2 p in VisibilityTiles)
                    {
                        t.Visibility.SetNotVisible(p);
                    }
                }
            }
            VisibilityTiles.Clear();
            _visibilityDirty = true;
        }

        /// <summary>
        /// Recomputes the revealed tiles and updates each team's grid. Without a team, while
        /// unspawned or while removing, it only clears the dirty flag and leaves the grids as they
        /// were. Flying vision takes every in-world tile in the radius; otherwise each tile needs
        /// line of sight from one above the entity's elevation.
        /// </summary>
        protected void UpdateVisibility()
        {
            _visibilityDirty = false;
            if (Team == null || !Spawned || IsRemoving())
                return;

            List<ArmadaData.Point2> prevTiles = new List<ArmadaData.Point2>(VisibilityTiles);
            VisibilityTiles.Clear();

            int viewRange = GetVisibiltyRange();

            if (viewRange >= 0)
            {
                bool hasFlyingVision = HasFlyingVision();
                int startElevation = _world.GetElevation(GridPosition.X, GridPosition.Z);
                ArmadaData.Utils.JaggedRadiusLoop(GridPosition, viewRange, (int i, int j) =>
                {
                    if (World.IsInWorld(i, j))
                    {
                        ArmadaData.Point2 p = new ArmadaData.Point2(i, j);
                        if (hasFlyingVision)
                        {
                            VisibilityTiles.Add(p);
                        }
                        else if (World.VisibilityManager.CanSeeTile(GridPosition, p, startElevation + 1))
                        {
                            VisibilityTiles.Add(p);
                        }
                    }
                });
            }

            // New tiles are marked before the previous ones are released, so a tile in both sets
            // gets one SetVisible and one SetNotVisible from this entity per refresh.
            foreach (Team t in VisibilityTeams)
            {
                foreach (ArmadaData.Point2 p in VisibilityTiles)
                {
                    t.Visibility.SetVisible(p);
                }
                foreach (ArmadaData.Point2 p in prevTiles)
                {
                    t.Visibility.SetNotVisible(p);
                }
            }
        }

        /// <summary>
        /// Own team always sees the entity; other teams cannot while cloak is fully active, unless
        /// useCloak is false. An exiting cloak falls through to the base check.
        /// </summary>
        public override bool IsVisible(Team team, bool useCloak = true)
        {
            if (Team == team)
                return true;
            if (team != Team && IsPostureActive(PostureType.CLOAK) && useCloak)
                return false;

            return base.IsVisible(team, useCloak);
        }

        /// <summary>
        /// Marks vision dirty so the next Update recomputes it from the new cell; does nothing
        /// before a world is set.
        /// </summary>
        public override void OnGridPositionChanged()
        {
            if (World == null)
                return;

            _visibilityDirty = true;
            Tiles = new List<ArmadaData.Point2>() { GridPosition };
        }

        /// <summary>
        /// Fires UnitDeath with the killer as sender, kills and cancels each weapon, clears all
        /// effects and withdraws revealed tiles.
        /// </summary>
        public override void Die(GameplayEntity from, ArmadaData.WeaponData.DamageType damageType)
        {
            base.Die(from, damageType);
            World.Events.UnitDeath.FireEvent(from, this);
            if (Weapons != null)
                foreach (Weapon weapon in Weapons)
                {
                    weapon.Die(null, damageType);
                    weapon.Cancel();
                }
            Effects.Clear(this);
            ResetVisibility();
        }

        /// <summary>
        /// Returns null here, so on a type that does not override it, lookups such as those in
        /// CanAssignOrphan and CanStim find nothing.
        /// </summary>
        public virtual T GetBehavior<T>() where T : Behavior
        {
            return null;
        }

        public override ArmadaData.FPoint GetCenterMass()
        {
            ArmadaData.FPoint p = WorldPosition;
            // Raises the point by HealthBarYOffset divided by 12; an offset of 24 lifts it by 2.
            p.Y += (ArmadaData.FInt)GetData().HealthBarYOffset / 2 / 6;
            return p;
        }

        /// <summary>
        /// Ignores calls that don't change the state. If no forced re-evaluation is pending, one is
        /// scheduled after a random delay below numUnitsOrdered times the balance time; for example
        /// 10 units, 0.2 and a random 0.5 give 1.0. A result of zero schedules nothing, since
        /// Update only counts down positive timers.
        /// </summary>
        public void SetRallyActive(bool active, int numUnitsOrdered)
        {
            if (active == RallyActive)
                return;

            if (ForceBehaviorUpdateTimer <= 0)
                ForceBehaviorUpdateTimer = ArmadaData.FInt.Max(ForceBehaviorUpdateTimer, numUnitsOrdered * ArmadaData.DataSet.Active.BalanceData.ForceBehaviorUpdateTime * (ArmadaData.FInt)this.World.Random.NextDouble());
            // Runs only when rallying switches on.
            if (!RallyActive && CurBehavior != null)
                RallyActiveTimer = CurBehavior.Data.RallyDelay ? _retreatDelay : 0;
            RallyActive = active;
        }

        public override bool TargetingAllowed()
        {
            if (!Targetable)
                return false;
            return base.TargetingAllowed();
        }

        /// <summary>
        /// Attaches an ambient particle system to the entity and caches portraits: a structure its
        /// own, an actor those of its production facility if it has one.
        /// </summary>
        public void MakeRecruitable()
        {
            CanRecruit = true;
            World.Particles.CreateSystem(ArmadaData.ParticleSystemData.GetData("meatambientemitter"), Vector3.Zero, 0.0f, 0.0f, null, Vector3.Zero, this);
            if (this is Structure)
                (this as Structure).GetData().CachePortraits();
            else
                (this as Actor).GetData().ProductionFacility?.CachePortraits();
        }

        public virtual bool CanSell()
        {
            if (!_world.Script.SellingAllowed)
                return false;
            if (IsRemoving())
                return false;
            if (!Sellable)
                return false;
            if (!Alive)
                return false;
            return true;
        }

        /// <summary>
        /// Removes the entity first, then handles units it produced. Units another structure can
        /// adopt are reassigned, the in-progress production is refunded, and each remaining
        /// produced actor of the same faction that is alive, spawned and not removing is sold too.
        /// Food is refunded last unless the entity was a delayed charge, free, or its faction has
        /// infinite food.
        /// </summary>
        public void FinishSell()
        {
            Remove();

            Production pd = Behaviors.Find((Behavior a) => { return a is Production; }) as Production;
            if (pd != null)
            {
                RedistributeOrphans(pd);
                pd.Refund();

                foreach (EntityReference<GameplayEntity> d in pd.Produced)
                {
                    Actor producedOnTheFly = d.Get<Actor>(World);
                    if (producedOnTheFly != null && producedOnTheFly.Faction == this.Faction && !producedOnTheFly.IsRemoving() && producedOnTheFly.Spawned && producedOnTheFly.Alive)
                    {
                        producedOnTheFly.ExecuteEvent(ArmadaData.EventType.OnSold, null);
                        producedOnTheFly.Refund();
                    }
                }
            }
            World.Events.UnitSold.FireEvent(this, this);
            if (!DelayedCharge && !WasFree && !Faction.InfiniteFood)
            {
                ArmadaData.FInt refund = GetSellCost();
                Faction.Food += refund;
                World.Events.HUDTextEvents.FireEvent(this, new WorldEvents.EventArgsHUDText() { PlayerIndex = PlayerIndex, Entity = this, Text = "+" + refund, Color = GUIManager.GameTextColor });
            }
        }

        /// <summary>
        /// Each produced unit goes to a suitable structure with a free slot; failing that, a
        /// suitable structure that is producing cancels and refunds its current item to adopt it.
        /// Units that find a home are removed from pd.Produced only after the loop, since changing
        /// a list while enumerating it throws.
        /// </summary>
        protected void RedistributeOrphans(Production pd)
        {
            List<Actor> orphansToRemove = new List<Actor>();
            foreach (EntityReference<GameplayEntity> entityRef in pd.Produced)
            {
                Actor orphan = entityRef.Get<Actor>(World);

                // first, we look for a structure that isn't currently producing
                bool reassigned = false;
                foreach (Structure s in World.EntityStructures)
                {
                    if (s.CanAssignOrphan(orphan))
                    {
                        Production p = s.GetBehavior<Production>();

                        // we must ensure that we don't reassign too many orphans
                        int openSlots = (p.Data as ArmadaData.BehaviorDataProduction).MaxSpawnedAtOnce - p.Produced.Count;
                        if (p.IsProducing)
                            openSlots--; // we've still paid the price for what this structure is producing, so this orphan can't be assigned to it
                        if (openSlots > 0)
                        {
                            p.Produced.Add(entityRef);
                            orphan.Home = new EntityReference<Entity>(s);
                            orphan.HomePosition = s.GridPosition;
                            orphansToRemove.Add(orphan);
                            reassigned = true;
                            break;
                        }
                    }
                }
                if (!reassigned)
                { // second, we look for a structure that is busy producing and give it the right to swap its queued item to this unit
                    foreach (Structure s in World.EntityStructures)
                    {
                        if (s.CanAssignOrphan(orphan))
                        {
                            Production p = s.GetBehavior<Production>();
                            if (p.IsProducing)
                            {
                                p.Refund();
                                p.IsProducing = false;
                                p.ProductionProgress = ArmadaData.FIntConst.Zero;

                                p.Produced.Add(entityRef);
                                orphan.Home = new EntityReference<Entity>(s);
                                orphan.HomePosition = s.GridPosition;
                                orphansToRemove.Add(orphan);
                                break;
                            }
                        }
                    }
                }
            }
            foreach (Actor orphan in orphansToRemove)
                pd.Produced.RemoveAll((EntityReference<GameplayEntity> e) => { return e.Get(_world) == orphan; });
        }

        /// <summary>
        /// The structure must belong to the same faction, not be the orphan itself, produce exactly
        /// the orphan's data type and be operational.
        /// </summary>
        public bool CanAssignOrphan(Buildable orphan)
        {
            if (orphan.Faction != Faction || orphan == this)
                return false;
            if (GetBehavior<Production>() == null || (GetBehavior<Production>().Data as ArmadaData.BehaviorDataProduction).GetProductionData() != orphan.GetData())
                return false;
            if (!IsOperational())
                return false;
            return true;
        }

        public bool IsSelling()
        {
            return SellProgress > ArmadaData.FIntConst.Zero;
        }

        /// <summary>
        /// Base entities refund nothing when sold.
        /// </summary>
        public virtual ArmadaData.FInt GetSellCost()
        {
            return 0;
        }

        /// <summary>
        /// Actors report their production cost, structures their build cost, and anything else
        /// zero; ApplyEffect uses this to scale durations.
        /// </summary>
        public int GetCost()
        {
            if (this is Actor)
                return (this as Actor).GetData().GetProductionCost();
            if (this is Structure)
                return (this as Structure).GetData().BuildCost;
            return 0;
        }

        /// <summary>
        /// A recruitable entity turns interaction into a recruit event instead of the base
        /// behavior.
        /// </summary>
        public override void Interact(Actor source)
        {
            if (CanRecruit)
                _world.Events.RecruitEvent.FireEvent(source, this);
            else
                base.Interact(source);
        }
    }
}

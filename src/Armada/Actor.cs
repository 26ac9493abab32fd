/*
 * Simulates one movable unit on the world grid: its movement, animation, damage and healing, death
 * and respawn, and its voice lines. Each tick, Update runs the timers and then
 * ProcessPhysicalUpdate, which reloads the reusable _lastPhysicalUpdate snapshot from the actor.
 * It passes the snapshot by ref through the static MoveActor chain (turn, velocity, integration,
 * ground clamp, grid-edge collision) and writes the result back through MoveTo. Environmental
 * effects and tint overrides are applied afterwards. Commanders are special-cased throughout:
 * input-driven animation, the burrow-home posture, and a RemoveTimer that warps them home and
 * respawns them. InitClass fills the static action router that maps data-driven action types to
 * the handlers at the bottom.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ArmadaData;
using Armada;
using Armada.Behaviors;
using Armada.Graphics;
using Armada.Graphics.EntityRenderers;
using Glide;

namespace Armada
{
    public class Actor : Buildable
    {
        /// <summary>
        /// Working copy of an actor's movement state. MoveActor mutates it by ref without touching
        /// the actor. ProcessPhysicalUpdate copies the result back, and the renderer's
        /// PredictMotion can run on a separate copy.
        /// </summary>
        public struct PhysicalUpdateActor
        {
            public readonly Actor 	Actor;
            public Point2				GridPosition;
            public FPoint				WorldPosition;
            public FPoint				Velocity;
            public FPoint				Thrust;
            public FInt					Angle;
            public bool					Climbing;
            public List<GameplayEntity> Collisions;

            /// <summary>
            /// Allocates the collision list once; Init reuses that list on every later tick.
            /// </summary>
            public PhysicalUpdateActor(Actor actor)
            {
                Actor = actor;
                Collisions = new List<GameplayEntity>();
                GridPosition = Actor.GridPosition;
                WorldPosition = Actor.WorldPosition;
                Velocity = Actor.Velocity;
                Thrust = FPoint.Zero;
                Angle = Actor.Angle;
                Climbing = Actor.Climbing;
				Collisions.Clear();
            }

            /// <summary>
            /// Re-seeds every field from the actor before a physics step and clears the previous
            /// step's collisions, so their events are not fired again.
            /// </summary>
            public void Init(FPoint thrust)
            {
                GridPosition = Actor.GridPosition;
                WorldPosition = Actor.WorldPosition;
                Velocity = Actor.Velocity;
                Thrust = thrust;
                Angle = Actor.Angle;
                Climbing = Actor.Climbing;
				Collisions.Clear();
            }
        }

        /// <summary>
        /// Thrust requested for this tick; MoveActor uses its direction or its length, depending on
        /// the data's DirectToThrust.
        /// </summary>
        public FPoint                   Thrust;
        public FInt                     Cargo;
        /// <summary>
        /// Counts down in Update only while above zero and only for commanders with a non-negative
        /// player index. Spawn sets it to 1 and OnWarpHome sets it to 0.5.
        /// </summary>
        public FInt                     BurrowHomeTimer = 0;
        /// <summary>
        /// Grid cell recorded at Spawn; used as the warp target when the faction has no home HQ.
        /// </summary>
        public Point2                   HomePosition;
        public bool                     Climbing;
        public bool                     Garrisoned;
        /// <summary>
        /// Set by the OnSell push action. Update clears it once the structure is being removed or
        /// its squared XZ distance exceeds 0.5, which is about 0.71 world units.
        /// </summary>
        public Structure                CurrentlyPushedStructure;
        /// <summary>
        /// When it equals GridPosition while the current behavior is an Attack, the animation code
        /// treats the actor as standing to attack.
        /// </summary>
        public Point2                   Reserved;
        /// <summary>
        /// Multiplies thrust at the start of MoveActor; set from the action value by the
        /// SetThrustMultiplier handler.
        /// </summary>
        public FInt                     ThrustMultiplier = 1;
        public bool                     IgnoreFlightPhysics;		//Things like Siege walkers and marches will not fall if actors are in them and this is true.
        public bool                     FreezeMovement;				//Things that cant move (ie - armadillo)
        public ActorVO                  VoiceOver;

        [System.Xml.Serialization.XmlIgnore]
        public EntityReference<Entity>  Home;
        [System.Xml.Serialization.XmlIgnore]
        public FPoint                   GUIPosition;

        private FInt                    _footstepTimer;

        /// <summary>
        /// Reused every tick by ProcessPhysicalUpdate. Also read by the animation code for
        /// commanders whose faction is not local.
        /// </summary>
        private PhysicalUpdateActor     _lastPhysicalUpdate;

        /// <summary>
        /// Cached from the renderer at the start of Update and returned by GetRenderAngle.
        /// </summary>
        private FInt                    _renderAngle;
        private FPoint                  _drawPosition;

		public ActorData GetData()
		{
			// The 'as' cast yields null when the entity data is not ActorData.
			return _data as ActorData;
		}

        public override Entity.ActionRouter Actions { get { return _actions; } }
        /// <summary>
        /// Registers Buildable's handlers, then the actor-specific ones, on the static router that
        /// Actions returns for every actor.
        /// </summary>
        public static void InitClass()
        {
            Buildable.InitClass(_actions);
            _actions.ActionHandlers.Add(ArmadaData.ActionType.Push,                               new Entity.ActionFunction(EventPush));
            _actions.ActionHandlers.Add(ArmadaData.ActionType.Garrison,                           new Entity.ActionFunction(EventGarrison));
            _actions.ActionHandlers.Add(ArmadaData.ActionType.PlayVocalSoundWithBubble,           new Entity.ActionFunction(EventPlayVocalSoundWithBubble));
            _actions.ActionHandlers.Add(ArmadaData.ActionType.PlayVocalSound,                     new Entity.ActionFunction(EventPlayVocalSound));
            _actions.ActionHandlers.Add(ArmadaData.ActionType.PlaySingleVocalSound,               new Entity.ActionFunction(EventPlaySingleVocalSound));
            _actions.ActionHandlers.Add(ArmadaData.ActionType.PlayBattleVocalSound,               new Entity.ActionFunction(EventPlayBattleVocalSound));
            _actions.ActionHandlers.Add(ArmadaData.ActionType.PlayVictorySound,                   new Entity.ActionFunction(EventPlayVictorySound));
            _actions.ActionHandlers.Add(ArmadaData.ActionType.PlaySoundOff,                       new Entity.ActionFunction(PlaySoundOff));
            _actions.ActionHandlers.Add(ArmadaData.ActionType.SetThrustMultiplier,                new Entity.ActionFunction(EventSetThrustMultiplier));
        }

        [System.Xml.Serialization.XmlIgnore]
        public override FPoint DrawPosition { get { return _drawPosition; } set { _drawPosition = value; } }

        public Actor()
        {
        }

        /// <summary>
        /// Only the data, player index and position are passed to the new actor, with a null home;
        /// health and other runtime state come from OnCreate and not from this instance.
        /// </summary>
        public override Entity Clone(World newWorld)
        {
            Actor newActor = new Actor();
            newActor.OnCreate(newWorld, GetData(), PlayerIndex, WorldPosition, null);
            return newActor;
        }

        /// <summary>
        /// Rebuilds state that is not serialized: the dialog component, the physics snapshot, the
        /// world actor list (ghosts excluded), the grid occupancy and the voice-over binding.
        /// </summary>
        public override void PostLoad()
        {
            if (DialogComponent == null)
            {
                DialogComponent = new DialogComponent(this);
            }

            base.PostLoad();

            // Built after base.PostLoad because the constructor copies the actor's position,
            // velocity, angle and climbing flag.
            _lastPhysicalUpdate		= new PhysicalUpdateActor(this);
            if(!IsGhost)
            {
                this.World.EntityActors.Add(this);
            }
            _world.SetEntityGridPosition(GridPosition, this);
            DrawPosition            = WorldPosition;
            int elev                = _world.GetElevation(GridPosition.X, GridPosition.Z);
            // Lifts an actor that loaded below the terrain height of its cell up to that height.
            if(WorldPosition.Y < elev)
            {
                WorldPosition = new FPoint(WorldPosition.X, elev, WorldPosition.Z);
            }

            if(VoiceOver == null)
            {
                VoiceOver = new ActorVO();
            }
            VoiceOver.PostLoad(this);
        }

        /// <summary>
        /// The renderer only exists from here on. Update reads the render angle under a null check,
        /// but its tint branches cast Renderer without one.
        /// </summary>
        public override void Start()
        {
            base.Start();
            Renderer				= new ActorRenderer(this);
        }

        /// <summary>
        /// The new actor starts with zero thrust at the given position. Behaviors are rebuilt in
        /// the order the data lists them, and the voice-over type depends on the commander flag.
        /// </summary>
        public void OnCreate(World world, ActorData d, int playerIndex, FPoint pos, Entity home)
        {
            base.OnCreate(world, d, playerIndex);
            Thrust					= FPoint.Zero;
            WorldPosition			= pos;
            Home.Set(home);
            CreateWeapons();

			Behaviors.Clear();
			foreach(BehaviorData data in GetData().Behaviors)
			{
				Behaviors.Add(Behavior.Create(_world, this, data));
			}

            if(GetData().IsCommander)
            {
                VoiceOver           = new ActorVOCommander();
            }
            else
            {
                VoiceOver           = new ActorVO();
            }

            VoiceOver.PostLoad(this);
        }

        public override void OnCreateGhost(World world, EntityData data, DrawableEntity parent)
        {
            base.OnCreateGhost(world, data, parent);
        }

        /// <summary>
        /// Health is reset from the data and HomePosition is recorded before base.Spawn. For
        /// commanders, a one-second burrow timer starts the burrow-home posture once it runs out
        /// (see Update).
        /// </summary>
        public override void Spawn()
        {
            DrawPosition            = WorldPosition;
            SpawnWeapons();
            UpdateTargetType();
            MaxHealth               = GetData().Health;
            Health                  = MaxHealth;
            HomePosition            = GridPosition;
            base.Spawn();
            if(GetData().IsCommander)
            {
                BurrowHomeTimer     = 1;
            }
        }

        /// <summary>
        /// On Actual Removal
        /// </summary>
        public override void OnActualRemoval()
        {
            base.OnActualRemoval();
            // Pairs with the add to EntityActors in PostLoad.
            World.EntityActors.Remove(this);
        }

        public override void Dispose()
        {
            base.Dispose();
            VoiceOver.Dispose();
        }

        /// <summary>
        /// Update Actor
        /// </summary>
        /// <param name="dt"></param>
        public override void Update(FInt dt)
        {
            // Sim-speed-scaled time drives physics and sell progress; the rally, burrow, remove,
            // heal and voice timers use raw dt.
            FInt mdt                                = dt * SimSpeed;
            base.Update(dt);
            if(Renderer != null)
            {
                _renderAngle                        = ((Renderer as ActorRenderer).GetRenderAngle());
            }
            // A dead actor keeps coasting under physics but gets no new thrust or behavior.
            if(!Alive)
            {
                CurBehavior                         = null;
                Thrust                              = FPoint.Zero;
            }
            if(RallyActiveTimer > 0)
            {
                RallyActiveTimer                    -= dt;
            }
            if(GetData().IsCommander)
            {
                if(CurrentlyPushedStructure != null && (CurrentlyPushedStructure.IsRemoving() || (CurrentlyPushedStructure.WorldPosition - WorldPosition).LengthSquaredXZ() > FIntConst.OneHalf))
                {
                    SetCurrentlyPushedStructure(null);
                }
                if(BurrowHomeTimer > 0 && PlayerIndex >= 0)
                {
                    BurrowHomeTimer                 -= dt;
                    // The countdown continues regardless, but the posture change only happens with
                    // at most one team spawn point or after the initial spawn. Once the timer is
                    // at or below zero, the outer check stops it from counting further.
                    if(this.Team.SpawnPoints.Count <= 1 || BurrowCause == BurrowType.INITIAL_SPAWN)
                    {
                        if(BurrowHomeTimer <= 0)
                        {
                            TransitionPosture(PostureType.BURROW_HOME, false);
                        }
                    }
                }
            }

            ProcessPhysicalUpdate(mdt);

			if (RemoveTimer > 0)
			{
				FInt prevTimer = RemoveTimer;
				RemoveTimer -= dt;
				// Fires once, on the tick the timer crosses RespawnTime minus DeathWarpHomeTime
				// from above. With RespawnTime 10 and DeathWarpHomeTime 3, Die sets the timer to
				// 10, and the tick that takes it from 7.02 to 6.98 warps, respawns and makes the
				// commander invincible.
				if (GetData().IsCommander && Faction.Alive && prevTimer > World.Script.RespawnTime - GetData().DeathWarpHomeTime && RemoveTimer <= World.Script.RespawnTime - GetData().DeathWarpHomeTime)
				{
					Structure hq = World.Factions[PlayerIndex].Army.GetHomeHQ();
					if (hq != null)
					{
						// HQ position plus the HQ spawn offset in X and Z; the height comes from
						// the HQ itself.
						WorldPosition   = hq.WorldPosition + new FPoint(hq.SpawnOffset.X, 0, hq.SpawnOffset.Z);
                        Faction.Camera.SetBehaviorEase(WorldPosition, 2, 0.125, false);
					}
					else
					{
						WorldPosition = _world.GetWorldPosition(HomePosition);
                        Faction.Camera.SetBehaviorEase(WorldPosition, 2, 0.125, false);
					}
					SetInvincibleTimer(GetData().SpawnInvincibleTime);
					Respawn();
					// Forces the burrow posture active so that the commander waits out the rest of
					// the timer burrowed.
					Postures[(int)PostureType.BURROW_HOME].State = PostureState.Active;
					BurrowCause = BurrowType.DEATH;
				}
                // The timer ends below or at zero, so this block is not re-entered on later ticks.
                // A living faction's commander leaves the burrow posture; any other actor is
                // removed.
                if (RemoveTimer <= 0)
				{
                    if (Faction != null && Faction.Commander == this && Faction.Alive)
                    {
                        TransitionPosture(PostureType.BURROW_HOME, false);
                        ExecuteEvent(EventType.OnRespawn, null);
                    }
                    else
					{
						Remove();
					}
				}
			}

            if (Alive)
            {
                // Selling counts down with scaled time; reaching zero fires OnSold before
                // FinishSell.
                if (SellProgress > 0)
                {
                    SellProgress -= mdt;
                    if (SellProgress <= 0)
                    {
                        ExecuteEvent(EventType.OnSold, null);
                        FinishSell();
                    }
                }

                // Only one environmental branch runs per tick: water healing takes precedence over
                // burning outside territory, which takes precedence over cold. The damage branches
                // below cap HealTimer at 2, which is under the 3 that water healing requires.
                if (World.Script.WaterHeals && Faction != null && Faction.WaterHeals && IsSwimming())
                {
                    if (HealTimer >= 3)
                    {
                        Heal(dt * DataSet.Active.BalanceData.Water_HealPerSecond, WeaponData.DamageType.ENVIRONMENT, null);
                    }
                }
                else if (World.Script.OutsideTerritoryGroundDamage && Faction != null && Faction.OutsideTerritoryGroundDamage)
                {
                    if (!IsFlying() && !(Team.Territory.IsInTerritory(GridPosition)))
					{
						ApplyEffect(DataSet.Active.Burning, 0.1f, 1);
					}
                }
                else if (World.Script.Cold && Team != null && !(Team.Territory.IsInTerritory(GridPosition)))
				{
					ApplyEffect(DataSet.Active.Freezing, 0.1f, 1);
				}
            }

			// While frozen, ColdSpeed drains by dt times ColdSlowdown within the range 0 to
			// ColdSlowdownMax. The tick it reaches zero fires OnFrozenDamage once, and later ticks
			// deal damage over time at max health divided by ColdKillTime.
			if (World.Script.Cold)
			{
				if (Effects.HasEffect(DataSet.Active.Freezing))
				{
					(Renderer as ActorRenderer).SetTintOverride(Microsoft.Xna.Framework.Color.Cyan);
					if(ColdSpeed > 0)
					{
						ColdSpeed					= FInt.Clamp(ColdSpeed - dt * World.Script.ColdSlowdown, 0, World.Script.ColdSlowdownMax);
						if(ColdSpeed <= 0)
						{
							ExecuteEvent(EventType.OnFrozenDamage, null);
						}
					}
					else
					{
						ApplyDOT(GetMaxHealth() / World.Script.ColdKillTime, WeaponData.DamageType.FREEZING, null);
						HealTimer = FInt.Min(HealTimer, 2);
						if (Faction != null && Faction.PlayerControlled && Faction.IsLocal)
						{
							ExecuteEvent(EventType.OnDamageEnvironment, null);
						}
					}
				}
				else
				{
					// Leaving the freeze restores full cold speed, so the slowdown starts over on
					// the next freeze.
					ColdSpeed = FIntConst.OneF;
					(Renderer as ActorRenderer).SetTintOverride(null);
				}
			}

            // Runs after the cold block, so when both script flags are on, this block's tint
            // setting (pink or none) is the one left in place.
            if(World.Script.OutsideTerritoryGroundDamage)
            {
                if(Effects.HasEffect(DataSet.Active.Burning))
                {
                    (Renderer as ActorRenderer).SetTintOverride(Microsoft.Xna.Framework.Color.Pink);
                    ApplyDOT(World.Script.OutsideTerritoryDamageRate, WeaponData.DamageType.ENVIRONMENT, null);
					HealTimer = FInt.Min(HealTimer, 2);
					// Unlike the cold branch, the environmental-damage event fires here only for
					// the local player's commander.
					if (Faction != null && GetData().IsCommander && Faction.PlayerControlled && Faction.IsLocal)
					{
						ExecuteEvent(EventType.OnDamageEnvironment, null);
					}
				}
                else
                {
                    (Renderer as ActorRenderer).SetTintOverride(null);
                }
            }

            if(VoiceOver != null)
            {
                VoiceOver.Update(dt);
            }
        }

        /// <summary>
        /// Commanders are skipped here; the commander branch of UpdateAnimationStateInternal only
        /// runs when it is called directly.
        /// </summary>
        protected override void UpdateAnimationState()
        {
            if(!GetData().IsCommander)
            {
                UpdateAnimationStateInternal();
            }
        }

        /// <summary>
        /// Updates the Animation State of the Actor.
        /// </summary>
        public void UpdateAnimationStateInternal()
        {
            if(FreezeMovement)
            {
                return;
            }

            if(IsSwimming())
            {
                SetIdleAnimation("swim_idle");
            }
            else
            {
                SetIdleAnimation("idle");
            }

            // Null when there is no current behavior, or when its weapon reference resolves to
            // nothing.
            Weapon weapon           = CurBehavior == null ? null : CurBehavior.Weapon.Get(World);

            if(!Alive)
            {
                if (IsSwimming())
                {
                    PlayAnimation("swim_death");
                }
                else
                {
                    PlayAnimation("death");
                }
            }
            else if(CurBehavior != null && Velocity.LengthSquared() > MinSpeedSquared && weapon != null && !weapon.GetData().FreezeMovement && (weapon.Active || weapon.Cooldown > FIntConst.Zero))
            {
                if (IsSwimming())
                {
                    PlayAnimation("swim_attackrun");
                }
                else
                {
                    PlayAnimation("attackrun");
                }
            }
			else if (IsFrozenDueToWeapon() || (CurBehavior != null && (CurBehavior is Attack && Reserved == GridPosition || (weapon != null && weapon.GetData().FreezeMovement && (weapon.CastTimer > 0 || weapon.IdleTimer > 0 || weapon.MovementCooldown > 0)))))
            {
                string anim;
                if (IsSwimming())
                {
                    anim = "swim_attackidle";
                }
                else
                {
                    anim = "attackidle";
                }
                // Also set as the idle animation, so the actor returns to attack idle rather than
                // plain idle.
                SetIdleAnimation(anim);
				PlayAnimation(anim);
            }
            else if(IsPostureActive(PostureType.SIEGE))
            {
                if (IsSwimming())
                {
                    PlayAnimation("swim_siegeidle");
                }
                else
                {
                    PlayAnimation("siegeidle");
                }
            }
            else if(Weapons.Any((weap) => weap != null && weap.Active))
            {
				// Only the first active weapon in Weapons order decides between attack and
				// attack-run.
				foreach (Weapon weap in Weapons)
				{
					if (weap != null && weap.Active)
					{
						if (Velocity.LengthSquared() > MinSpeedSquared && !weap.GetData().FreezeMovement)
						{
							if (IsSwimming())
							{
								PlayAnimation("swim_attackrun");
							}
							else
							{
								PlayAnimation("attackrun");
							}
						}
						else
						{
							if (IsSwimming())
							{
								PlayAnimation("swim_attack");
							}
							else
							{
								PlayAnimation("attack");
							}
						}
						break;
					}
				}
            }
            else if(GetData().IsCommander && Faction != null)
            {
                Input input;
                // A local player's commander uses this-frame visual input and a snapshot advanced
                // by the renderer's prediction. Other commanders use the simulated input and the
                // last physics snapshot.
                PhysicalUpdateActor lastPhys = new PhysicalUpdateActor(this);
                if(Faction.IsLocal && Faction.PlayerControlled)
                {
                    input                       = Faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY();
                    (Renderer as ActorRenderer).PredictMotion(ref lastPhys);
                }
                else
                {
                    input                       = Faction.FactionInputController.GetInput();
                    lastPhys                    = _lastPhysicalUpdate;
                }

                bool rallying					= (input.GetAction(Input.ActionType.eRallyGroup1) || input.GetAction(Input.ActionType.eRallyGroup2)) && World.Script.RallyingAllowed;
                bool swimming                   = IsSwimming(lastPhys.GridPosition);
                // Digging takes precedence over rallying and movement.
                if(input.GetAction(Input.ActionType.eWarpHome) && CanBurrowHome())
                {
                    PlayAnimation("dig");
                }
                else if(rallying)
                {
                    if(lastPhys.Velocity.LengthSquared() < MinSpeedSquared)
                    {
                        if (swimming)
                        {
                            PlayAnimation("swim_rallyStand");
                        }
                        else
                        {
                            PlayAnimation("rallyStand");
                        }
                    }
                    else
                    {
                        if (swimming)
                        {
                            PlayAnimation("swim_rallyRun");
                        }
                        else
                        {
                            PlayAnimation("rallyRun");
                        }
                    }
                }
                else
                {
                    FPoint desiredVelDir	    = input.DesiredThrust.ToVector();
                    FInt similarity			    = FPoint.DotXZ(desiredVelDir, Velocity);
                    FInt velMagSq               = lastPhys.Velocity.LengthSquaredXZ();

                    FInt skidUpDistance, skidDownDistance;
                    World.GetCommanderSkidVariables(Faction.IsLocal, out skidUpDistance, out skidDownDistance);

                    // Idle needs both a snapshot XZ speed under 0.1 and no desired thrust
                    // direction; anything else plays run.
                    if(velMagSq < MinSpeedSquared && desiredVelDir == FPoint.Zero)
                    {
                        if(CurBehavior == null || !CurBehavior.OverrideIdleAnimation)
                        {
                            if(swimming)
                            {
                                PlayAnimation("swim_idle");
                            }
                            else
                            {
                                PlayAnimation("idle");
                            }
                        }
                    }
                    else
                    {
                        if(swimming)
                        {
                            PlayAnimation("swim_run");
                        }
                        else
                        {
                            PlayAnimation("run");
                        }
                    }
                }
            }
            else
            {
                // Squared XZ speed, compared against the squared threshold.
                FInt speed = Velocity.LengthSquaredXZ();
                if (speed < MinSpeedSquared && Thrust == FPoint.Zero)
                {
                    if (CurBehavior == null || !CurBehavior.OverrideIdleAnimation)
                    {
                        if (IsSwimming())
                        {
                            PlayAnimation("swim_idle");
                        }
                        else
                        {
                            PlayAnimation("idle");
                        }
                    }
                }
                else
                {
                    if (IsSwimming())
                    {
                        PlayAnimation("swim_run");
                    }
                    else
                    {
                        PlayAnimation("run");
                    }
                }
            }
        }
        
        /// <summary>
        /// Overlays rally and build/sell poses from visual-only input; it does nothing while the
        /// burrow-home posture is entering. Both checks can pass on one call, and then the second
        /// PlayAnimation is the last one made.
        /// </summary>
        public void UpdateAnimationsFromVizInputs(ArmadaData.Input VizOnlyInput)
        {
            if(IsPostureEntering(PostureType.BURROW_HOME))
            {
                return;
            }
            if((!VizOnlyInput.GetAction(ArmadaData.Input.ActionType.eRallyGroup1) && !VizOnlyInput.GetAction(ArmadaData.Input.ActionType.eRallyGroup2)) || !World.Script.RallyingAllowed)
            {
                //We have to check this instead of the GameplayEntity's Method because this one doesnt get updated in this simulation change frame. 
                if(World.Factions[this.PlayerIndex].Army.RallyActive && CanIssueOrders())
                {
                    // Uses the unsquared length, so the standing threshold is also a speed of 0.1.
                    if(Velocity.Length() < 0.1f)
                    {
                        if (IsSwimming())
                        {
                            PlayAnimation("swim_attackStand");
                        }
                        else
                        {
                            PlayAnimation("attackStand");
                        }
                    }
                    else
                    {
                        if (IsSwimming())
                        {
                            PlayAnimation("swim_attackRun");
                        }
                        else
                        {
                            PlayAnimation("attackRun");
                        }
                    }
                }
            }
            // When rallying is disallowed, this branch always plays an attack stand or run.
            if(VizOnlyInput.GetAction(ArmadaData.Input.ActionType.eBuildStructure) || VizOnlyInput.GetAction(ArmadaData.Input.ActionType.eSellStructure) || !World.Script.RallyingAllowed)
            {
                if (Velocity.Length() < 0.1f)
                {
                    if(IsSwimming())
                    {
                        PlayAnimation("swim_attackStand");
                    }
                    else
                    {
                        PlayAnimation("attackStand");
                    }
                }
                else
                {
                    if(IsSwimming())
                    {
                        PlayAnimation("swim_attackRun");
                    }
                    else
                    {
                        PlayAnimation("attackRun");
                    }
                }
            }
        }

        /// <summary>
        /// ORs actor-specific flags onto the base target type. Actor is always added; Garrisoned
        /// and Commander are added only when they apply.
        /// </summary>
        public override void UpdateTargetType()
        {
            base.UpdateTargetType();
            if(Garrisoned)
            {
                TargetType |= (int)ArmadaData.WeaponData.TargetType.Garrisoned;
            }
            TargetType |= (int)ArmadaData.WeaponData.TargetType.Actor;
            if(GetData().IsCommander)
            {
                TargetType |= (int)ArmadaData.WeaponData.TargetType.Commander;   
            }
        }

        public void SetCurrentlyPushedStructure(Structure s)
        {
            CurrentlyPushedStructure = s;
        }

        /// <summary>
        /// Footsteps only count down while the XZ speed exceeds 0.5 (squared 0.25). Falling below
        /// resets the timer, so the first step comes one full interval after moving starts: with an
        /// interval of 0.4 and dt of 0.1, that is the fourth moving tick.
        /// </summary>
        private void UpdateFootsteps(FInt dt)
        {
            if(GetData().GetEvent(ArmadaData.EventType.OnFootstep) != null)
            {
                FInt footstepMinSpeed = FIntConst.OneHalf;
                if (Velocity.LengthSquaredXZ() > footstepMinSpeed * footstepMinSpeed)
                {
                    _footstepTimer -= dt;
                    if (_footstepTimer <= 0)
                    {
                        _footstepTimer                  = GetData().FootstepInterval;
                        ExecuteEvent(ArmadaData.EventType.OnFootstep, null);
                        if(GetData().FootstepCue != null)
                        {
                            TerrainData tdata           = _world.GetTerrainData(GridPosition.X, GridPosition.Z);
                            // The surface cue needs terrain data with a positive footstep index,
                            // which is sent to the emitter as "surface_index".
                            if(tdata != null && tdata.FootstepIndex > 0)
                            {
                                AudioInstance  inst = Singleton<AudioManager>.Use.GetPersistentCue(this, GetData().FootstepCue);
                                if(inst != null)
                                {
                                    inst.Emitter.SetParameter("surface_index", tdata.FootstepIndex);
                                    Singleton<AudioManager>.Use.PlayEmitter(inst, 1f);
                                }
                            }
                        }
                    }
                }
                else
                {
                    _footstepTimer                      = GetData().FootstepInterval;
                }
            }
        }

        /// <summary>
        /// One physics tick: reload the snapshot, zero motion if movement is blocked, simulate,
        /// write back, fire collision events, play footsteps, then enforce the health rules.
        /// </summary>
        private void ProcessPhysicalUpdate(FInt dt)
        {
            _lastPhysicalUpdate.Init(Thrust);

            // Zeroes the whole velocity including Y; UpdateVelocity recomputes the vertical part
            // through UpdateVerticalVelocity.
            if(!CanMove())
            {
                _lastPhysicalUpdate.Thrust              = FPoint.Zero;
                _lastPhysicalUpdate.Velocity            = FPoint.Zero;
            }

            MoveActor(dt, ref _lastPhysicalUpdate);

            Velocity                                    = _lastPhysicalUpdate.Velocity;
            Angle                                       = _lastPhysicalUpdate.Angle;
            // MoveTo, rather than a plain assignment, raises the landing, move, decor and scouting
            // events.
            MoveTo(_lastPhysicalUpdate.WorldPosition);

			// For each entity recorded by UpdateCollisions, the actor gets OnStructureCollision
			// and the entity gets OnCollision.
			foreach(GameplayEntity collisionEntity in _lastPhysicalUpdate.Collisions)
			{
				ExecuteEvent(ArmadaData.EventType.OnStructureCollision, collisionEntity);
				collisionEntity.ExecuteEvent(ArmadaData.EventType.OnCollision, this);
			}

            UpdateFootsteps(dt);

            // An actor with positive max health that reaches zero health dies with environment
            // damage; health is then capped at max.
            if (Alive && Health <= 0 && GetMaxHealth() > 0)
            {
                Die(null, WeaponData.DamageType.ENVIRONMENT);
            }
            if(Health > GetMaxHealth())
            {
                Health                                  = GetMaxHealth();
            }
        }

        /// <summary>
        /// Static and driven only by the snapshot, so the same step serves both simulation and
        /// prediction. The order is: scale thrust, turn, update velocity, integrate, clamp to the
        /// ground, resolve grid edges. A frozen actor's snapshot is left as loaded.
        /// </summary>
        public static void MoveActor(FInt dt, ref PhysicalUpdateActor update)
        {
            if(update.Actor.FreezeMovement)
            {
                return;
            }

            update.Thrust                               *= update.Actor.ThrustMultiplier;

            UpdateAngle(dt, ref update);
            UpdateVelocity(dt, ref update);

            // Explicit Euler step: position (3.2, 1, 5.5) with velocity (2, 0, 0) and dt 0.05
            // becomes (3.3, 1, 5.5).
            FPoint newPos = update.WorldPosition + update.Velocity * dt;
            FInt elevation = update.Actor.World.GetVisibleElevation(newPos);
            // Below the visible ground, the actor is placed on it and loses its vertical speed.
            if(newPos.Y < elevation)
            {
                newPos.Y                    = elevation;
                update.Velocity.Y           = 0;
            }

            UpdateCollisions(ref update, ref newPos);

            update.WorldPosition = newPos;
        }

		/// <summary>
		/// A commander only gets slow-tile edge handling when the neighbor cell's speed is under
		/// 75% of the current cell's speed.
		/// </summary>
		static FInt _speedDiffRequireDirectMovement					= 0.75f;
		/// <summary>
		/// Distance from a slow-tile edge within which a commander is held back.
		/// </summary>
		static FInt _diffToEdgeThreshold							= 0.1f;
		/// <summary>
		/// Approximates half the square root of two (0.7071); it shrinks the rounded-corner radius
		/// in GetEdgeCollision.
		/// </summary>
		static FInt _sqrt2Over2										= (FInt)0.71f;
        /// <summary>
        /// Checks the eight neighbor cells, diagonals first and then orthogonal ones, so the
        /// orthogonal clamps are applied last. Blocked neighbors push newPos back to
        /// CollisionRadiusHard from their edge and record decor and structures. Passable but much
        /// slower neighbors can hold a commander at their edge.
        /// </summary>
        private static void UpdateCollisions(ref PhysicalUpdateActor update, ref FPoint newPos)
        {
            FInt baseSpeed										= update.Actor.World.GetMovementSpeed(update.GridPosition, update.Actor);

			FInt hardRadiusSquared								= update.Actor.GetData().CollisionRadiusHard * update.Actor.GetData().CollisionRadiusHard;

            for (int i = 2; i > 0; --i)
            {
                for (int x = -1; x <= 1; ++x)
                {
                    for (int z = -1; z <= 1; ++z)
                    {
						// A cell is handled only on the pass whose i equals its Manhattan offset;
						// the center cell (0,0) never matches.
						if (Math.Abs(x) + Math.Abs(z) != i)
						{
							continue;
						}
						Point2 gridPos								= new Point2(update.GridPosition.X + x, update.GridPosition.Z + z);
                        // Only the destination cell is checked; the result is NotInWorld,
                        // Collision or CanTravel.
                        TravelResult result							= update.Actor.CanTravelWithResult(update.GridPosition, gridPos);
						if (result != TravelResult.CanTravel)
						{
							FPoint edgePos, diffToEdge;
							GetEdgeCollision(ref update, newPos, x, z, out edgePos, out diffToEdge);
							
							if (diffToEdge.LengthSquared() < hardRadiusSquared)
							{
								diffToEdge.NormalizeXZ();
								// Only axes where the neighbor is offset are changed. Example with
								// hard radius 0.3: for the +X neighbor of cell 3 on the flat edge,
								// the edge is at x=4. A newPos.X of 3.85 is 0.15 away, so it is
								// clamped to 4 - 0.3 = 3.7.
								FPoint clampedEdge					= edgePos - diffToEdge * update.Actor.GetData().CollisionRadiusHard;
								if (x != 0)
								{
									newPos.X						= clampedEdge.X;
								}
								if (z != 0)
								{
									newPos.Z						= clampedEdge.Z;
								}
                                // Special cases

                                // Sell structures
                                if(result == TravelResult.Collision)
                                {
                                    List<Decor> decors				= update.Actor.World.GetDecor(gridPos);
									if (decors.Count > 0)
									{
										foreach (Decor decor	in decors)
										{
											update.Collisions.Add(decor);
										}
									}

                                    Structure structure				= update.Actor.World.GetStructure(gridPos);
									if (structure != null)
									{
										update.Collisions.Add(structure);
										if (structure.CanSell() && structure.PlayerIndex == update.Actor.PlayerIndex)
										{
											// Against the player's own sellable structure, each
											// axis's displacement from the snapshot position is
											// scaled by the square of its share. Dx 0.3 and dz 0.1
											// give an X share of 0.75, so dx becomes 0.169. Z is
											// then computed from that reduced dx: share 0.37, so
											// dz becomes 0.014.
											if (update.WorldPosition.X != newPos.X)
											{
												FInt curDiff	= (FInt.Abs(update.WorldPosition.X - newPos.X) / (FInt.Abs(update.WorldPosition.X - newPos.X) + FInt.Abs(update.WorldPosition.Z - newPos.Z)));
												newPos.X		= update.WorldPosition.X + (newPos.X - update.WorldPosition.X) * curDiff * curDiff;
											}
											if (update.WorldPosition.Z != newPos.Z)
											{
												FInt curDiff	= (FInt.Abs(update.WorldPosition.Z - newPos.Z) / (FInt.Abs(update.WorldPosition.Z - newPos.Z) + FInt.Abs(update.WorldPosition.X - newPos.X)));
												newPos.Z		= update.WorldPosition.Z + (newPos.Z - update.WorldPosition.Z) * curDiff * curDiff;
											}
										}
									}
								}
							}
						}
						else if (update.Actor.GetData().IsCommander)
						{
							FInt newSpeed						= update.Actor.World.GetMovementSpeed(gridPos, update.Actor);
							if (newSpeed < baseSpeed * _speedDiffRequireDirectMovement) // They usually move 1 space away and then back, so we have to require that it is slowing you enough before we kick in the direct-movement code.
							{
									FPoint edgePos, diffToEdge;
									GetHardEdgeCollision(ref update, newPos, x, z, out edgePos, out diffToEdge);
								// Acts only when within 0.1 of the cell boundary.
								if (diffToEdge.LengthSquared() < _diffToEdgeThreshold * _diffToEdgeThreshold)
								{
									FPoint thrustNormal			= update.Actor.Thrust / update.Actor.GetData().Acceleration;
									thrustNormal				*= 1000;
									if (thrustNormal.LengthSquaredXZ() > 0)
									{
										diffToEdge					*= 1000;
										thrustNormal.NormalizeXZ();
										diffToEdge.NormalizeXZ();
										// Cosine between the direction to the edge and the actor's
										// thrust direction in XZ.
										FInt dot					= diffToEdge.X * thrustNormal.X + diffToEdge.Z * thrustNormal.Z;
										FInt minDifferenceDot       = update.Actor.GetData().SlowTileEntryDotProduct;
										// A push toward the edge at a shallow angle (dot between 0
										// and SlowTileEntryDotProduct) is held back, and diagonal
										// neighbors are held back at any angle. A push close to
										// head-on enters the slow tile: with a threshold of 0.7, a
										// dot of 0.5 is held and a dot of 1 passes.
										if ((dot > 0 && dot < minDifferenceDot) || (x != 0 && z != 0))
										{
											// Holds the commander 0.1 short of the edge.
											FPoint clampedEdge		= edgePos - diffToEdge * _diffToEdgeThreshold;
											if (x != 0)
											{
												newPos.X			= clampedEdge.X;
											}
											if (z != 0)
											{
												newPos.Z			= clampedEdge.Z;
											}
										}
									}
                                }
							}
                        }
                    }
                }
            }
        }

		/// <summary>
		/// If the three cells around the blocked cell on the actor's side are all traversable, its
		/// corner is treated as rounded. The edge point then lies on a circle around the blocked
		/// cell's center with radius (0.5 + hard radius) times 0.71; otherwise the flat cell
		/// boundary is used. With hard radius 0.3, the blocked cell centered at x=4.5 and newPos.X
		/// of 3.9, the edge is at 3.932 and the actor is pushed to 3.632.
		/// </summary>
		private static void GetEdgeCollision(ref PhysicalUpdateActor update, FPoint newPos, int i, int j, out FPoint edgePos, out FPoint diffToEdge)
		{
			Point2 corner						= new Point2(0, 0);
			if (i != 0)
			{
				// For an offset axis the corner points back toward the actor's side.
				corner.X						= -i;
			}
			else if (newPos.X % FIntConst.OneF < FIntConst.OneF)
			{
				corner.X						= -1;
			}
			else
			{
				corner.X						= 1;
			}
			if (j != 0)
			{
				corner.Z						= -j;
			}
			else if (newPos.Z % FIntConst.OneF < FIntConst.OneF)
			{
				corner.Z						= -1;
			}
			else
			{
				corner.Z						= 1;
			}

			Point2 botNormalGrid				= new Point2(update.GridPosition.X + i, update.GridPosition.Z + j);
			bool adjustedGrid					= false;
			if (update.Actor.CanTraverse(botNormalGrid + new Point2(corner.X, 0))
				&& update.Actor.CanTraverse(botNormalGrid + new Point2(corner.X, corner.Z))
				&& update.Actor.CanTraverse(botNormalGrid + new Point2(0, corner.Z)))
			{
				adjustedGrid					= true;
			}

			if (adjustedGrid)
			{
				// Cells span [k, k+1), so a cell's center is at k + 0.5.
				FPoint botNormalPos = new FPoint(botNormalGrid.X + FIntConst.OneHalf, newPos.Y, botNormalGrid.Z + FIntConst.OneHalf);

				FPoint normalToBack				= newPos - botNormalPos;
				normalToBack.NormalizeXZ();

				edgePos							= normalToBack * (FIntConst.OneHalf + update.Actor.GetData().CollisionRadiusHard) * _sqrt2Over2;
				edgePos							= edgePos + botNormalPos;
				diffToEdge						= edgePos - newPos;
				diffToEdge.Y					= 0;
			}
			else
			{
				GetHardEdgeCollision(ref update, newPos, i, j, out edgePos, out diffToEdge);
			}
		}

		/// <summary>
		/// Flat boundary between the actor's cell and the neighbor: GridPosition + 1 for a +1
		/// offset and GridPosition for a -1 offset. On an axis with zero offset the edge equals
		/// newPos, so the difference lies only along the offset axes and Y is zeroed.
		/// </summary>
		private static void GetHardEdgeCollision(ref PhysicalUpdateActor update, FPoint newPos, int i, int j, out FPoint edgePos, out FPoint diffToEdge)
		{
			edgePos = new FPoint(newPos.X, 0, newPos.Z);
			if (i != 0)
			{
				edgePos.X = (i + 1) * FIntConst.OneHalf + update.GridPosition.X;
			}
			if (j != 0)
			{
				edgePos.Z = (j + 1) * FIntConst.OneHalf + update.GridPosition.Z;
			}
			diffToEdge = edgePos - newPos;
			diffToEdge.Y = 0;
		}

        /// <summary>
        /// Physics actors get friction, thrust along the facing or the raw thrust, terrain and wind
        /// speed limits, and a max-speed clamp. Other actors get a velocity set directly from
        /// facing and thrust length. Daze, tiny-value cleanup and the vertical update follow in
        /// both cases.
        /// </summary>
        private static void UpdateVelocity(FInt dt, ref PhysicalUpdateActor update)
        {
            FPoint vel;
            if (update.Actor.GetData().UsePhysics)
            {
                FInt friction								            = 0;
                // A flying actor only has air friction above AirFrictionThreshold; below that it
                // has none.
                if (update.Actor.IsFlying() && !update.Actor.IgnoreFlightPhysics)
                {
                    if (update.Velocity.LengthXZ() > update.Actor.GetData().AirFrictionThreshold)
                    {
                        friction							            = update.Actor.GetData().AirFriction;
                    }
                }
                else
                {
                    friction								                = update.Actor.GetData().Friction;
                }

                // Linear damping, with Y kept: a speed of 4 with friction 2 and dt 0.1 becomes
                // 3.2.
                vel										                = update.Velocity - update.Velocity * dt * friction;
                vel.Y									                = update.Velocity.Y;

                FInt maxSpeed							                = update.Actor.GetSpeed();

                FPoint thrustPoint;
                if(update.Actor.GetData().DirectToThrust)
                {
                    thrustPoint                                         = update.Thrust;
                }
                else
                {
                    // Without DirectToThrust, thrust acts along the current facing, so the turn
                    // rate limits how fast the direction can change.
                    thrustPoint						                    = new FPoint(FInt.Cos(update.Angle), 0, FInt.Sin(update.Angle)) * update.Thrust.Length();
                }
                if(!update.Actor.IsFlying())
                {
                    // On the ground, both thrust and max speed are scaled by the cell's movement
                    // speed.
                    FInt moveSpeed                                      = update.Actor.World.GetMovementSpeed(update.GridPosition, update.Actor);
                    thrustPoint			                                *= moveSpeed;
                    maxSpeed							                *= moveSpeed;
                }
                if(update.Actor.World.Script.HeavyWind)
                {
                    FInt windDist                                       = update.Actor.World.Weather.Wind.LengthXZ();
                    FInt velDist                                        = vel.LengthXZ();
                    if(velDist != 0 && windDist != 0)
                    {
                        // The factor is 0 moving with the wind and 1 moving against it. The final
                        // multiplier runs from HeavyWindMin (against) to HeavyWindMin +
                        // HeavyWindRange (with). For example, with 0.5 and 0.5, moving
                        // perpendicular to the wind gives 0.875.
                        FInt windSlowdown                               = FIntConst.OneF - (FPoint.DotXZ(vel / velDist, update.Actor.World.Weather.Wind / windDist) * (FInt)0.5f + (FInt)0.5f);
                        windSlowdown                                    = (FIntConst.OneF - windSlowdown * windSlowdown) * update.Actor.World.Script.HeavyWindRange + update.Actor.World.Script.HeavyWindMin;
                        maxSpeed                                        *= windSlowdown;
                    }
                }
                if (vel.LengthSquaredXZ() > maxSpeed * maxSpeed)
                {
                    // We can only speed up in this direction, not increase past max speed
                    FInt oldSpeed						                = vel.LengthSquaredXZ();
                    vel							                        += thrustPoint * dt;
                    if (vel.LengthSquaredXZ() > oldSpeed)
                    {
                        // Clamp it to the old max speed
                        vel.NormalizeXZ();
                        // The values are squared, so the square root restores the old speed;
                        // thrust can turn an over-speed actor but not speed it up.
                        FInt curSpeed                                   = FInt.Sqrt(oldSpeed);
                        vel.X                                           = vel.X * curSpeed;
                        vel.Z                                           = vel.Z * curSpeed;
                    }
                }
                else
                {
                    // Under the cap, thrust adds freely and the result is then clamped to max
                    // speed in XZ.
                    vel						                            += thrustPoint * dt;
                    if (vel.LengthSquaredXZ() > maxSpeed * maxSpeed)
                    {
                        vel.NormalizeXZ();
                        vel.X                                           = vel.X * maxSpeed;
                        vel.Z                                           = vel.Z * maxSpeed;
                    }
                }
            }
            else
            {
                vel						                                = new FPoint(FInt.Cos(update.Angle), 0, FInt.Sin(update.Angle)) * update.Thrust.Length();
                // Terrain speed applies only to a grounded actor at or below its cell's elevation.
                if(!update.Actor.IsFlying() && update.WorldPosition.Y <= update.Actor.World.GetElevation(update.GridPosition.X, update.GridPosition.Z))
                {
                    FInt moveSpeed							                = update.Actor.World.GetMovementSpeed(update.GridPosition, update.Actor);
					vel														*= moveSpeed;
                }
            }

            // Dazed effect
            if(update.Actor.Effects.HasEffect(DataSet.Active.Daze))
            {
                // Each daze stack removes 1 - DazeBoost, with a floor of 0.6. A DazeBoost of 0.8
                // with two stacks gives 0.6; three stacks would give 0.4, which the floor raises
                // to 0.6.
                vel		*= FInt.Max((FInt)0.6, 1 - update.Actor.Effects.GetEffectCount(DataSet.Active.Daze) * (1 - DataSet.Active.BalanceData.DazeBoost));
            }

            // Clear small values
            if(vel.LengthSquaredXZ() < float.Epsilon)
            {
                // Near-zero XZ motion is snapped to rest, while Y is kept.
                vel                                                         = new FPoint(0, vel.Y, 0);
            }

            update.Actor.UpdateVerticalVelocity(ref vel, dt);

            update.Velocity                                                 = vel;
        }

        /// <summary>
        /// Turns toward the thrust direction (Atan2 of Z and X); with zero thrust it keeps the
        /// current facing. It snaps instantly when the turn speed that applies is not positive, or
        /// when a flying actor ignores flight physics.
        /// </summary>
        private static void UpdateAngle(FInt dt, ref PhysicalUpdateActor update)
        {
            FInt angle                                                      = update.Angle;
            if(update.Thrust != FPoint.Zero)
            {
                angle                                                       = FInt.Atan2(update.Thrust.Z, update.Thrust.X);
            }

            if (update.Actor.GetData().TurnSpeed <= 0 || ((update.Actor.RallyActive && update.Actor.GetData().TurnSpeedWhileRallying <= 0) || (update.Actor.IgnoreFlightPhysics && update.Actor.IsFlying())))
            {
                update.Angle = angle;
                return;
            }

            FInt turnSpeed;
            if(update.Actor.RallyActive)
            {
                turnSpeed                                                   = update.Actor.GetData().TurnSpeedWhileRallying;
            }
            else
            {
                turnSpeed                                                   = update.Actor.GetData().TurnSpeed;
            }

            FInt diff                                                       = FInt.WrapAngle(angle - update.Angle);                        
            // TurnSpeed is in degrees per unit time: 360 with dt 0.1 allows 36 degrees per step.
            // The difference is wrapped, so the turn takes the shorter direction.
            FInt turnAngle                                                  = dt * turnSpeed * FIntConst.PIOver180F;
            if (FInt.Abs(diff) <= turnAngle)
            {
                update.Angle                                                = angle;
            }
            else
            {
                update.Angle                                                = FInt.WrapAngle(update.Angle + FInt.Sign(diff) * turnAngle);
            }
        }

        public override void MoveTo(FPoint pos)
        {
            Point2 oldGridPos                           = GridPosition;
            Point2 newGridPos                           = _world.GetGridPosition(pos);
            // Landing is detected before the new position is stored. OnLandHard fires when
            // vertical velocity is below a quarter of the data's gravity, and OnLand fires if
            // IsFalling still holds after that event.
            if(IsFalling())
            {
                FInt elev                               = _world.GetVisibleElevation(pos);
                if(pos.Y <= elev)
                {
                    if(Velocity.Y < GetData().Gravity / 4)
                    {
                        ExecuteEvent(ArmadaData.EventType.OnLandHard);
                    }
                    
                    if(IsFalling())
                    {
                        ExecuteEvent(ArmadaData.EventType.OnLand);
                    }
                }
            }

            // A burrowing commander fires OnMove even when the position is unchanged.
            if (WorldPosition != pos || (GetData().IsCommander && !IsPostureInactive(PostureType.BURROW_HOME)))
            {
				ExecuteEvent(EventType.OnMove);
            }

            WorldPosition                               = pos;
            // Only a change of grid cell triggers decor reactions (ground units only) and scouting
            // checks.
            if(oldGridPos != newGridPos)
            {
                if(!IsFlying())
                {
                    List<Decor> decors                  = World.GetDecor(newGridPos);
                    foreach(Decor decor in decors)
                    {
                        decor.ExecuteEvent(EventType.OnCollision, decor);
                        decor.Wiggle(GetData().IsCommander);
                    }
                }

                // Check if unit has been scouted
                foreach (Team team in World.Teams.Values)
                {
                    if(team != Team)
                    {
                        // Fires once for each other team that could not see the old cell but can
                        // see the new one.
                        if(!team.Visibility.GetVisible(oldGridPos) && team.Visibility.GetVisible(newGridPos))
                        {
                            World.Events.EnemyUnitScouted.FireEvent(this, new WorldEvents.EventArgsEnemyScouted() { Scouted = this, ByTeam = team });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Knockback is ignored unless the siege posture is inactive, and is always ignored for
        /// actors whose data is immune.
        /// </summary>
        public override void ApplyImpulse(FPoint vel)
        {
            if(!IsPostureInactive(PostureType.SIEGE))
            {
                return;
            }

			if(GetData().ImmuneToKnockback)
			{
				return;
			}

            base.ApplyImpulse(vel);
        }

        /// <summary>
        /// Returns true for any live overlap, but collision events are only exchanged between
        /// different factions.
        /// </summary>
        public bool Collide(GameplayEntity other)
        {
            if( !IsRemoving() && 
                !other.IsRemoving() && 
                Health > 0 && IsColliding(other) && Alive)
            {
                if(Faction != other.Faction)
                {
                    ExecuteEvent(ArmadaData.EventType.OnCollision, other);
                    other.ExecuteEvent(ArmadaData.EventType.OnCollision, this);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Movement is blocked while the burrow-home or siege posture is in any state other than
        /// inactive, or while a weapon holds the actor still.
        /// </summary>
        public bool CanMove()
        {
            if(!IsPostureInactive(PostureType.BURROW_HOME))
            {
                return false;
            }
            if(!IsPostureInactive(PostureType.SIEGE))
            {
                return false;
            }
            if(IsFrozenDueToWeapon())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A freezing weapon that is casting, or any weapon with movement cooldown left, holds the
        /// actor still.
        /// </summary>
        private bool IsFrozenDueToWeapon()
        {
            foreach(Weapon weapon in Weapons)
            {
                if(weapon != null)
                {
					if (weapon.GetData().FreezeMovement && weapon.CastTimer > FIntConst.Zero)
					{
						return true;
					}
					else if (weapon.MovementCooldown > FIntConst.Zero)
					{
						return true;
					}
                }
            }
			return false;
        }

        public bool IsVulnerable()
        {
            return true;
        }

        /// <summary>
        /// Is Falling
        /// </summary>
        /// <returns>true if it is falling</returns>
        public override bool IsFalling()
        {
            if(Climbing)
            {
                return false;
            }
            if(!GetData().CanFall)
            {
                return false;
            }

            return base.IsFalling();
        }

		public bool IsSuppressed()
		{			
			// With a percentage of 0.25 and max health 100, the actor is suppressed below 25
			// health.
			return Health < GetData().SuppressionHealthPercentage * MaxHealth;
		}

        public override FInt GetMaxHealth()
        {
            return MaxHealth;
        }

        /// <summary>
        /// Dead, untargetable and invincible actors take nothing. Other damage cancels selling, and
        /// also cancels burrowing home unless it is poison, environment or freezing damage. The
        /// renderer, the blood decal and base.Damage all receive the raw amount d.
        /// </summary>
        public override void Damage(FInt d, WeaponData.DamageType damageType, GameplayEntity from)
        {
            if (!Alive)
            {
                return;
            }
            if (!TargetingAllowed())
            {
                return;
            }
            if(Invincible)
            {
                return;
            }
            if(IsPostureEntering(PostureType.BURROW_HOME) && damageType != WeaponData.DamageType.POISON && damageType != WeaponData.DamageType.ENVIRONMENT && damageType != WeaponData.DamageType.FREEZING)
            {
                TransitionPosture(PostureType.BURROW_HOME, false);
            }
            if(SellProgress > 0)
            {
                SellProgress                    = 0;
            }

            bool scatter                        = GetData().ScatterTime > 0;
                    
            FInt dmg                            = d;
            // The part of a hit that goes below the suppression threshold is halved. With max 100
            // and a percentage of 0.3 the threshold is 30: at 40 health, a hit of 20 has 10 below
            // the threshold, so it deals 15. At 20 health, a hit of 10 deals 5.
            if(Health - d < GetData().SuppressionHealthPercentage * GetMaxHealth())
            {
                FInt damageToReduce             = FInt.Min(d, d - (Health - GetData().SuppressionHealthPercentage * GetMaxHealth()));
                dmg                             = dmg - (damageToReduce / 2);
            }

            if(Effects.HasEffect(DataSet.Active.FlyingVision))
            {
                // Applied after the suppression reduction, so both can halve the same hit.
                dmg                             /= 2;
            }

            if(dmg > 0)
            {
				// Rule flags can block the health loss while the visual and decal reactions still
				// happen.
				if(!World.GetRules().AllUnitsInvulnerable)
                {
					if (!GetData().IsCommander || !World.GetRules().AllCommandersInvulerable)
					{
						Health = FInt.Max(0, Health - dmg);
					}
                }

                (Renderer as ActorRenderer).DamageEvent(d, damageType, from);
                if(damageType == WeaponData.DamageType.BULLET ||
		           damageType == WeaponData.DamageType.CRIT ||
		           damageType == WeaponData.DamageType.MELEE)
			    {
			        if(OptionsData.Active.Other.Blood)
			        {
			            World.Decals.Create(DecalData.GetData("bloodstain"), WorldPosition);
			        }
			    }
            }
            base.Damage(d, damageType, from);
        }

        public override void Die(GameplayEntity from, WeaponData.DamageType damageType)
        {
            if (!Alive)
            {
                return;
            }
            base.Die(from, damageType);
            RemoveTimer                                 = 0;
            // A commander of a living (or null) faction gets RespawnTime, which drives the warp
            // and respawn in Update. Other units get DecayTime. If the faction is dead the timer
            // stays 0 and the actor is removed at once.
            if (Faction == null || Faction.Alive)
            {
                if (GetData().IsCommander)
                {
                    RemoveTimer                         = World.Script.RespawnTime;
                    VoiceOver.PlayVocalAudio(_data.EntitySoundPrefix + "in_world/death", 8, AudioManager.VisibilityAdjustment.None);
                }
                else
                {
                    RemoveTimer                         = GetData().DecayTime;
                }
            }
            if (RemoveTimer <= 0)
            {
                Remove();
            }
            // A life-linked actor kills its living home with the same damage type.
            if (GetData().LifeLinked)
            {
                Buildable home                          = Home.Get<Buildable>(World);
                if (home != null && home.Alive)
                {
                    home.Die(null, damageType);
                }
            }

            PlayAnimation("death");
        }

        /// <summary>
        /// The heal amount is capped to the missing health unless the data allows exceeding it, but
        /// Health itself is still capped at max. The HUD stays visible for at least 2 more time
        /// units either way.
        /// </summary>
        public override void Heal(FInt d, WeaponData.DamageType damageType, GameplayEntity from)
        {
            if(Health < GetMaxHealth())
            {
                _isHealing                  = true;
            }
            if(!GetData().CanExceedMaxHealth)
            {
                d                           = FInt.Min(d, GetMaxHealth() - Health);
            }
            if (d > 0)
            {
                Health = FInt.Min(Health + d, GetMaxHealth());
                World.Events.HealEvents.FireEvent(this, new WorldEvents.EventArgsDamage() { DamageTo = this, DamageFrom = from, Damage = d, DamageType = damageType });
            }
            HUDTimer = Math.Max(HUDTimer, 2);
        }

        /// <summary>
        /// Only health and the alive flag are restored; position and postures are set by the
        /// callers.
        /// </summary>
        public void Respawn()
        {
            Health                                          = GetMaxHealth();
            Alive                                           = true;
        }

        public void Refund()
        {
            if(Faction.InfiniteFood)
            {
                return;
            }

            // Refund is proportional to remaining health, rounded down: a cost of 50 at 30 of 100
            // health returns 15 food.
            FInt refund                                     = FInt.Floor(GetData().ProductionFacility.ProductionCost * Health / MaxHealth);
            Faction.Food                                    += refund;
            World.Events.HUDTextEvents.FireEvent(this, new WorldEvents.EventArgsHUDText() { PlayerIndex = PlayerIndex, Entity = this, Text = "+" + refund, Color = GUIManager.GameTextColor });
            World.Events.UnitSold.FireEvent(this, this);
            Remove();
        }

        /// <summary>
        /// Each weapon with a positive FiringMovementSpeed that is casting, active or cooling
        /// multiplies the speed, and then the behavior's multiplier applies. Base 4 with one firing
        /// weapon at 0.5 and a behavior multiplier of 1.5 gives 3.
        /// </summary>
        public FInt GetSpeed()
        {
            FInt ret                = GetData().Speed;
            foreach(Weapon weapon in Weapons)
            {
                if(weapon.GetData().FiringMovementSpeed > 0)
                {
                    if (weapon.CastTimer > FIntConst.Zero || weapon.Active || weapon.Cooldown > FIntConst.Zero)
                    {
                        ret         *= weapon.GetData().FiringMovementSpeed;
                    }
                }
            }

			if(CurBehavior != null)
			{
				ret *= CurBehavior.SpeedMultiplier;
			}
            
            return ret;
        }

        /// <summary>
        /// Flying actors never swim; otherwise the terrain of the current cell decides.
        /// </summary>
        public bool IsSwimming()
        {
            if(IsFlying())
            {
                return false;
            }
            TerrainData tdata                               = _world.GetTerrainData(GridPosition.X, GridPosition.Z);
            return tdata != null && tdata.Water == true;
        }

        /// <summary>
        /// Same test for another cell; used with predicted snapshot positions.
        /// </summary>
        public bool IsSwimming(Point2 pos)
        {
            if(IsFlying())
            {
                return false;
            }
            TerrainData tdata                               = _world.GetTerrainData(pos.X, pos.Z);
            return tdata != null && tdata.Water == true;
        }

        /// <summary>
        /// Orders require being alive with the burrow-home posture fully inactive.
        /// </summary>
        public bool CanIssueOrders()
        {
            return Alive == true && IsPostureInactive(PostureType.BURROW_HOME);
        }

        public override Microsoft.Xna.Framework.Vector3 GetHudPosition(Camera camera)
        {
            if(GetData().HealthBarYOffset != 0)
            {
                Microsoft.Xna.Framework.Vector3 pos     = camera.GetScreenPosition(GUIPosition);

                // Raises the screen position by the data offset plus the renderer's offset, scaled
                // by camera zoom.
                pos.Z                                   -= (GetData().HealthBarYOffset + (Renderer as ActorRenderer).GetHudYOffset()) * (float)camera.Zoom;
                return pos;
            }

            return base.GetHudPosition(camera);
        }

        /// <summary>
        /// Only the destination matters; the start cell a is not examined.
        /// </summary>
        public bool CanTravel(Point2 a, Point2 b)
        {
            return CanTraverse(b);
        }

        public bool CanTraverse(Point2 gridPos)
        {
            if(!World.IsInWorld(gridPos))
            {
                return false;
            }
            if (!IsFlyingCapable() && !World.CanTraverseGround(gridPos))
            {
                return false;
            }

            return true;
        }

        public enum TravelResult
        {
            NotInWorld,
            Wall,
            CantSwim,
            Collision,
            CantJumpTo,
            CanTravel
        }

        // We CANT penalize path cost here, because this is used to check intermediate edge positions
        public TravelResult CanTravelWithResult(Point2 a, Point2 b)
        {
            TravelResult result     = CanTraverseWithResult(b);
            return result;
        }

        // We CANT penalize path cost here, because this is used to check intermediate edge positions
        public TravelResult CanTraverseWithResult(Point2 gridPoint)
        {
            if(!World.IsInWorld(gridPoint))
            {
                return TravelResult.NotInWorld;
            }
            if (!IsFlyingCapable() && !World.CanTraverseGround(gridPoint))
            {
                return TravelResult.Collision;
            }
            return TravelResult.CanTravel;
        }

        public Point2 GetInfluencePoint()
        {
            return GridPosition;
        }

        /// <summary>
        /// The action's Data string picks the reaction: "OnSell" marks the player's own sellable
        /// structure as pushed, and "OnSignpost" shows its sign message to the actor's faction.
        /// </summary>
        private static void EventPush(Entity e, ActionData f, FInt value, Entity target)
        {
            Structure structure = target as Structure;
            Actor actor         = e as Actor;
            if (structure == null || actor == null)
            {
                return;
            }
            if (f.Data == "OnSell")
            {
                if (structure.Faction == actor.Faction && structure.CanSell())
                {
                    actor.SetCurrentlyPushedStructure(structure);
                }
            }
            else if (f.Data == "OnSignpost")
            {
                structure.OnSignMessage(actor.Faction);
            }
        }

        /// <summary>
        /// Generates minerals from the target and then removes the target.
        /// </summary>
        private static void EventHarvest(Entity e, ActionData f, FInt value, Entity target)
        {
            EventGenerateMinerals(e as Actor, f, value, target as GameplayEntity);
            target.Remove();
        }

        private static void EventGarrison(Entity e, ActionData f, FInt value, Entity target)
        {
        }

        /// <summary>
        /// Uses the action data's Value, not the value argument.
        /// </summary>
        private static void EventSetThrustMultiplier(Entity e, ActionData f, FInt value, Entity target)
        {
            (e as Actor).ThrustMultiplier = f.Value;
        }

		private static void EventPlayVocalSoundWithBubble(Entity e, ActionData f, FInt value, Entity target)
		{
			// Muting takes precedence over volume adjustment. The sound name is the entity's sound
			// prefix plus the action data string, with the action value as the integer argument.
			AudioManager.VisibilityAdjustment visibilityAdjustment = f.MuteForVisibility ? AudioManager.VisibilityAdjustment.Mute : (f.AdjustForVisibility ? AudioManager.VisibilityAdjustment.Volume : AudioManager.VisibilityAdjustment.None);
			(e as Actor).VoiceOver.PlayVocalAudioWithBubble(e.GetData().EntitySoundPrefix + f.Data, (int)f.Value, visibilityAdjustment);
		}

        private static void EventPlaySingleVocalSound(Entity e, ActionData f, FInt value, Entity target)
        {
            AudioManager.VisibilityAdjustment visibilityAdjustment = f.MuteForVisibility ? AudioManager.VisibilityAdjustment.Mute : (f.AdjustForVisibility ? AudioManager.VisibilityAdjustment.Volume : AudioManager.VisibilityAdjustment.None);
            (e as Actor).VoiceOver.PlaySingleVocalAudio(e.GetData().EntitySoundPrefix + f.Data, (int)f.Value, visibilityAdjustment);
        }

        private static void EventPlayBattleVocalSound(Entity e, ActionData f, FInt value, Entity target)
        {
            AudioManager.VisibilityAdjustment visibilityAdjustment = f.MuteForVisibility ? AudioManager.VisibilityAdjustment.Mute : (f.AdjustForVisibility ? AudioManager.VisibilityAdjustment.Volume : AudioManager.VisibilityAdjustment.None);
            (e as Actor).VoiceOver.PlayBattleVocalAudio(e.GetData().EntitySoundPrefix + f.Data, (int)f.Value, visibilityAdjustment);
        }

        private static void EventPlayVocalSound(Entity e, ActionData f, FInt value, Entity target)
        {
            AudioManager.VisibilityAdjustment visibilityAdjustment = f.MuteForVisibility ? AudioManager.VisibilityAdjustment.Mute : (f.AdjustForVisibility ? AudioManager.VisibilityAdjustment.Volume : AudioManager.VisibilityAdjustment.None);
            (e as Actor).VoiceOver.PlayVocalAudio(e.GetData().EntitySoundPrefix + f.Data, (int)f.Value, visibilityAdjustment);
        }

        /// <summary>
        /// Beating a commander or a unit with a tier-3 production facility plays the major victory
        /// line; anything else, including a non-actor target, plays the minor one.
        /// </summary>
        private static void EventPlayVictorySound(Entity e, ActionData f, FInt value, Entity target)
        {
            AudioManager.VisibilityAdjustment visibilityAdjustment = f.MuteForVisibility ? AudioManager.VisibilityAdjustment.Mute : (f.AdjustForVisibility ? AudioManager.VisibilityAdjustment.Volume : AudioManager.VisibilityAdjustment.None);
            Actor a = target as Actor;
            if (a != null)
            {
                if(a.GetData().IsCommander || ( a.GetData().ProductionFacility != null && a.GetData().ProductionFacility.Tier == 3) )
                {
                    (e as Actor).VoiceOver.PlayVocalAudio(e.GetData().EntitySoundPrefix + "victory_major", 3, visibilityAdjustment);
                    return;
                }
            }
            (e as Actor).VoiceOver.PlayBattleVocalAudio(e.GetData().EntitySoundPrefix + "victory_minor", 1, visibilityAdjustment);
        }

		private static void PlaySoundOff(Entity e, ActionData f, FInt value, Entity target)
		{
			Actor a = e as Actor;
			if (a != null)
			{
				a.VoiceOver.PlaySoundOff(f.Value);
			}
		}

        /// <summary>
        /// Burrowing needs the script to allow it, a cell that is neither water nor bridge, and a
        /// living actor.
        /// </summary>
        public bool CanBurrowHome()
        {
            if (!_world.Script.BurrowingAllowed)
            {
                return false;
            }

            TerrainData info = _world.GetTerrainData(GridPosition.X, GridPosition.Z);
            if (info.Water || info.Bridge)
            {
                return false;
            }
            if(!Alive)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called per posture state. Entry and Inactive fire their events. Active marks the actor
        /// dead, clears effects, moves it to the HQ cell center plus spawn offset at terrain height
        /// (or to HomePosition), and respawns it. Exit announces the respawn with the recorded
        /// cause.
        /// </summary>
        public void OnWarpHome(PostureState state)
        {
            if(state == PostureState.Entry)
            {
                ExecuteEvent(EventType.OnBurrowHomeStart);
            }
            if(state == PostureState.Active)
            {
                Alive                   = false;
                BurrowHomeTimer         = 0.5f;
                Effects.Clear(this);
                ExecuteEvent(EventType.OnBurrowHomeConfirmed);
                Structure s             = World.Factions[PlayerIndex].Army.GetHomeHQ();
                if(s != null)
                {
                    WorldPosition       = new FPoint(s.GridPosition.X + FIntConst.OneHalf + s.SpawnOffset.X, World.GetElevation(s.GridPosition), s.GridPosition.Z + FIntConst.OneHalf + s.SpawnOffset.Z);
                }
                else
                {
                    WorldPosition       = _world.GetWorldPosition(HomePosition);
                }
                Respawn();
            }
            if(state == PostureState.Exit)
            {
                ExecuteEvent(EventType.OnBurrowHome);
                World.Events.Respawn.FireEvent(this, BurrowCause);
            }
            if(state == PostureState.Inactive)
            {
                ExecuteEvent(EventType.OnBurrowHomeStop);
            }
        }

        public override FInt GetRenderAngle()
        {
            return _renderAngle;
        }

        public override T GetBehavior<T>()
        {
            // Returns the first behavior of type T in list order, or null.
            return Behaviors.Find(a => a is T) as T;
        }

        /// <summary>
        /// Returns 0 when there is no current behavior or its weapon does not resolve.
        /// </summary>
        public FInt GetCurrentAttackRange()
        {
            if(CurBehavior != null && CurBehavior.Weapon.Get(World) != null)
            {
                return CurBehavior.Weapon.Get(World).GetData().AttackRange;
            }
            else
            {
                return 0;
            }
        }

        public Camera GetAssociatedCamera()
        {
            return World.Cameras.Find(a => a.GetCurTarget() == this);
        }

		/// <summary>
		/// Uses the data's base health, caps the fraction at 1 and truncates to an integer: a cost
		/// of 80 at 45 of 60 health gives 60.
		/// </summary>
		public override FInt GetSellCost()
		{
			FInt maxHealth = GetData().Health;
			return (FInt)(int)(GetData().GetProductionCost() * FInt.Min(1, Health / maxHealth));
		}

        public override bool CanSell()
        {
            if (!base.CanSell())
            {
                return false;
            }
            return GetData().CanSell;
        }

        /// <summary>
        /// home must be non-null; a producer also records this actor in its Produced list.
        /// </summary>
        public void SetHome(Buildable home)
        {
            Home.Set(home);
            Production p = home.GetBehavior<Production>();
            if (p != null)
            {
                p.Produced.Add(new EntityReference<GameplayEntity>(this));
            }
        }

        /// <summary>
        /// A recruitable actor raises a recruit event for the source instead of the base
        /// interaction.
        /// </summary>
        public override void Interact(Actor source)
        {
            if(CanRecruit)
            {
                _world.Events.RecruitEvent.FireEvent(source, this);
            }
            else
            {
                base.Interact(source);
            }
        }

        /// <summary>
        /// Shared by all actors; filled by InitClass.
        /// </summary>
        private static Entity.ActionRouter                              _actions = new Entity.ActionRouter();
		/// <summary>
		/// The square of 0.1, so speeds are compared against 0.1 without a square root.
		/// </summary>
		private readonly static FInt									MinSpeedSquared = FInt.Create(0.1f) * FInt.Create(0.1f);
    }
}

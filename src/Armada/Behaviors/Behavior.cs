/*
 * Base class for per-entity behaviors. A BehaviorData record is mapped to a behavior class, which
 * is instantiated and bound to its entity, world and weapon. Subclasses override Evaluate, which
 * returns whether the behavior should run, and Execute, which advances it by a time step. Shared
 * helpers chain together: FollowPath turns a stored grid path into a steering point and SetThrust
 * converts that into actor thrust, UpdateAttackTarget and GetTarget pick targets from the team's
 * visible-target lists in priority order, and PathAndAttack combines range checks, postures, tile
 * reservation, movement and firing. State that persists between calls lives in public fields such
 * as Path, DesiredPosition, Target and Weapon.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada.Behaviors
{
    /// <summary>
    /// Every concrete behavior type is listed so XmlSerializer can write and read a Behavior-typed
    /// value holding any subclass; a new subclass needs an entry here as well as in BehaviorTypes.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(Behavior))]
    [XmlInclude(typeof(Attack))]
    [XmlInclude(typeof(Formation))]
    [XmlInclude(typeof(Defend))]
    [XmlInclude(typeof(Farm))]
    [XmlInclude(typeof(Production))]
    [XmlInclude(typeof(Steal))]
    [XmlInclude(typeof(FireOnCommander))]
    [XmlInclude(typeof(Stim))]
    [XmlInclude(typeof(Scatter))]
    [XmlInclude(typeof(Heal))]
    [XmlInclude(typeof(SupportConstruction))]
    [XmlInclude(typeof(Refinery))]
    [XmlInclude(typeof(FormationAttack))]
    [XmlInclude(typeof(Commander))]
    [XmlInclude(typeof(Idle))]
    [XmlInclude(typeof(IdleMenu))]
    public class Behavior
    {
        /// <summary>
        /// Maps each BehaviorData subclass to the behavior class Create instantiates for it; a data
        /// type missing from this table makes Create return null.
        /// </summary>
        public static readonly Dictionary<Type, Type> BehaviorTypes = new Dictionary<Type, Type>
        {
            {typeof(BehaviorDataAttack), typeof(Attack)},
            {typeof(BehaviorDataFormation), typeof(Formation)},
            {typeof(BehaviorDataDefend), typeof(Defend)},
            {typeof(BehaviorDataFarm), typeof(Farm)},
            {typeof(BehaviorDataStim), typeof(Stim)},
            {typeof(BehaviorDataProduction), typeof(Production)},
            {typeof(BehaviorDataSteal), typeof(Steal)},
            {typeof(BehaviorDataFireOnCommander), typeof(FireOnCommander)},
            {typeof(BehaviorDataScatter), typeof(Scatter)},
            {typeof(BehaviorDataHeal), typeof(Heal)},
            {typeof(BehaviorDataSupportConstruction), typeof(SupportConstruction)},
            {typeof(BehaviorDataRefinery), typeof(Refinery)},
            {typeof(BehaviorDataFormationAttack), typeof(FormationAttack)},
            {typeof(BehaviorDataCommander), typeof(Commander)},
            {typeof(BehaviorDataIdle), typeof(Idle)},
            {typeof(BehaviorDataIdleMenu), typeof(IdleMenu)}
        };

        /// <summary>
        /// Overwritten from the data in Init; Farm later switches it between the data value and 1.
        /// </summary>
        public FInt SpeedMultiplier = (FInt) 1;
        protected World _world;
        /// <summary>
        /// Me and Data are XmlIgnore'd, so a deserialized behavior has them null until Init is
        /// called again.
        /// </summary>
        [XmlIgnore] public Buildable Me;
        [XmlIgnore] public BehaviorData Data;
        public FPoint DesiredPosition;
        public EntityReference<GameplayEntity> Target;
        public EntityReference<Weapon> Weapon;
        /// <summary>
        /// Grid path stored with the next cell last and the final destination first; FollowPath
        /// consumes it from the end.
        /// </summary>
        public List<Point2> Path = new List<Point2>();

        //default means "any point is assumed valid"
        [XmlIgnore]
        public virtual bool IsDestinationPositionValid => true;

        [XmlIgnore]
        public virtual bool OverrideIdleAnimation => false;

        /// <summary>
        /// Data must already be set by Init.
        /// </summary>
        public virtual bool IgnoreCollision()
        {
            return Data.IgnoreInertia;
        }

        /// <summary>
        /// Looks up the behavior class for the exact runtime type of the data, constructs it by
        /// reflection and binds it with Init.
        /// </summary>
        public static Behavior Create(World w, Buildable e, BehaviorData d)
        {
            Type behaviorClassType;
            if (!BehaviorTypes.TryGetValue(d.GetType(), out behaviorClassType))
            {
                return null;
            }

            // Requires a public parameterless constructor, since GetConstructor returns null when
            // there is none.
            var ret = (behaviorClassType.GetConstructor(new Type[0]).Invoke(new object[0])) as Behavior;
            ret.Init(w, e, d);
            return ret;
        }

        /// <summary>
        /// Binds the behavior to its entity, data and world; subclasses overriding this are
        /// expected to call it so these fields are set.
        /// </summary>
        public virtual void Init(World w, Buildable e, BehaviorData d)
        {
            Me = e;
            Data = d;
            _world = w;
            SpeedMultiplier = (FInt) d.SpeedMultiplier;

            if (d.Weapon != null)
            {
                // Matches by shared weapon data rather than by instance, so the first of the
                // entity's weapons whose data equals the configured one is used; Find yields null
                // when none matches.
                Weapon.Set(e.Weapons.Find(weapon => weapon.GetData() == d.Weapon.Data));
            }
        }

        public virtual bool Evaluate(World w)
        {
            return true;
        }

        /// <summary>
        /// True only when the data marks the behavior as inactive during rally, the entity does not
        /// ignore rally, a rally is active and its timer has run out (&lt;= 0).
        /// </summary>
        public virtual bool IgnoreDuringRally()
        {
            if (Data.InactiveDuringRally && !Me.GetData().IgnoreRally && Me.RallyActive &&
                (Me.RallyActiveTimer <= 0))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Entities that ignore rally treat their own position as the rally point.
        /// </summary>
        protected FPoint GetRallyPosition()
        {
            if (Me.GetData().IgnoreRally)
            {
                return Me.WorldPosition;
            }
            return Me.RallyPosition;
        }

        public virtual void Execute(FInt dt)
        {
        }

        /// <summary>
        /// Converts a grid cell to its center at height 0, e.g. cell (3, 5) becomes (3.5, 0, 5.5).
        /// </summary>
        protected void SetDesiredPosition(Point2 pos)
        {
            DesiredPosition = new FPoint(pos.X + FIntConst.OneHalf, 0, pos.Z + FIntConst.OneHalf);
        }

        /// <summary>
        /// Height above the terrain that flying units aim for while following a path.
        /// </summary>
        private static FInt _followPathFlyingHeight = (FInt) 4.0;

        /// <summary>
        /// Steers toward desiredPos, using path cells as intermediate steering points and skipping
        /// ahead along straight, unslowed stretches; path is consumed from its end as the unit
        /// reaches cells.
        /// </summary>
        protected void FollowPath(ref List<Point2> path, FPoint desiredPos, FInt destinationTolerance)
        {
            var intendedDirection = desiredPos - Me.WorldPosition;
            var distToTarget = intendedDirection.LengthXZ();

            if (path != null)
            {
                //if we're already at the next point in the path (likely because the start of the path is not exactly at the current position), remove that point from the path
                while (path.Count > 0 && Me.GridPosition == path[path.Count - 1] ||
                       (path.Count > 1 && Me.GridPosition == path[path.Count - 2]) ||
                       (path.Count > 2 && Me.GridPosition == path[path.Count - 3]) ||
                       (path.Count > 3 && Me.GridPosition == path[path.Count - 4]) ||
                       (path.Count > 4 && Me.GridPosition == path[path.Count - 5]))
                {
                    // Example: with the last three entries A, B, C (C last) and the unit standing
                    // on A, C and B are removed while A still matches deeper in the window, then A
                    // itself, leaving the cell after A as the next one.
                    path.RemoveAt(path.Count - 1);
                }

                // Within the caller's tolerance: aim at the current position with zero direction
                // and distance, which makes the final check below set zero thrust.
                if (distToTarget <= destinationTolerance)
                {
                    desiredPos = Me.WorldPosition;
                    intendedDirection = FPoint.Zero;
                    distToTarget = 0;
                }
                else if (path.Count > 0)
                {
                    // Speed on the next path cell is the baseline; a shortcut is rejected if any
                    // cell it crosses is slower.
                    var myMovespeed = Me.World.GetMovementSpeed(path[path.Count - 1], Me as Actor);
                    // Looks up to four cells past the next one, farthest first. A candidate is
                    // accepted when every cell in the bounding rectangle between the current cell
                    // and it is traversable and at least as fast; otherwise the index drops,
                    // ending at 0, the next path cell. Example: from (0,0) to candidate (3,1),
                    // cells x 0..3 by z 0..1, eight in all, are checked.
                    var optimalPathIndex = Math.Min(path.Count - 1, 4);
                    for (; optimalPathIndex > 0; optimalPathIndex--)
                    {
                        if (path.Count > optimalPathIndex)
                        {
                            var nonDirectPathFound = false;
                            for (var x = Math.Min(Me.GridPosition.X, path[path.Count - 1 - optimalPathIndex].X);
                                !nonDirectPathFound && x <=
                                Math.Max(Me.GridPosition.X, path[path.Count - 1 - optimalPathIndex].X);
                                x++)
                            for (var z = Math.Min(Me.GridPosition.Z, path[path.Count - 1 - optimalPathIndex].Z);
                                !nonDirectPathFound && z <=
                                Math.Max(Me.GridPosition.Z,
                                    path[path.Count - 1 - optimalPathIndex].Z);
                                z++)
                            {
                                var visitingPosition = new Point2(x, z);
                                if (!(Me as Actor).CanTraverse(visitingPosition))
                                {
                                    nonDirectPathFound = true;
                                    continue;
                                }
                                var movespeed = Me.World.GetMovementSpeed(visitingPosition, Me as Actor);
                                if (movespeed < myMovespeed)
                                {
                                    nonDirectPathFound = true;
                                }
                            }

                            if (!nonDirectPathFound)
                            {
                                break;
                            }
                        }
                    }

                    // Steers at the center of the chosen cell; entries are removed only by the
                    // loop above as the unit actually reaches them.
                    desiredPos = new FPoint(path[path.Count - 1 - optimalPathIndex].X + FIntConst.OneHalf, 0,
                        path[path.Count - 1 - optimalPathIndex].Z + FIntConst.OneHalf);
                }
            }

            if (Me.IsFlying())
            {
                // Flying units aim a fixed height above the terrain under the steering point.
                desiredPos.Y = _world.GetElevation((int) desiredPos.X, (int) desiredPos.Z) + _followPathFlyingHeight;
            }

            // distToTarget is measured to the caller's desiredPos, not to the lookahead cell;
            // thrust also continues when velocity points away from it (negative XZ dot product),
            // so the unit does not coast past the target.
            if (distToTarget > (FInt) Data.DestinationTolerance || FPoint.DotXZ(intendedDirection, Me.Velocity) < 0)
            {
                SetThrust(desiredPos - Me.WorldPosition);
            }
            else
            {
                SetThrust(FPoint.Zero);
            }
        }

        /// <summary>
        /// Only actors get thrust; the vector is shaped here and then scaled to acceleration or
        /// speed.
        /// </summary>
        protected void SetThrust(FPoint thrust)
        {
            if (!(Me is Actor))
            {
                return;
            }
            var actor = Me as Actor;
            if (!actor.GetData().IsCommander)
            {
                // Non-commanders always steer at full strength in the chosen XZ direction; a
                // commander keeps the magnitude of its input.
                thrust.NormalizeXZ();
            }

            // Vertical thrust is clamped to the range -1..1.
            if (FInt.Abs(thrust.Y) > 1)
            {
                if (thrust.Y > 0)
                {
                    thrust.Y = 1;
                }
                else
                {
                    thrust.Y = -1;
                }
            }

            // Physics-driven actors receive acceleration; others receive their speed directly.
            if (actor.GetData().UsePhysics)
            {
                thrust *= actor.GetData().Acceleration;
            }
            else
            {
                thrust *= actor.GetSpeed();
            }

            actor.Thrust = thrust;
        }

        /// <summary>
        /// Weapon must resolve to a weapon here; a null target fires with zero direction.
        /// </summary>
        protected virtual void UseWeapon(GameplayEntity target)
        {
            var direction = FPoint.Zero;
            if (target != null)
            {
                direction = target.WorldPosition - Me.WorldPosition;
                direction.Normalize();
            }

            Weapon.Get(Me.World).Cast(target, direction);
        }

        /// <summary>
        /// Adapts Buildable's finder to the TargetFinder shape, with Point2.Zero as the reservation
        /// cell.
        /// </summary>
        protected Tuple<T, Point2> GetClosestToPosition<T>(FPoint pos, Buildable sourceEntity, List<T> list,
            Buildable.GetClosestEntityValidator isValid, FInt maxGridDistFromPosition) where T : GameplayEntity
        {
            return new Tuple<T, Point2>(Buildable.GetClosestToPosition(pos, sourceEntity, list, isValid, maxGridDistFromPosition),
                Point2.Zero);
        }

        protected Tuple<T, Point2> GetClosestToPositionWithinRangeOfEntity<T>(FPoint pos, Buildable sourceEntity,
            List<T> list, Buildable.GetClosestEntityValidator isValid, FInt maxGridDistFromPosition)
            where T : GameplayEntity
        {
            return new Tuple<T, Point2>(
                Buildable.GetClosestToPositionWithinRangeOfEntity(pos, sourceEntity, list, isValid,
                    maxGridDistFromPosition), Point2.Zero);
        }

        /// <summary>
        /// Finder that returns a target together with a reservation cell; GetTargetAndReservation
        /// walks the target lists with it.
        /// </summary>
        public delegate Tuple<T, Point2> TargetFinder<T>(Buildable target, Buildable sourceEntity, List<T> list,
            Buildable.GetClosestEntityValidator isValid, FInt maxGridDistFromPosition) where T : GameplayEntity;

        /// <summary>
        /// Builds target lists in priority order: non-commanders, then commanders if asked, then
        /// cloaked units only for detectors. Because GetTarget returns the first hit list by list,
        /// any valid non-commander in range wins over a nearer commander.
        /// </summary>
        protected virtual GameplayEntity UpdateAttackTarget(FPoint aggroPoint, int aggroRange, bool includeCommanders)
        {
            Buildable.EntityFinder<GameplayEntity> finder;
            List<List<GameplayEntity>> targetTypes;

            if (includeCommanders)
            {
                targetTypes = new List<List<GameplayEntity>>
                {
                    Me.Team.VisibleTargets[(int) Team.TargetClass.NonCommanders],
                    Me.Team.VisibleTargets[(int) Team.TargetClass.Commander]
                };
            }
            else
            {
                targetTypes = new List<List<GameplayEntity>>
                {
                    Me.Team.VisibleTargets[(int) Team.TargetClass.NonCommanders]
                };
            }

            if (Me.GetData().Detector)
            {
                targetTypes.Add(Me.Team.VisibleTargets[(int) Team.TargetClass.Cloaked]);
            }

            
            if (Me is Actor || Me.GetData().IgnoreRally)//if we're not a structure, go for the closest point. Otherwise use the ship's rally point
            {
                finder = Buildable.GetClosestToPosition;
            }
            else
            {
                finder = Buildable.GetClosestToPositionWithinRangeOfEntity;
            }

            return GetTarget(_world, finder, Buildable.EntitiesValidTarget, Me, aggroPoint, aggroRange, targetTypes);
        }

        /// <summary>
        /// Runs the finder over each list in order and returns the first non-null result; null when
        /// the entity, its faction or the visible-target lists are missing, or nothing qualifies.
        /// </summary>
        protected virtual GameplayEntity GetTarget(World w, Buildable.EntityFinder<GameplayEntity> entFinder,
            Buildable.GetClosestEntityValidator finder, Buildable e, FPoint position, int aggroRange,
            List<List<GameplayEntity>> targetsTypes)
        {
            if (Me == null || Me.Faction == null || Me.Team.VisibleTargets == null)
            {
                return null;
            }

            foreach (var entityTypes in targetsTypes)
            {
                var ret = entFinder(position, e, entityTypes, finder, aggroRange);
                if (ret != null)
                {
                    return ret;
                }
            }

            return null;
        }

        /// <summary>
        /// Same first-list-wins search as GetTarget, but hands desiredTarget to the finder and
        /// returns the target with its reservation cell.
        /// </summary>
        protected virtual Tuple<GameplayEntity, Point2> GetTargetAndReservation(World w, TargetFinder<GameplayEntity> entFinder,
            Buildable.GetClosestEntityValidator finder, Buildable e, Buildable desiredTarget, int aggroRange,
            List<List<GameplayEntity>> targetsTypes)
        {
            if (Me == null || Me.Faction == null || Me.Team.VisibleTargets == null)
            {
                return null;
            }

            foreach (var entityTypes in targetsTypes)
            {
                var ret = entFinder(desiredTarget, e, entityTypes, finder, aggroRange);
                if (ret != null)
                {
                    return ret;
                }
            }

            return null;
        }

        /// <summary>
        /// Aggro is centered on the rally position only when the data enables AggroFromRally.
        /// </summary>
        public virtual FPoint GetAggroPoint()
        {
            if (!Data.AggroFromRally)
            {
                return Me.WorldPosition;
            }
            return GetRallyPosition();//use the actor's rally position
        }

        /// <summary>
        /// Uses the weapon's aggro range, or the balance-data default when there is no weapon.
        /// </summary>
        public int GetAggroRange()
        {
            var ret = Weapon.Get(Me.World);
            if (ret != null)
            {
                return ret.GetData().AggroRange;
            }
            return (int) DataSet.Active.BalanceData.AggroRange;
        }

        /// <summary>
        /// Returns 0 without a weapon. Example: a weapon with range 6 on a blinded entity with
        /// MaxBlindedRange 3 returns 3; a range-0 weapon against a movement-blocking target returns
        /// 1.
        /// </summary>
        public int GetAttackRange(GameplayEntity target)
        {
            var ret = Weapon.Get(Me.World);
            if (ret != null)
            {
                //if we're attacking a wall, we can press up against the wall instead of the wall's direct position
                if (target != null && target.BlockMovement() && (int) ret.GetData().AttackRange == 0) 
                {
                    return 1;
                }

                //if we're blinded, apply the blinded attack range limit
                var attackerBuildable = ret.Parent.Get<Buildable>(_world);
                if (attackerBuildable != null && attackerBuildable.Effects.GetEffectCount(DataSet.Active.Blinded) > 0)
                {
                    return Math.Min(DataSet.Active.BalanceData.MaxBlindedRange, (int) ret.GetData().AttackRange);
                }

                return (int) ret.GetData().AttackRange;
            }
            return 0;
        }

        /// <summary>
        /// Does nothing unless both a target and a weapon exist. Otherwise it updates postures,
        /// then either moves and holds a reservation while firing is not possible, or fires, moving
        /// or holding still depending on FreezeMovement.
        /// </summary>
        protected void PathAndAttack(FInt dt, ref List<Point2> path, GameplayEntity target)
        {
            var weapon = Weapon.Get(Me.World);
            if (target == null || weapon == null)
            {
                return;
            }
            var aggroRange = GetAggroRange();
            var attackRange = GetAttackRange(target);
            var inRange = GameUtils.IsWithinGridCircle(Me, target, attackRange);
            var cloaked = Me.IsPostureActiveOrExiting(PostureType.CLOAK);
            var sieged = Me.IsPostureActive(PostureType.SIEGE);
            // True whenever the flying posture is not inactive; MustLand weapons need it false to
            // fire.
            var grounded = !Me.IsPostureInactive(PostureType.FLYING);

            // Firing needs range plus each posture requirement the weapon sets: uncloaked for
            // RequiresUnstealth, sieged for RequiresSiege, landed for MustLand.
            var firingConditionsMet = inRange && (!cloaked || !weapon.GetData().RequiresUnstealth) &&
                                      (sieged || !weapon.GetData().RequiresSiege) &&
                                      (!grounded || !weapon.GetData().MustLand);

            // Structures and weapons without RequiresReservation never block on reservation.
            var canReserve = !(Me is Actor) || !weapon.GetData().RequiresReservation ||
                             Me.World.Reservations[(int)GetReservationType()].CanReserve(Me.GridPosition, Me as Actor);

            var inAggroRange = GameUtils.IsWithinGridCircle(Me, target, aggroRange);
        
            // Postures are updated before the fire/move split so units land, siege or decloak as
            // they come into range, even on ticks they cannot yet fire.
            UpdatePosture(inRange, cloaked, canReserve, inAggroRange);

            if (!firingConditionsMet || !canReserve)
            {
                // Out of range, blocked reservation, or a structure: actors keep walking any
                // remaining path or stop; an in-range actor only waiting on a posture gets no new
                // thrust this tick.
                if (!inRange || !canReserve || !(Me is Actor))//stop pathing
                {
                    if (Me is Actor)
                    {
                        if (path != null && path.Count > 0)
                        {
                            FollowPath(ref path, DesiredPosition, (FInt)Data.DestinationTolerance);
                        }
                        else
                        {
                            SetThrust(FPoint.Zero);
                        }
                    }
                }
            
                //if our target is close and there's a height difference, don't get into an infinite loop where we repeatedly discard the path
                if (attackRange != aggroRange && 
                    FInt.Abs(_world.GetVisibleElevation(Me.WorldPosition) - _world.GetVisibleElevation(Target.Get<DrawableEntity>(_world).WorldPosition)) > 1)
                {
                    return;
                }
            
                //attempt to reserve if possible
                if (Me is Actor && weapon.GetData().RequiresReservation)
                {
                    // While not yet firing, the cell under DesiredPosition is claimed so the
                    // destination is held.
                    _world.Reservations[(int)GetReservationType()].AttemptToReserve(Me as Actor,
                        new Point2((int) DesiredPosition.X, (int) DesiredPosition.Z));
                }
                return;
            }

            if (Me is Actor && weapon.GetData().RequiresReservation)
            {
                // Firing: hold the reservation on the cell the unit occupies.
                _world.Reservations[(int)GetReservationType()].AttemptToReserve(Me as Actor, Me.GridPosition);
            }

            if (!weapon.GetData().FreezeMovement)
            {
                // Weapons that allow movement fire while the unit keeps following its path.
                FollowPath(ref path, DesiredPosition, (FInt)Data.DestinationTolerance);
                
                UseWeapon(target);
            }
            else //decelerate till we're almost stopped and stay almost stopped while firing (i'm actually not sure the speed this stops at is low enough to avoid drifting forever in the worst case, but it's mostly stopped and good enough)
            {
                // Steers back to the center of the current grid cell and fires only once within
                // the data tolerance of it.
                var desiredPosition = Me.World.GetWorldPosition(Me.GridPosition);
                var intendedDirection = desiredPosition - Me.WorldPosition;
                var distToEntity = intendedDirection.LengthXZ();
                if (distToEntity > (FInt)Data.DestinationTolerance)
                {
                    intendedDirection.NormalizeXZ();
                    SetThrust(desiredPosition - Me.WorldPosition);
                }
                else
                {
                    SetThrust(FPoint.Zero);

                    UseWeapon(target);
                }
            }
        }

        /// <summary>
        /// Ground when the weapon must land or the entity cannot fly; Air otherwise. Requires a
        /// weapon.
        /// </summary>
        private World.ReservationType GetReservationType()
        {
            var weapon = Weapon.Get(Me.World);
            return weapon.GetData().MustLand || !Me.IsFlyingCapable() ? World.ReservationType.Ground : World.ReservationType.Air;
        }

        /// <summary>
        /// In range: decloak and unbury, then land or siege if the weapon needs it and the cell can
        /// be reserved; otherwise return to travel postures (unsieged, flying, buried).
        /// </summary>
        private void UpdatePosture(bool inRange, bool cloaked, bool canReserve, bool inAggroRange)
        {
            if (cloaked && inRange)
            {
                Me.TransitionPosture(PostureType.CLOAK, false);
                Me.TransitionPosture(PostureType.BURIED, false);
            }

            var weapon = Weapon.Get(Me.World);

            if (inRange && weapon.GetData().MustLand && canReserve)
            {
                Me.TransitionPosture(PostureType.FLYING, false);
            }
            else if (inRange && weapon.GetData().RequiresSiege && canReserve)
            {
                Me.TransitionPosture(PostureType.SIEGE, true);
            }
            else
            {
                Me.TransitionPosture(PostureType.SIEGE, false);
                Me.TransitionPosture(PostureType.FLYING, true);
                Me.TransitionPosture(PostureType.BURIED, true);
                
                // Recloaks only when the target is outside aggro range and the entity has a
                // non-negative player index.
                if (!inAggroRange && Me.PlayerIndex >= 0)
                {
                    Me.TransitionPosture(PostureType.CLOAK, true);
                }
            }
        }

        /// <summary>
        /// Plays the salute voice and returns true when the actor stands with its faction's
        /// commander.
        /// </summary>
        protected bool Salute()
        {
            if (Me is Actor && Me.Faction != null && Me.Faction.Commander != null)
            {
                var diff = Me.GridPosition - Me.Faction.Commander.GridPosition;
                // The Manhattan distance can only be <= 0 when both grid positions are equal, so
                // this holds only on the commander's own cell.
                if (Math.Abs(diff.X) + Math.Abs(diff.Z) <= 0)
                {
                    var actor = Me as Actor;
                    actor.VoiceOver.Salute();
                    return true;
                }
            }
            return false;
        }

    }
}

/*
 * Picks, checks and chases an attack target for one entity on each behavior tick. Evaluate asks
 * GetTarget for a target and stores its tile in TargetPos, so the next call can tell whether the
 * target has stayed put. Execute picks a new target when the current one dies, steers toward the
 * first tile of Path, then calls PathAndAttack and Aggro. For actors whose weapon needs a
 * reservation, GetTarget also claims a firing tile from the ground or air ReservationManager,
 * falls back to other nearby enemies that still have a free tile, and paths there. Path is passed
 * as GetTarget's out argument, so each call overwrites it.
 */
using System;
using System.Collections.Generic;
using ArmadaData;
using Microsoft.Xna.Framework;
using FPoint = ArmadaData.FPoint;
using Microsoft.Xna.Framework.Graphics;
namespace Armada.Behaviors
{
    public class Attack : Behavior
    {
        /// <summary>
        /// Tile of the target when Evaluate last chose it. The next Evaluate compares it with the
        /// target's current tile before deciding whether the path can be reused.
        /// </summary>
        public Point2 TargetPos;
        public Point2 ReservationPos;
        /// <summary>
        /// Candidate lists for the first in-range search in GetTarget. Commanders are left out here
        /// and are added by GetTargetTypesWithCommanders for the reservation fallbacks.
        /// </summary>
        protected virtual List<List<GameplayEntity>> GetTargetTypes()
        {
            return new List<List<GameplayEntity>>()
            {
                Me.Team.VisibleTargets[(int)Team.TargetClass.NonCommanders]
            };
        }

        protected virtual List<List<GameplayEntity>> GetTargetTypesWithCommanders()
        {
            return new List<List<GameplayEntity>>()
            {
                Me.Team.VisibleTargets[(int)Team.TargetClass.NonCommanders],
                Me.Team.VisibleTargets[(int)Team.TargetClass.Commander],
            };
        }
        /// <summary>
        /// Checks whether a candidate is acceptable for Me, and subclasses can override it. The
        /// reservation fallbacks do not use it: they call Buildable.EntitiesValidTarget directly.
        /// </summary>
        protected virtual Buildable.GetClosestEntityValidator _enemyFinder
        {
            get { return Buildable.EntitiesValidTarget;}
        }
        /// <summary>
        /// Returns null when the entity is not operational, has no weapon, or is mid-cast with a
        /// weapon that forbids retargeting. path is set to null first and only a successful
        /// CreatePath call fills it.
        /// </summary>
        public virtual GameplayEntity GetTarget(World w, FPoint aggroPoint, bool reusePathForSameTarget, out List<Point2> path)
        {
            path = null;
            if (!Me.IsOperational())
            {
                return null;
            }
            var weapon = Weapon.Get(Me.World);
            if (weapon == null)
            {
                return null;
            }
            // still attacking?
            if (weapon.CastTimer > 0 && !weapon.GetData().AllowRetarget)
            {
                return null;
            }
            GameplayEntity target = null;

            // During a rally, entities for which IgnoreDuringRally holds attack only the faction's
            // focus target. If that target fails the validator, GetFocusTarget picks one from the
            // commander's position.
            if (Me.Faction.Army.RallyActive && IgnoreDuringRally())
            {
                if (Me.Faction.FocusTarget == null)
                {
                    return null;
                }

                if (_enemyFinder(Me, Me.Faction.FocusTarget))
                {
                    target = Me.Faction.FocusTarget;
                }
                else
                {
                    target = Me.Faction.GetFocusTarget(Me.Faction.Commander.WorldPosition, Me);
                }
            }
            else
            {
                // target an existing reservation
                if (Me is Actor)
                {
                    // If the weapon needs no reservation or the current tile can be reserved, look
                    // first for the closest target within attack range of aggroPoint. Finding one
                    // clears the stored path and returns at once, without pathing.
                    if (!weapon.GetData().RequiresReservation ||  
                        Me.World.Reservations[(int) GetReservationType()].CanReserve(Me.GridPosition, Me as Actor))
                    {
                        target = GetTarget(_world, Buildable.GetClosestToPositionWithinRangeOfEntity<GameplayEntity>,
                            _enemyFinder, Me, aggroPoint, GetAttackRange(null), GetTargetTypes());
                        if (target != null)
                        {
                            if (Path != null)
                            {
                                Path.Clear();
                            }
                            return target;
                        }
                    }
                }

                // if target was null, then just target the closest
                if (target == null)
                {
                    target = UpdateAttackTarget(aggroPoint, GetAggroRange(), true);
                }
            }
            if (target == null)
            {
                return null;
            }
            if (Me is Actor)
            {
                Actor me = Me as Actor;
                FInt attackRange = (FInt) GetAttackRange(target);
                FInt attackRangeSquared = attackRange * attackRange;
                FInt gridAggroRange = (FInt) 12;

                // Squared tile distance plus squared attack range plus 4 must not exceed
                // gridAggroRange squared, which is 144. With attack range 3, a target 10 tiles
                // away gives 100 + 9 + 4 = 113 and is kept. One 12 tiles away gives 144 + 9 + 4 =
                // 157 and is dropped.
                if (me.TileDistanceSquaredTo(target) + attackRangeSquared + 4 > gridAggroRange * gridAggroRange)
                {
                    // not enough time to path, skip this one
                    return null;
                }

                if (!weapon.GetData().RequiresReservation)
                {
                    // Without reservations, the path ends at the first tile within attack range of
                    // the target. The search is limited by gridAggroRange and goes through
                    // buildables but not actors.
                    if (!w.PathFinder[Me.BehaviorGroup].CreatePath(out path, me.CanTravel, me, me.GridPosition, target.GridPosition,
                        gridAggroRange, useOccupancy: false, throughBuildables: true, throughActors: false,
                        pathSuccessFn: (x) => { return target.TileDistanceSquaredTo(x) <= attackRangeSquared; }))
                    {
                        // no valid path
                        return null;
                    }
                }
                else
                {
                    // check if a closer enemy to the path has no reservation
                    Point2 reservationPosition;
                    ReservationManager r = Me.World.Reservations[(int) GetReservationType()];
                    // If the chosen target has no free firing tile within attack range, try the
                    // nearest enemy around it that still has one. Failing that, take the nearest
                    // enemy to the tile the failed lookup wrote, and reserve for it using the
                    // lookup's default range.
                    if (!r.GetReservationPosition(out reservationPosition, me, target as Buildable, _world.ReservationClosedList[Me.BehaviorGroup], (int) attackRange))
                    {
                        // try to find a reservation without an existing target
                        var rNewTarget = GetTargetAndReservation(_world, GetClosestToTargetWithAvailableReservation<GameplayEntity>,
                            Buildable.EntitiesValidTarget, Me, target as Buildable, GetAggroRange(), GetTargetTypesWithCommanders());
                        if (rNewTarget != null && rNewTarget.Item1 != null)
                        {
                            target = rNewTarget.Item1;
                            reservationPosition = rNewTarget.Item2;
                        }
                        else
                        {
                            // no reservation exists nearby, look for other enemies (which can also be commanders)
                            target = GetTarget(_world, Buildable.GetClosestToPosition<GameplayEntity>,
                                Buildable.EntitiesValidTarget, Me, new FPoint((FInt)reservationPosition.X, 0, (FInt)reservationPosition.Z), GetAggroRange(),
                                GetTargetTypesWithCommanders());
                            if (target != null)
                            {
                                r.GetReservationPosition(out reservationPosition, me, target as Buildable, _world.ReservationClosedList[Me.BehaviorGroup]);
                            }
                        }
                    }

                    if (target != null)
                    {
                        // Already in range and standing on a reservable tile: clear the path so
                        // the entity stays put and fires.
                        if (target.TileDistanceSquaredTo(Me) <= attackRangeSquared &&
                            r.CanReserve(me.GridPosition, me))
                        {
                            // can reserve this spot to get a shot in
                            if (Path != null)
                            {
                                Path.Clear();
                            }
                        }
                        else
                        {
                            // already targeted this and a path already exists
                            if (reusePathForSameTarget && Target.Get(_world) == target &&
                                target.TileDistanceSquaredTo(target) > attackRangeSquared)
                            {
                                return target;
                            }

                            // try to path to the reservation spot. Allow attacking along the way if possible
                            if (!w.PathFinder[Me.BehaviorGroup].CreatePath(out path, me.CanTravel, me, me.GridPosition, reservationPosition, gridAggroRange,
                                useOccupancy: false, throughBuildables: true, throughActors: false,
                                pathSuccessFn: (x) =>
                                {
                                    // The path ends at the reserved tile, or earlier at any tile
                                    // that is both in range and reservable. Because && binds
                                    // tighter than ||, the CanReserve check applies only to the
                                    // in-range test.
                                    return target.TileDistanceSquaredTo(x) <= attackRangeSquared && r.CanReserve(x, me) || x == reservationPosition;
                                }))
                            {
                                return null;
                            }
                        }
                    }
                }
            }
            return target;
        }

        /// <summary>
        /// Among the valid entities in list, returns the one closest in world distance to target
        /// that is within maxGridDistFromPosition tiles (negative means no limit) and still has a
        /// reservation tile for this entity. If none qualify, Item1 is null and Item2 is target's
        /// own grid position.
        /// </summary>
        public Tuple<T, Point2> GetClosestToTargetWithAvailableReservation<T>(Buildable target, Buildable sourceEntity,
            List<T> list, Buildable.GetClosestEntityValidator isValid, FInt maxGridDistFromPosition) where T : GameplayEntity
        {
            T minDistEntity = default(T);
            var minDist = FIntConst.MaxValue;
            var minDistReservePosition = target.GridPosition;
            
            foreach (var entity in list)
            {
                if (isValid(sourceEntity, entity))
                {
                    FInt dist = target.WorldDistanceSquaredTo(entity.WorldPosition);
                    if (dist < minDist)
                    {
                        if (maxGridDistFromPosition < 0 || target.TileDistanceTo(entity) <= (int)maxGridDistFromPosition)
                        {
                            Point2 reservePosition;
                            if (Me.World.Reservations[(int)GetReservationType()].GetReservationPosition(out reservePosition, Me as Actor, entity as Buildable, _world.ReservationClosedList[Me.BehaviorGroup], GetAttackRange(entity as Buildable)))
                            {
                                minDist = dist;
                                minDistEntity = entity;
                                minDistReservePosition = reservePosition;
                            }
                        }
                    }
                }
            }
            return new Tuple<T,Point2>(minDistEntity, minDistReservePosition);
        }

        /// <summary>
        /// Returns false when Me has no team or no target is found. While a weapon is casting it
        /// returns true without retargeting. reusePathForSameTarget is computed before GetTarget
        /// runs, so a target that has moved to another tile gets a fresh path.
        /// </summary>
        public override bool Evaluate(World w)
        {
            if (Me.Team == null)
            {
                return false;
            }
            GameplayEntity target = Target.Get(_world);
            bool reusePathForSameTarget = (target != null && target.GridPosition == TargetPos);

            var weapon = this.Weapon.Get(Me.World);
            if (weapon != null && weapon.CastTimer > 0)
            {
                // already casting, just wait
                return true;
            }
            GameplayEntity newTarget = GetTarget(w, GetAggroPoint(), reusePathForSameTarget, out Path);
            if (newTarget == null)
            {
                return false;
            }
            Target.Set(newTarget);

            TargetPos = newTarget.GridPosition;

            return true;
        }
        /// <summary>
        /// If the target is dead or being removed, ask GetTarget for a new one and stop if there is
        /// none. Then steer toward the first path tile, or hold position when the path is empty,
        /// before PathAndAttack and Aggro.
        /// </summary>
        public override void Execute(FInt dt)
        {
            var targetEntity = Target.Get(_world);
            if (targetEntity == null)
            {
                return;
            }
            if (targetEntity.IsRemoving() || !targetEntity.Alive)
            {
                // lost target, find a new one
                targetEntity = GetTarget(_world, GetAggroPoint(), false, out Path);
                Target.Set(targetEntity);
                if (targetEntity == null)
                {
                    return;
                }
            }

            if (Me is Actor)
            {
                (Me as Actor).IgnoreFlightPhysics = true;
            }
            if (Path != null && Path.Count > 0)
            {
                DesiredPosition = _world.GetWorldPosition(Path[0]);
            }
            else
            {
                DesiredPosition = Me.WorldPosition;
            }
            PathAndAttack(dt, ref Path, targetEntity);
            Aggro(targetEntity);
        }
        /// <summary>
        /// Plays the actor's aggro voice cue only when the target is inside the aggro grid circle.
        /// </summary>
        protected virtual void Aggro(GameplayEntity target)
        {
            bool targetWithinAggro = GameUtils.IsWithinGridCircle(Me, target, GetAggroRange());
            if (targetWithinAggro && Me is Actor)
            {
                (Me as Actor).VoiceOver.OnAggro();
            }
        }
        /// <summary>
        /// Uses ground reservations when the weapon must land or the entity cannot fly, and air
        /// reservations otherwise. The two kinds of claim live in separate ReservationManagers.
        /// </summary>
        protected World.ReservationType GetReservationType()
        {
            var weapon = Weapon.Get(Me.World);
            if (weapon.GetData().MustLand || !Me.IsFlyingCapable())
            {
                return World.ReservationType.Ground;
            }
            return World.ReservationType.Air;
        }
        protected override void UseWeapon(GameplayEntity target)
        {
            base.UseWeapon(target);
            var weapon = Weapon.Get(Me.World);
            if (Me is Actor && weapon != null)
            {
                (Me as Actor).VoiceOver.OnAggro();
            }
        }
        /// <summary>
        /// Allows collision behavior when the attack range to the current target is zero or the
        /// weapon needs no reservation. Otherwise the base class decides.
        /// </summary>
        public override bool IgnoreCollision()
        {
            var weapon = Weapon.Get(Me.World);
            // if this unit doesn't have a reservation requiring attack, allow for collision behavior instead
            if (GetAttackRange(Target.Get<GameplayEntity>(_world)) == 0 || (weapon != null && !weapon.GetData().RequiresReservation))
            {
                return true;
            }
            return base.IgnoreCollision();
        }
    }
}

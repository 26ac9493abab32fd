/*
 * SupportConstruction is an Attack that targets entities passing Buildable.CanSupportConstruction.
 * GetTarget records the closest such entity within attack range in SupportTarget, then tries to
 * reach an attack target. When that fails, it paths the actor back to its rally point. Execute
 * uses the weapon on SupportTarget every tick before the base Attack logic runs.
 */
using System.Collections.Generic;
using ArmadaData;

namespace Armada.Behaviors
{
    public class SupportConstruction: Attack
    {
        /// <summary>
        /// Set on each GetTarget call. It is null when nothing supportable is in attack range.
        /// </summary>
        public EntityReference<GameplayEntity> SupportTarget;

        protected override List<List<GameplayEntity>> GetTargetTypes()
        {
            return new List<List<GameplayEntity>> { Me.Team.VisibleTargets[3] };
        }

        protected override List<List<GameplayEntity>> GetTargetTypesWithCommanders()
        {
            return new List<List<GameplayEntity>> { Me.Team.VisibleTargets[3], Me.Team.VisibleTargets[1] };
        }

        protected override Buildable.GetClosestEntityValidator _enemyFinder
        {
            get { return Buildable.CanSupportConstruction; }
        }

        protected override GameplayEntity UpdateAttackTarget(FPoint aggroPoint, int aggroRange, bool includeCommanders)
        {
            Buildable.EntityFinder<GameplayEntity> method;
            
            if (Me as Actor != null || Me.GetData().IgnoreRally)
            {
                method = Buildable.GetClosestToPosition<GameplayEntity>;
            }
            else
            {
                method = Buildable.GetClosestToPositionWithinRangeOfEntity<GameplayEntity>;
            }

            return GetTarget(_world, method, Buildable.CanSupportConstruction, Me, aggroPoint, aggroRange, GetTargetTypes());
        }

        public override GameplayEntity GetTarget(World w, FPoint aggroPoint, bool reusePathForSameTarget, out List<Point2> path)
        {
            // Non-actors don't move: they get the closest target with no path.
            if (Me as Actor == null)
            {
                path = null;
                var target = UpdateAttackTarget(aggroPoint, GetAggroRange(), true);
                return target;
            }

            if (Me.RallyActive && Me.RallyActiveTimer <= 0)
            {
                var rally = _world.GetClosestInWorldPoint(GetRallyPosition());
                Point2 dest;
                Me.World.Reservations[(int)GetReservationType()].GetReservationPosition(out dest, Me as Actor,
                    new List<Point2>(){new Point2((int)rally.X, (int)rally.Z)},
                    _world.ReservationClosedList[Me.BehaviorGroup]);
                SetDesiredPosition(dest);
                Actor me = Me as Actor;
                // Unlike Heal, a successful rally path still returns an attack target, so the
                // actor walks to the rally tile while keeping a target.
                if (w.PathFinder[Me.BehaviorGroup].CreatePath(out path, me.CanTravel, me, me.GridPosition,
                    dest, 100, true, true, true, x => x == dest))
                {
                    var target = UpdateAttackTarget(aggroPoint, GetAggroRange(), true);
                    return target;
                }
            }

            {
                GameplayEntity supporting = GetTarget(_world, Buildable.GetClosestToPositionWithinRangeOfEntity<GameplayEntity>,
                    Buildable.CanSupportConstruction, Me, aggroPoint, GetAttackRange(null), GetTargetTypes());
                
                SupportTarget.Set(supporting);
                Actor me = Me as Actor;

                var target = UpdateAttackTarget(aggroPoint, GetAggroRange(), true);

                if (target != null)
                {
                    FInt attackRange = GetAttackRange(target);
                    FInt attackRangeSquared = attackRange * attackRange;

                    FInt maxRange = 12;
                    ReservationManager manager = Me.World.Reservations[(int)GetReservationType()];
                    // Already within attack range on a tile it can reserve means the actor stays
                    // put with a null path.
                    if (target.TileDistanceSquaredTo(Me.GridPosition) <= attackRangeSquared && manager.CanReserve(Me.GridPosition, me))
                    {
                        path = null;
                        return target;
                    }

                    Point2 targetPosition;
                    // The goal test accepts any reservable tile within attack range of the target.
                    // 12 is passed in the argument slot that rally paths fill with 100.
                    manager.GetReservationPosition(out targetPosition, me, (target as Buildable).Tiles, _world.ReservationClosedList[Me.BehaviorGroup]);
                    if (w.PathFinder[Me.BehaviorGroup].CreatePath(out path, me.CanTravel, me, me.GridPosition,
                        targetPosition, maxRange, false, true, false,
                        x => target.TileDistanceSquaredTo(x) <= attackRangeSquared
                        && manager.CanReserve(x, me)))
                    {
                        return target;
                    }
                }

                // With no reachable attack target but something supportable in range, the actor
                // paths to a reservation near the rally position and returns the support target.
                if (supporting != null)
                {
                    var rally = new Point2(GetRallyPosition());
                    Point2 dest;
                    Me.World.Reservations[(int)GetReservationType()].GetReservationPosition(out dest, Me as Actor,
                        new List<Point2>() { rally },
                        _world.ReservationClosedList[Me.BehaviorGroup]);
                    SetDesiredPosition(dest);
                    w.PathFinder[Me.BehaviorGroup].CreatePath(out path, me.CanTravel, me, me.GridPosition,
                        dest, 100, true, true, true, x => x == dest);

                    return supporting;
                }
            }

            path = null;
            return null;
        }

        public override void Execute(FInt dt)
        {
            GameplayEntity target = SupportTarget.Get(_world);
            if (target != null)
            {
                // The weapon is used on SupportTarget before base.Execute handles the regular
                // attack target.
                UseWeapon(target);
            }
            base.Execute(dt);
        }

        protected override void Aggro(GameplayEntity target)
        {
            // Re-checked so targets that no longer qualify never reach base aggro.
            if (target == null || !Buildable.CanSupportConstruction(Me, target))
            {
                return;
            }

            base.Aggro(target);
        }
    }
}

/*
 * Heal is an Attack that only targets entities that pass Buildable.NeedsHeal. When nothing
 * qualifies, it falls back to Buildable.PassiveHeal. While a rally is active and its timer has run
 * out with no faction focus target, an actor first tries to path to the rally point and takes no
 * target. Aggro and UseWeapon re-check NeedsHeal, so a target healed in the meantime is dropped.
 */
using System.Collections.Generic;
using ArmadaData;
using Armada.Graphics;

namespace Armada.Behaviors
{
    public class Heal : Attack
    {     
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
            get { return Buildable.NeedsHeal; }
        }

        protected override GameplayEntity UpdateAttackTarget(FPoint aggroPoint, int aggroRange, bool includeCommanders)
        {
            Buildable.EntityFinder<GameplayEntity> method;
            
            // Actors, and entities whose data sets IgnoreRally, search with the
            // closest-to-position finder. Everything else uses the within-range-of-entity finder.
            if (Me as Actor != null || Me.GetData().IgnoreRally)
            {
                method = Buildable.GetClosestToPosition<GameplayEntity>;
            }
            else
            {
                method = Buildable.GetClosestToPositionWithinRangeOfEntity<GameplayEntity>;
            }

            var t = GetTargetTypes();
            // NeedsHeal is queried first and PassiveHeal only when that returns null, so any
            // NeedsHeal candidate wins even if a passive one is closer.
            var target = GetTarget(_world, method, Buildable.NeedsHeal, Me, aggroPoint, aggroRange, t);
            if (target == null)
            {
                target = GetTarget(_world, method, Buildable.PassiveHeal, Me, aggroPoint, aggroRange, t);
            }
            return target;
        }

        public override bool IgnoreDuringRally()
        {
            // All five conditions must hold. An entity with IgnoreRally, or a faction with a focus
            // target set, keeps this behavior active during a rally.
            if (Data.InactiveDuringRally && !Me.GetData().IgnoreRally && Me.RallyActive && Me.RallyActiveTimer <= 0 && Me.Faction != null && Me.Faction.FocusTarget == null)
            {
                return true;
            }
            return false;
        }

        public override GameplayEntity GetTarget(World w, FPoint aggroPoint, bool reusePathForSameTarget, out List<Point2> path)
        {
            if (Me.RallyActive && Me.RallyActiveTimer <= 0)
            {
                // This branch runs only when the faction has no focus target. With a focus target
                // set, normal targeting below takes over even during a rally.
                if (Me.Faction?.FocusTarget == null)
                {
                    var closest = _world.GetClosestInWorldPoint(GetRallyPosition());
                    if (Me as Actor != null)
                    {
                        Point2 dest;
                        Me.World.Reservations[(int)GetReservationType()].GetReservationPosition(out dest, Me as Actor,
                            new List<Point2>() {new Point2((int) closest.X, (int) closest.Z)},
                            _world.ReservationClosedList[Me.BehaviorGroup]);
                        SetDesiredPosition(dest);
                        Actor me = Me as Actor;
                        // A found path makes the actor walk to its reserved rally tile with no
                        // heal target. If no path is found, it falls through to base targeting.
                        if (w.PathFinder[Me.BehaviorGroup].CreatePath(out path, me.CanTravel, me, me.GridPosition, dest,
                            100, true, true, true, x => x == dest))
                        {
                            return null;
                        }
                    }
                }
            }
            return base.GetTarget(w, aggroPoint, reusePathForSameTarget, out path);
        }

        protected override void Aggro(GameplayEntity target)
        {
            // Re-checked here because the target may have been healed since it was chosen.
            if (target == null || !Buildable.NeedsHeal(Me, target))
            {
                return;
            }

            base.Aggro(target);
        }

        protected override void UseWeapon(GameplayEntity target)
        {
            if (!(target is Buildable) || !Buildable.NeedsHeal(Me, target))
            {
                return;
            }

            // OnHeal fires only if the target is not already under the Healing effect, not on
            // every use while that effect is present.
            if (!(target as Buildable).Effects.HasEffect(DataSet.Active.Healing))
            {
                Me.ExecuteEvent(EventType.OnHeal, (Entity)null);
            }
            base.UseWeapon(target);
        }
    }
}

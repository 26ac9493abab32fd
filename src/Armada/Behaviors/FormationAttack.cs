/*
 * Formation that only activates with a visible target. Evaluate picks the first non-commander,
 * then commander, within aggro range of the aggro point, stores it in Target and refreshes the
 * formation destination; Execute fires when the target is within attack range, then moves as
 * Formation does.
 */
using System.Collections.Generic;
using ArmadaData;

namespace Armada.Behaviors
{
    public class FormationAttack : Formation
    {
        public override bool Evaluate(World w)
        {
            //if we're already en route to our rally point, don't retarget
            if (IgnoreDuringRally() || Me.Team == null)
            {
                return false;
            }

            var aggroPoint = GetAggroPoint();
            var aggroRange = GetAggroRange();

            var targetTypes = new List<List<GameplayEntity>>
            {
                Me.Team.VisibleTargets[(int)Team.TargetClass.NonCommanders],
                Me.Team.VisibleTargets[(int)Team.TargetClass.Commander]
            };

            var target = GetTarget(w, Buildable.GetClosestToPositionWithinRangeOfEntity, Buildable.EntitiesValidTarget, Me, aggroPoint,
                aggroRange, targetTypes);
            if (target == null)
            {
                return false;
            }

            Target.Set(target);
            // Formation's result is ignored, so the behavior stays active whenever a target
            // exists, even after reaching its cell.
            base.Evaluate(w);
            return true;
        }

        public override void Execute(FInt dt)
        {
            var attackRange = GetAttackRange(Target.Get(_world));
            var inRange = GameUtils.IsWithinGridCircle(Me, Target.Get(_world), attackRange);

            if (inRange)
            {
                UseWeapon(Target.Get(_world));
            }

            // Formation movement runs every tick, so the unit keeps its formation cell while
            // firing.
            base.Execute(dt);
        }
    }
}

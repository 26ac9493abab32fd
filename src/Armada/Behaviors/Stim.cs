using System.Collections.Generic;
using ArmadaData;

namespace Armada.Behaviors
{
    /// <summary>
    /// Stimming reuses the attack targeting and weapon flow, like Heal, but picks allied buildables
    /// that can take the stim effect (Buildable.CanStim). The weapon applies the effect.
    /// </summary>
    public class Stim : Attack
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
            get { return Buildable.CanStim; }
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

            return GetTarget(_world, method, Buildable.CanStim, Me, aggroPoint, aggroRange, GetTargetTypes());
        }

        protected override void Aggro(GameplayEntity target)
        {
            // A target that can no longer be stimmed is not locked onto.
            if (target == null || !Buildable.CanStim(Me, target))
            {
                return;
            }

            base.Aggro(target);
        }

        protected override void UseWeapon(GameplayEntity target)
        {
            if (!(target is Buildable) || !Buildable.CanStim(Me, target))
            {
                return;
            }

            base.UseWeapon(target);
        }
    }
}

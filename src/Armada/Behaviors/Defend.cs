/*
 * Attack variant that only engages from inside its home structure. Evaluate requires the unit to
 * stand on one of the home's tiles, and the target search uses the weapon's attack range around
 * the aggro point, covering non-commanders then commanders but not cloaked units.
 */
using System.Collections.Generic;
using ArmadaData;

namespace Armada.Behaviors
{
    public class Defend : Attack
    {
        /// <summary>
        /// Returns null with no path when the unit is not operational, has no weapon, or is
        /// mid-cast with a weapon that disallows retargeting; passing null to GetAttackRange means
        /// the movement-blocking special case never applies.
        /// </summary>
        public override GameplayEntity GetTarget(World w, FPoint aggroPoint, bool reusePathForSameTarget, out List<Point2> path)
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
            if (weapon.CastTimer > 0 && !weapon.GetData().AllowRetarget)
            {
                return null;
            }

            var targetTypes = new List<List<GameplayEntity>>
            {
                Me.Team.VisibleTargets[(int) Team.TargetClass.NonCommanders],
                Me.Team.VisibleTargets[(int) Team.TargetClass.Commander]
            };


            //don't defend against cloaked units, even if you're a detector, because you're defending a fixed point

            return GetTarget(_world, Buildable.GetClosestToPositionWithinRangeOfEntity, Buildable.EntitiesValidTarget, Me, aggroPoint,
                GetAttackRange(null), targetTypes);
        }

        public override bool Evaluate(World w)
        {
            var homeFound = false;
            var home = (Me as Actor).Home.Get(Me.World) as Structure;

            if (home == null)
            {
                return false;
            }

            // Tiles are offsets from the structure's grid position.
            foreach (var point in home.GetData().Tiles)
            {
                if (Me.GridPosition == point + home.GridPosition)
                {
                    homeFound = true;
                    break;
                }
            }

            if (!homeFound)
            {
                return false;
            }

            return base.Evaluate(w);
        }
    }
}

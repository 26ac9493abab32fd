/*
 * IdleMenu always evaluates true. Each tick it calls TransitionPosture with siege and cloak false
 * and flying true. If the entity is an actor, it turns off flight physics and follows Path toward
 * DesiredPosition.
 */
using ArmadaData;

namespace Armada.Behaviors
{
    public class IdleMenu : Behavior
    {
        private FInt _fidgetTimer = -1;
        private FInt _fidgetCooldownTimePerUnit = 2;
        private FInt _fidgetCooldownVariancePerUnit = 2;

        public override bool Evaluate(World w)
        {
            return true;
        }

        public override void Execute(FInt dt)
        {
            Me.TransitionPosture(PostureType.SIEGE, false);
            Me.TransitionPosture(PostureType.FLYING, true);
            Me.TransitionPosture(PostureType.CLOAK, false);

            //Move to position
            if (Me as Actor != null)
            {
                (Me as Actor).IgnoreFlightPhysics = true;
                // DestinationTolerance from the behavior data sets how close counts as arrived.
                FollowPath(ref Path, DesiredPosition, Data.DestinationTolerance);
            }
        }
    }
}

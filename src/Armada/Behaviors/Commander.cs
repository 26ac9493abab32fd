/*
 * Drives the entity from its faction's input controller, passing the desired thrust to SetThrust
 * each tick, and marks destination positions as invalid.
 */
using ArmadaData;

namespace Armada.Behaviors
{
    public class Commander : Behavior
    {
        public override bool IsDestinationPositionValid => false;

        public override bool Evaluate(World w)
        {
            return true;
        }

        public override void Execute(FInt dt)
        {
            var input = Me.Faction.FactionInputController.GetInput();
            SetThrust(input.DesiredThrust.ToVector());
        }
    }
}

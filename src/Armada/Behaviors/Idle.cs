/*
 * Idle is the fallback behavior: Evaluate always returns true. Each tick, an actor holds a
 * reservation on its current tile, stops thrusting and calls TransitionPosture for siege, flying,
 * cloak and buried. Cloak is passed TeamIndex != -1 and the other three true. It then salutes.
 */
using ArmadaData;

namespace Armada.Behaviors
{
    public class Idle : Behavior
    {
        public override bool IsDestinationPositionValid
        {
            get { return false; }
        }

        private FInt _salutationTimer = 0;


        public override bool Evaluate(World w)
        {
            return true;
        }

        public override void Execute(FInt dt)
        {
            if (Me as Actor != null)
            {
                _world.Reservations[(int)GetReservationType()].AttemptToReserve(Me as Actor, Me.GridPosition);
            }

            SetThrust(FPoint.Zero);

            Me.TransitionPosture(PostureType.SIEGE, true);
            Me.TransitionPosture(PostureType.FLYING, true);
            Me.TransitionPosture(PostureType.CLOAK, Me.TeamIndex != -1);
            Me.TransitionPosture(PostureType.BURIED, true);

            Salute();
        }

        private World.ReservationType GetReservationType()
        {
            // Flying-capable entities reserve from the air reservation table and all others from
            // the ground table, so air and ground units don't compete for the same tile.
            if (Me.IsFlyingCapable())
            {
                return World.ReservationType.Air;
            }
            return World.ReservationType.Ground;
        }
    }
}

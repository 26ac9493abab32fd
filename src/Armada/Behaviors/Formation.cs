/*
 * Moves an actor to a reserved formation cell near either its home entity or its rally position,
 * and keeps it there. Evaluate decides whether a new destination is needed, reserves a cell near
 * the target point, builds a path, and stays active while the actor is farther than the data
 * tolerance from that cell. Execute re-reserves the cell, sets travel postures and follows the
 * path.
 */
using System.Collections.Generic;
using System.Linq;
using ArmadaData;

namespace Armada.Behaviors
{
    public class Formation : Behavior
    {
        public override bool Evaluate(World w)
        {
            var myUnit = Me as Actor;
            if (myUnit == null)
            {
                return false;
            }
            var myData = Data as BehaviorDataFormation;
            // With TargetHome, RallyPositionChanged is set whenever the actor is off its home's
            // grid cell, which forces the destination recompute below.
            if (myData.TargetHome)
            {
                if (myUnit.Home.Get(myUnit.World) != null)
                {
                    myUnit.RallyPositionChanged = (myUnit.Home.Get(myUnit.World) as GameplayEntity).GridPosition !=
                                                  myUnit.GridPosition;
                }
                else
                {
                    return false;
                }
            }

            //if my home rallied, or I want to teleport back to my home position if it's not occupied
            if (!(Me is Actor) || (Me as Actor).RallyPositionChanged ||
                !myData.TargetHome ||
                (Me as Actor).Reserved != Me.GridPosition ||
                !Me.World.Reservations[(int)GetReservationType()].CanReserve(Me.GridPosition, Me as Actor))
            {
                // Recomputed when the rally moved, when not following home, when the reserved cell
                // is not the current one, or when the current cell can no longer be reserved.
                Point2 dest;
                FPoint rallyPos = myUnit.WorldPosition;
                if (myData.TargetHome)
                {
                    if (myUnit.Home.Get(myUnit.World) != null)
                    {
                        rallyPos = FPoint.Create((myUnit.Home.Get(myUnit.World) as GameplayEntity).WorldPosition.X, 0, 
                            (myUnit.Home.Get(myUnit.World) as GameplayEntity).WorldPosition.Z);
                    }
                    else
                    {
                        rallyPos = FPoint.Create(myUnit.HomePosition.X + FIntConst.OneHalf, 0, myUnit.HomePosition.Z + FIntConst.OneHalf);
                    }
                }
                else
                {
                    rallyPos = GetRallyPosition();
                }
                // Clamps the point into the world, then the reservation system picks a cell near
                // it using the behavior group's closed list.
                rallyPos = _world.GetClosestInWorldPoint(rallyPos);
                Me.World.Reservations[(int)GetReservationType()].GetReservationPosition(out dest,
                    Me as Actor, new List<Point2>
                    {
                        new Point2((int)rallyPos.X, (int)rallyPos.Z)
                    }, _world.ReservationClosedList[Me.BehaviorGroup]);
                SetDesiredPosition(dest);
                // Path holds its destination first, so a path already ending at dest is kept; a
                // failed path search deactivates the behavior.
                if (Path == null || Path.Count == 0 || Path.First() != dest)
                {
                    if (!w.PathFinder[Me.BehaviorGroup].CreatePath(out Path, myUnit.CanTravel, myUnit, myUnit.GridPosition, dest, 100,
                        true, true, true, x => x == dest))
                    {
                        return false;
                        
                    }
                }
            }

            // Salute's result is ignored here.
            if (Me.GetData().TurnSpeed >= 0)
            {
                Salute();
            }
            // Active until within the data tolerance of the destination.
            return (DesiredPosition - Me.WorldPosition).LengthXZ() > (FInt)Data.DestinationTolerance;
        }

        public override void Execute(FInt dt)
        {
            (Me as Actor).IgnoreFlightPhysics = true;
            // The destination cell is re-reserved every tick.
            _world.Reservations[(int)GetReservationType()].AttemptToReserve(Me as Actor, new Point2((int)DesiredPosition.X, (int)DesiredPosition.Z));
            Me.TransitionPosture(PostureType.CLOAK, true);
            Me.TransitionPosture(PostureType.SIEGE, false);
            Me.TransitionPosture(PostureType.FLYING, true);
            Me.TransitionPosture(PostureType.BURIED, true);
            FollowPath(ref Path, DesiredPosition, (FInt)Data.DestinationTolerance);
        }

        /// <summary>
        /// Chooses by flight capability alone, unlike base Behavior's version, which also forces
        /// ground for MustLand weapons; calls in this class use this one.
        /// </summary>
        protected World.ReservationType GetReservationType()
        {
            return Me.IsFlyingCapable() ? World.ReservationType.Air : World.ReservationType.Ground;
        }
    }
}

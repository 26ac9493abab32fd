/*
 * Scatter moves an actor to a random nearby tile. Evaluate always returns false.
 */
using ArmadaData;

namespace Armada.Behaviors
{
    public class Scatter : Behavior
    {
        public override bool Evaluate(World w)
        {
            return false;
        }

        public override void Execute(FInt dt)
        {
            // A new destination is chosen only once the current path is used up.
            if (Path.Count == 0)
            {
                var data = this.Data as BehaviorDataScatter;
                Point2 pos = Me.GridPosition;
                // Random walk of LeashLength steps from the actor's tile, one cardinal step each.
                // A step out of the world or not travelable is skipped but still used up, so the
                // goal lies within LeashLength tiles by Manhattan distance.
                for (int j = 0; j < data.LeashLength; j++)
                {
                    int val = Me.World.BehaviorRandom[Me.BehaviorGroup].Next(4);
                    Point2 temp = pos;
                    switch (val)
                    {
                        default:
                            temp.X++;
                            break;
                        case 1:
                            temp.Z++;
                            break;
                        case 2:
                            temp.X--;
                            break;
                        case 3:
                            temp.Z--;
                            break;
                    }
                    if (Me.World.IsInWorld(temp) && (Me as Actor).CanTravel(pos, temp))
                    {
                        pos = temp;
                    }
                }
                
                // LeashLength is also passed to CreatePath, and the goal test accepts only the
                // exact chosen tile.
                _world.PathFinder[Me.BehaviorGroup].CreatePath(out Path,
                    (Me as Actor).CanTravel, Me as Actor, Me.GridPosition, pos, data.LeashLength, true, true, true, 
                    x => x == pos);
                SetDesiredPosition(pos);
            }

            FollowPath(ref Path, DesiredPosition,Data.DestinationTolerance);
        }
    }
}

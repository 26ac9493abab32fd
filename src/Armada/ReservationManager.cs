/*
 * Keeps one claim per grid tile so that actors settle on separate tiles. AttemptToReserve records
 * a claim only when CanReserve allows it. CanReserve checks world bounds, air blocking, ground
 * traversal and contest rules. The GetReservationPosition overloads run a capped breadth-first
 * search outward from goal tiles and return the first tile that can be reserved. Nothing here
 * clears claims; a stale entry counts as free once its actor is gone or has reserved another tile.
 */
using System;
using System.Collections.Generic;
using ArmadaData;
using Armada.Utils;

namespace Armada
{
    public class ReservationManager
    {
        private World _world;
        
        /// <summary>
        /// Indexed [X, Z] and sized to the world; an entry with a null User is free.
        /// </summary>
        private Reservation[,] _reserved;

        private bool _checkCollision = true;

        public struct Reservation
        {
            public Actor User;
            public int DistanceSquaredFromGoal;
        }

        public ReservationManager( World world, bool checkCollision ) 
        {
            _world = world;
            _reserved = new Reservation[ _world.Dimensions.X, _world.Dimensions.Z ];
            _checkCollision = checkCollision;
        }

        /// <summary>
        /// Actors with PlayerIndex -1 never reserve. The stored distance runs from pos to the
        /// user's current tile.
        /// </summary>
        public void AttemptToReserve( Actor user, Point2 pos )
        {
            if( user.PlayerIndex == -1 )
            {
                return;
            }

            int distanceSquaredFromGoal = FInt.Ceiling( (FInt)Point2.TileDistanceSquared( pos, user.GridPosition ) );
            if( CanReserve( pos, user, distanceSquaredFromGoal ) )
            {
                // Both the actor and the grid record the claim; CanReserve treats it as live only
                // while the two agree.
                user.Reserved = pos;

                _reserved[ pos.X, pos.Z ].User = user;
                _reserved[ pos.X, pos.Z ].DistanceSquaredFromGoal = distanceSquaredFromGoal;
            }
        }

        public bool CanReserve( Point2 pos, Actor user )
        {
            return CanReserve( pos, user, FInt.Ceiling( (FInt)Point2.TileDistanceSquared( pos, user.GridPosition ) ) );
        }

        public bool CanReserve( Point2 pos, Actor user, int myDistanceSquaredFromGoal )
        {
            if( !_world.IsInWorld( pos ) )
            {
                return false;
            }

            Reservation reservation = _reserved[ pos.X, pos.Z ];

            // Tiles under a structure whose data blocks air are refused to flying actors, even
            // when collision checks are off.
            if (user.IsFlying())
            {
                Structure structure = _world.GetStructure(pos);

                if (structure != null && structure.GetData().BlockAir)
                {
                    return false;
                }
            }

            // With _checkCollision false, ground traversability is ignored.
            if( _checkCollision && !_world.CanTraverseGround( pos ) )
            {
                return false;
            }

            if( reservation.User == null )
            {
                return true;
            }

            if( reservation.User == user)
            {
                return true;
            }

            // A claim held by an actor that is being removed, is dead, or has since reserved
            // another tile can be taken over.
            if( reservation.User.IsRemoving() || !reservation.User.Alive )
            {
                return true;
            }

            if( reservation.User.Reserved != pos )
            {
                return true;
            }

            // When both claimants are within squared distance 64 (8 tiles) and on one team, higher
            // FormationPriority wins. Example: holder 1, newcomer 2, so the newcomer takes the
            // tile; equal priorities keep the holder.
            if ( reservation.DistanceSquaredFromGoal <= 64 && myDistanceSquaredFromGoal <= 64 && reservation.User.TeamIndex == user.TeamIndex )
            {
                if (reservation.User.GetData().FormationPriority < user.GetData().FormationPriority )
                {
                    return true;
                }
                return false;
            }

            // Otherwise the claimant nearer its goal wins, and an equal distance keeps the current
            // holder.
            if ( myDistanceSquaredFromGoal < reservation.DistanceSquaredFromGoal )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Searches outward from every closeTo tile, with closeTo[0] as the reference target, for
        /// at most 1000 dequeues. It only finds a tile and reserves nothing. On failure,
        /// reservationPos stays closeTo[0].
        /// </summary>
        public bool GetReservationPosition( out Point2 reservationPos, Actor user, List<Point2> closeTo, IterationArray reservationClosedList, int maxRangeSq = -1 )
        {
            Point2 targetPos = closeTo[ 0 ];
            reservationPos = targetPos;
            reservationClosedList.Reset();

            Queue<Point2> frontier = new Queue<Point2>();

            foreach( Point2 search in closeTo )
            {
                frontier.Enqueue( search );
            }

            for( int i = 0; i < 1000; ++i )
            {
                if( frontier.Count == 0 )
                {
                    return false;
                }

                Point2 current = frontier.Dequeue();
                // Squared Manhattan distance from the user's tile; for example dx 2 and dz 1 give
                // 9.
                int currentDistanceSquaredFromGoal = (int) Math.Pow( Math.Abs( current.X - user.GridPosition.X ) + Math.Abs( current.Z - user.GridPosition.Z ), 2 );
                
                if( CanReserve( current, user, currentDistanceSquaredFromGoal ) )
                {
                    reservationPos = current;
                    return true;
                }

                // Tiles are closed when dequeued, not when enqueued, so a tile can sit in the
                // queue more than once before it is expanded.
                reservationClosedList.Set( current.X, current.Z );

                for( int direction = 0; direction < 4; ++direction )
                {
                    Point2 next = current;

                    // Chooses which neighbours are queued first: Z neighbours when the tile is
                    // farther from the target along X, X neighbours otherwise.
                    if( Math.Abs(current.X - targetPos.X) > Math.Abs(current.Z - targetPos.Z))
                    {
                        switch (direction)
                        {
                            case 0: next.Z += 1; break;
                            case 1: next.Z -= 1; break;
                            case 2: next.X += 1; break;
                            case 3: next.X -= 1; break;
                        }
                    }
                    else
                    {
                        switch (direction)
                        {
                            case 0: next.X += 1; break;
                            case 1: next.X -= 1; break;
                            case 2: next.Z += 1; break;
                            case 3: next.Z -= 1; break;
                        }
                    }

                    if ( _world.IsInWorld(next) && user.CanTravel( current, next ) && !reservationClosedList.IsSet( next.X, next.Z ))
                    {
                        // Keeps only tiles within squared Euclidean distance maxRangeSq of some
                        // closeTo tile. Example with maxRangeSq 4: offset (2,0) is kept and (2,1),
                        // at 5, is dropped.
                        if (maxRangeSq >= 0)
                        {
                            foreach (Point2 search in closeTo)
                            {
                                int xDist = next.X - search.X;
                                int zDist = next.Z - search.Z;

                                if (xDist*xDist + zDist*zDist <= maxRangeSq)
                                {
                                    frontier.Enqueue(next);
                                    break;
                                }
                            }
                        }
                        else
                        {
                            frontier.Enqueue(next);
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same search, but from one Buildable's tile, with distances from
        /// target.TileDistanceSquaredTo and an unsquared maxRange checked by IsWithinGridCircle.
        /// </summary>
        public bool GetReservationPosition( out Point2 reservationPos, Actor user, Buildable target, IterationArray reservationClosedList, int maxRange = -1 )
        {
            Point2 targetPos = target.GridPosition;
            reservationPos = targetPos;

            reservationClosedList.Reset();

            Queue<Point2> frontier = new Queue<Point2>();
            frontier.Enqueue( target.GridPosition );

            for( int i = 0; i < 1000; ++i )
            {
                if( frontier.Count == 0 )
                {
                    return false;
                }

                Point2 current = frontier.Dequeue();
                int currentDistanceSquaredFromGoal = target.TileDistanceSquaredTo( current );

                if( CanReserve( current, user, currentDistanceSquaredFromGoal ) )
                {
                    reservationPos = current;
                    return true;
                }

                reservationClosedList.Set( current.X, current.Z );

                for( int direction = 0; direction < 4; ++direction )
                {
                    Point2 next = current;
                    if(Math.Abs(current.X - targetPos.X) > Math.Abs(current.Z - targetPos.Z))
                    {
                        switch(direction)
                        {
                            case 0: next.Z += 1; break;
                            case 1: next.Z -= 1; break;
                            case 2: next.X += 1; break;
                            case 3: next.X -= 1; break;

                            default:
                                break;
                        }
                    }
                    else
                    {
                        switch(direction)
                        {
                            case 0: next.X += 1; break;
                            case 1: next.X -= 1; break;
                            case 2: next.Z += 1; break;
                            case 3: next.Z -= 1; break;
                            default:
                                break;
                        }
                    }

                    if( _world.IsInWorld( next ) && user.CanTravel( current, next ) && !reservationClosedList.IsSet( next.X, next.Z ) )
                    {
                        if( maxRange < 0 || GameUtils.IsWithinGridCircle( next, target, maxRange ) )
                        {
                            frontier.Enqueue( next );
                        }
                    }
                }
            }

            return false;
        }
    }
}

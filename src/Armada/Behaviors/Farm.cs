/*
 * Makes a worker wander among its home structure's tiles and, on a timer, play a feed animation
 * and spawn a wheat mineral beside the neighboring HQ. Evaluate prepares state, caches the HQ and
 * stays active while a home exists; Execute advances both timers only while the worker is at its
 * destination, picks random tiles to path to, and always finishes by calling FollowPath unless it
 * salutes or feeds.
 */
using ArmadaData;

namespace Armada.Behaviors
{
    public class Farm : Behavior
    {
        /// <summary>
        /// Seconds between new wander tiles and between feed cycles; timers count down only while
        /// the unit has arrived.
        /// </summary>
        private const float wanderPauseTime = 2f;
        private const float feedInterval = 16f;

        public FInt WanderTimer;
        public FInt FeedTimer;

        private Structure hq;

        /// <summary>
        /// Lets Evaluate reset Path and DesiredPosition once, on first evaluation.
        /// </summary>
        private bool _initialized;
        public override bool OverrideIdleAnimation => true;

        public override bool Evaluate(World w)
        {
            if (!_initialized)
            {
                Path = new System.Collections.Generic.List<Point2>();
                DesiredPosition = Me.WorldPosition;
                _initialized = true;
            }
            var home = (Me as Actor).Home.Get<Structure>(Me.World);
            if (home == null)
            {
                Path.Clear();
                return false;
            }

            var mineral = _world.GetMineral(home.GridPosition);
            // A missing or depleted mineral at the home clears the path but keeps the behavior
            // active.
            if (mineral == null || mineral.Minerals <= 0)
            {
                Path.Clear();
                return true;
            }

            // The neighboring HQ is looked up once and cached; wheat is only spawned when one was
            // found.
            if (hq == null && home != null)
            {
                hq = home.GetNeighboringHQ();
            }

            return true;
        }

        public override void Execute(FInt dt)
        {
            // Saluting preempts movement and timers for this tick.
            if (Salute())
            {
                return;
            }

            var desiredReached = (Me.WorldPosition - DesiredPosition).LengthXZ() <= (FInt) Data.DestinationTolerance;

            var home = (Me as Actor).Home.Get<Structure>(Me.World);
            // The data speed multiplier applies only while overlapping the home; elsewhere speed
            // is normal and an empty path counts as arrived, so the timers can run.
            if (home != null && home.IsColliding(Me))
            {
                SpeedMultiplier = (FInt) Data.SpeedMultiplier;
            }
            else
            {
                SpeedMultiplier = 1;
                if (Path.Count == 0)
                {
                    desiredReached = true;
                }
            }

            if (desiredReached && home != null)
            {
                WanderTimer -= dt;
                FeedTimer -= dt;

                if (WanderTimer <= 0)
                {
                    WanderTimer = (FInt) wanderPauseTime;

                    // Draws from the world's per-behavior-group random generator; the tile is an
                    // offset from the home's grid position.
                    var tileIndex = Me.World.BehaviorRandom[Me.BehaviorGroup].Next(home.GetData().Tiles.Count);
                    var dest = home.GridPosition + home.GetData().Tiles[tileIndex];

                    // Path search limited to 100, with the chosen tile as the only accepted goal.
                    Me.World.PathFinder[Me.BehaviorGroup].CreatePath(out Path, (Me as Actor).CanTravel, Me as Actor,
                        Me.GridPosition, dest, 100, true, true, true, x => x == dest);
                    SetDesiredPosition(new Point2(dest.X, dest.Z));
                }

                if (hq != null && FeedTimer <= 0)
                {
                    FeedTimer = (FInt) feedInterval;
                    Me.PlayAnimation("feed");
                    // Zeroing WanderTimer makes the next arrived tick pick a tile at once;
                    // returning skips FollowPath this tick.
                    WanderTimer = 0;
                    SpawnWheatAtHQ();
                    return;
                }
                else
                {
                    var mineral = _world.GetMineral(home.GridPosition);
                    if (mineral == null || mineral.Minerals <= 0)
                    {
                        Me.PlayAnimation("idle");
                    }
                    else
                    {
                        Me.PlayAnimation("farmidle");
                    }
                }
            }

            FollowPath(ref Path, DesiredPosition, (FInt) Data.DestinationTolerance);
        }

        private void SpawnWheatAtHQ()
        {
            var home = (Me as Actor).Home.Get<Structure>(Me.World);
            if (hq == null || home == null)
            {
                return;
            }

            // diff points from home to HQ, so the spawn point lies one unit from the HQ on the
            // side facing home.
            var diff = hq.WorldPosition - home.WorldPosition;
            diff.Normalize();
            var angle = FInt.Atan2(diff.Z, diff.X);
            // Quantizes the direction into one of eight sectors for the sprite direction index:
            // angle/(2π)*8 is shifted by 8 to stay positive before rounding and mod 8. Example:
            // angle π/2 gives 2+8=10, then 2; angle -π/2 gives -2+8=6.
            var cosAngle = (int)System.Math.Round(((float)angle / (2f * (float)System.Math.PI) * (8f) + 8f)) % 8;
            var spawnDiff = hq.WorldPosition + diff * (-1);

            var wheat = new PhysicsMineral();
            wheat.OnCreateGhost(Me.World, MineralData.GetData("wheat"), spawnDiff);

            foreach (var animatedSprite in wheat.Sprites)
            {
                animatedSprite.PlayAnimation("idle", cosAngle);
            }

            wheat.Spawn();
        }
    }
}

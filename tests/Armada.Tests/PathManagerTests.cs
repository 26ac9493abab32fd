using System.Collections.Generic;
using ArmadaData;
using Xunit;

namespace Armada.Tests
{
    public class PathManagerTests
    {
        /// <summary>
        /// A 10 by 10 world with a wall on x = 5 from z = 0 up. A tile with no terrain blocks once
        /// its collision is updated.
        /// </summary>
        private static World CreateWorldWithWall(int wallLength)
        {
            World world = new World();
            world.SetDimensions(new Point2(10, 10));
            for (int z = 0; z < wallLength; z++)
            {
                world.UpdateCollision(new Point2(5, z));
            }
            return world;
        }

        [Fact]
        public void PathGoesAroundAnObstacle()
        {
            World world = CreateWorldWithWall(9);
            Point2 start = new Point2(2, 2);
            Point2 end = new Point2(8, 2);

            List<Point2> path;
            bool found = world.PathFinder[0].CreatePath(out path, world.CanTravelGround, null, start, end, 100,
                useOccupancy: false, throughBuildables: true, throughActors: true, pathSuccessFn: p => p == end);

            Assert.True(found);
            Assert.Equal(end, path[0]);
            Assert.Contains(new Point2(5, 9), path);
            // Stored goal first: walking from the back, every step is one tile onto open ground.
            Point2 previous = start;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                Assert.Equal(1, (path[i] - previous).LengthSquared());
                Assert.True(world.CanTraverseGround(path[i]));
                previous = path[i];
            }
            // The shortest way round: 7 up to the gap row, 6 across, 7 back down.
            Assert.Equal(20, path.Count);
        }

        [Fact]
        public void NoPathThroughAWall()
        {
            World world = CreateWorldWithWall(10);
            Point2 start = new Point2(2, 2);
            Point2 end = new Point2(8, 2);

            List<Point2> path;
            bool found = world.PathFinder[0].CreatePath(out path, world.CanTravelGround, null, start, end, 100,
                false, true, true, p => p == end);

            Assert.False(found);
            // World generation bridges the gap from the tile the search got closest to.
            Assert.Equal(new Point2(4, 2), path[0]);

            FInt distance;
            Assert.False(world.PathFinder[0].MeasurePath(out distance, world.CanTravelGround, null, start, end, 100,
                false, true, true, p => p == end));
            Assert.Equal((FInt)100, distance);
        }
    }
}

using System.Collections.Generic;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// A* over the tile grid in four directions, with fixed-point costs so every machine finds the
    /// same path. A step costs the pathing speed of the tile entered (terrain and operational
    /// structure). canTravel decides which steps are allowed; the search ends at the first tile
    /// that pathSuccessFn accepts, which need not be end. end only steers the search.
    /// - maxDistance caps the number of steps from start.
    /// - useOccupancy makes tiles that other actors stand on cost one step more, so paths go
    ///   round crowds where they can.
    /// - throughBuildables false keeps the path off tiles that hold a structure, and throughActors
    ///   false off tiles that hold another actor moving on the same layer (ground or air). A tile
    ///   that pathSuccessFn accepts may always be entered.
    /// Paths run goal first: path[0] is the tile reached and the last entry is the first step. The
    /// start tile is not in the path, so a search that starts on an accepted tile gives an empty
    /// path. A failed search gives the path to the tile it got closest to end.
    /// </summary>
    public class PathManager
    {
        public delegate bool CanTravelFn(Point2 from, Point2 to);

        public delegate bool PathSuccessFn(Point2 p);

        private class PathNode : FibonacciHeapNode
        {
            public Point2 Position;
            public int Search;
            public bool Closed;
            public FInt G;
            public int H;
            public int Steps;
            public PathNode From;
        }

        private static readonly Point2[] Directions = { new Point2(1, 0), new Point2(-1, 0), new Point2(0, 1), new Point2(0, -1) };

        private World _world;
        private PathNode[] _nodes;
        private Point2 _dimensions;
        private int _search;
        private FibonacciHeap _open = new FibonacciHeap();

        /// <summary>
        /// Step costs for in-game searches, valid while the stamp matches _costVersion.
        /// InvalidateCache moves the version on when a blocker appears or goes.
        /// </summary>
        private FInt[] _tileCost;
        private int[] _tileCostStamp;
        private int _costVersion = 1;

        public PathManager(World world)
        {
            _world = world;
        }

        public void InvalidateCache()
        {
            _costVersion++;
        }

        public bool CreatePath(out List<Point2> path, CanTravelFn canTravel, Actor actor, Point2 start, Point2 end, FInt maxDistance,
            bool useOccupancy, bool throughBuildables, bool throughActors, PathSuccessFn pathSuccessFn)
        {
            PathNode reached;
            PathNode closest;
            bool found = Search(out reached, out closest, canTravel, actor, start, end, maxDistance, useOccupancy, throughBuildables, throughActors, pathSuccessFn);

            path = new List<Point2>();
            for (PathNode node = found ? reached : closest; node != null && node.From != null; node = node.From)
            {
                path.Add(node.Position);
            }

            return found;
        }

        /// <summary>
        /// The cost of the path found, or maxDistance when there is none.
        /// </summary>
        public bool MeasurePath(out FInt distance, CanTravelFn canTravel, Actor actor, Point2 start, Point2 end, FInt maxDistance,
            bool useOccupancy, bool throughBuildables, bool throughActors, PathSuccessFn pathSuccessFn)
        {
            PathNode reached;
            PathNode closest;
            bool found = Search(out reached, out closest, canTravel, actor, start, end, maxDistance, useOccupancy, throughBuildables, throughActors, pathSuccessFn);
            distance = found ? reached.G : maxDistance;
            return found;
        }

        private bool Search(out PathNode reached, out PathNode closest, CanTravelFn canTravel, Actor actor, Point2 start, Point2 end,
            FInt maxDistance, bool useOccupancy, bool throughBuildables, bool throughActors, PathSuccessFn pathSuccessFn)
        {
            reached = null;
            closest = null;
            if (!_world.IsInWorld(start))
            {
                return false;
            }

            Prepare();
            int maxSteps = (int)maxDistance;
            _open.Clear();

            PathNode first = GetNode(start);
            first.G = FIntConst.Zero;
            first.H = Heuristic(start, end);
            first.Steps = 0;
            first.From = null;
            _open.Insert(first, (FInt)first.H);
            closest = first;

            while (!_open.IsEmpty)
            {
                PathNode current = (PathNode)_open.RemoveMin();
                current.Closed = true;

                if (pathSuccessFn(current.Position))
                {
                    reached = current;
                    return true;
                }

                if (current.H < closest.H || (current.H == closest.H && current.G < closest.G))
                {
                    closest = current;
                }

                if (current.Steps >= maxSteps)
                {
                    continue;
                }

                foreach (Point2 direction in Directions)
                {
                    Point2 next = current.Position + direction;
                    if (!_world.IsInWorld(next))
                    {
                        continue;
                    }

                    PathNode node = GetNode(next);
                    if (node.Closed || !canTravel(current.Position, next))
                    {
                        continue;
                    }

                    bool occupied = (useOccupancy || !throughActors) && IsOccupied(next, actor);
                    if (((!throughBuildables && _world.GetStructure(next) != null) || (!throughActors && occupied)) && !pathSuccessFn(next))
                    {
                        continue;
                    }

                    FInt g = current.G + StepCost(next, actor);
                    if (useOccupancy && occupied)
                    {
                        g += FIntConst.OneF;
                    }

                    if (node.From == null && node != first)
                    {
                        node.G = g;
                        node.H = Heuristic(next, end);
                        node.Steps = current.Steps + 1;
                        node.From = current;
                        _open.Insert(node, g + node.H);
                    }
                    else if (g < node.G)
                    {
                        node.G = g;
                        node.Steps = current.Steps + 1;
                        node.From = current;
                        _open.DecreaseKey(node, g + node.H);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Starts a new search; nodes from earlier searches are reset when first touched.
        /// </summary>
        private void Prepare()
        {
            if (_nodes == null || _dimensions != _world.Dimensions)
            {
                _dimensions = _world.Dimensions;
                _nodes = new PathNode[_dimensions.X * _dimensions.Z];
                _tileCost = new FInt[_nodes.Length];
                _tileCostStamp = new int[_nodes.Length];
                _search = 0;
            }
            _search++;
        }

        private PathNode GetNode(Point2 p)
        {
            int index = p.X + p.Z * _dimensions.X;
            PathNode node = _nodes[index];
            if (node == null)
            {
                node = new PathNode { Position = p };
                _nodes[index] = node;
            }

            if (node.Search != _search)
            {
                node.Search = _search;
                node.Closed = false;
                node.From = null;
            }

            return node;
        }

        private static int Heuristic(Point2 p, Point2 end)
        {
            return System.Math.Abs(p.X - end.X) + System.Math.Abs(p.Z - end.Z);
        }

        /// <summary>
        /// World generation (no actor) changes terrain between searches, so only in-game searches
        /// use the cache.
        /// </summary>
        private FInt StepCost(Point2 p, Actor actor)
        {
            if (_world.GetTerrainData(p.X, p.Z) == null)
            {
                return FIntConst.OneF;
            }

            if (actor == null)
            {
                return _world.GetPathingSpeed(p, actor);
            }

            int index = p.X + p.Z * _dimensions.X;
            if (_tileCostStamp[index] != _costVersion)
            {
                _tileCost[index] = _world.GetPathingSpeed(p, actor);
                _tileCostStamp[index] = _costVersion;
            }
            return _tileCost[index];
        }

        private bool IsOccupied(Point2 p, Actor actor)
        {
            foreach (Actor other in _world.GetActors(p))
            {
                if (other != actor && other.Alive && !other.IsRemoving() &&
                    (actor == null || other.IsFlyingCapable() == actor.IsFlyingCapable()))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

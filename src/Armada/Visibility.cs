using ArmadaData;

namespace Armada
{
    /// <summary>
    /// Line of sight between tiles. A tile is seen when it is no higher than the viewer's eye level
    /// and every tile on the straight line to it is no higher either and does not block vision
    /// (World.GetVisibility). The lines for offsets up to the given range are worked out once.
    /// </summary>
    public class Visibility
    {
        private World _world;
        private int _range;
        private Point2[][] _lines;

        public Visibility(World world, int range)
        {
            _world = world;
            _range = range;
            int size = 2 * range + 1;
            _lines = new Point2[size * size][];
            for (int dx = -range; dx <= range; dx++)
            {
                for (int dz = -range; dz <= range; dz++)
                {
                    _lines[(dx + range) * size + dz + range] = GetLine(dx, dz);
                }
            }
        }

        /// <summary>
        /// True when a viewer on from, with its eye at fromElevation, sees the tile to. The tile at
        /// to may itself block vision and still be seen.
        /// </summary>
        public bool CanSeeTile(Point2 from, Point2 to, int fromElevation)
        {
            if (!_world.IsInWorld(to) || _world.GetElevation(to) > fromElevation)
            {
                return false;
            }

            Point2 offset = to - from;
            Point2[] line;
            if (offset.X >= -_range && offset.X <= _range && offset.Z >= -_range && offset.Z <= _range)
            {
                line = _lines[(offset.X + _range) * (2 * _range + 1) + offset.Z + _range];
            }
            else
            {
                line = GetLine(offset.X, offset.Z);
            }

            foreach (Point2 step in line)
            {
                Point2 p = from + step;
                if (!_world.IsInWorld(p) || _world.GetElevation(p) > fromElevation || !_world.GetVisibility(p.X, p.Z))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The tiles strictly between (0,0) and (dx,dz) on a Bresenham line.
        /// </summary>
        private static Point2[] GetLine(int dx, int dz)
        {
            int adx = System.Math.Abs(dx);
            int adz = System.Math.Abs(dz);
            int sx = dx < 0 ? -1 : 1;
            int sz = dz < 0 ? -1 : 1;
            int steps = System.Math.Max(adx, adz);
            Point2[] line = new Point2[System.Math.Max(steps - 1, 0)];

            int x = 0;
            int z = 0;
            int err = adx - adz;
            for (int i = 0; i < line.Length; i++)
            {
                int e2 = 2 * err;
                if (e2 > -adz)
                {
                    err -= adz;
                    x += sx;
                }
                if (e2 < adx)
                {
                    err += adx;
                    z += sz;
                }
                line[i] = new Point2(x, z);
            }

            return line;
        }
    }
}

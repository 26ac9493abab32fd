using System.Collections.Generic;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// A tile-anchored position: setting the grid cell puts the entity at the centre of that tile
    /// on the ground, once a world gives the elevation. The owner keeps its own footprint on the
    /// world grid, so the body only follows its anchor tile.
    /// </summary>
    public class GridBody : IPositionComponent
    {
        private World _world;
        private FPoint _worldPosition;
        private Point2 _gridPosition;

        public GridBody(DrawableEntity owner)
        {
        }

        public void SetTiles(List<Point2> tiles)
        {
        }

        public void SetWorld(World w)
        {
            _world = w;
        }

        /// <summary>
        /// A loaded or lifted position keeps its height; the cell is the tile under it.
        /// </summary>
        public FPoint WorldPosition
        {
            get { return _worldPosition; }
            set
            {
                _worldPosition = value;
                _gridPosition = new Point2(FInt.Floor(value.X), FInt.Floor(value.Z));
            }
        }

        public Point2 GridPosition
        {
            get { return _gridPosition; }
            set
            {
                _gridPosition = value;
                FInt y = _world != null && _world.IsInWorld(value) ? (FInt)_world.GetElevation(value) : _worldPosition.Y;
                _worldPosition = new FPoint(value.X + FIntConst.OneHalf, y, value.Z + FIntConst.OneHalf);
            }
        }

        public FPoint DrawPosition
        {
            get { return _worldPosition; }
        }
    }
}

using System.Collections.Generic;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// A free position: the entity moves by world position and its grid cell is the tile under it.
    /// When the cell changes, an entity that is registered on the world grid is moved to its new
    /// tiles, and the owner is told through OnGridPositionChanged.
    /// </summary>
    public class PhysicsBody : IPositionComponent
    {
        private DrawableEntity _owner;
        private World _world;
        private FPoint _worldPosition;
        private Point2 _gridPosition;
        private List<Point2> _tiles = new List<Point2> { Point2.Zero };

        public PhysicsBody(DrawableEntity owner)
        {
            _owner = owner;
        }

        public void SetTiles(List<Point2> tiles)
        {
            _tiles = tiles;
        }

        public void SetWorld(World w)
        {
            _world = w;
        }

        public FPoint WorldPosition
        {
            get { return _worldPosition; }
            set
            {
                _worldPosition = value;
                SetCell(new Point2(FInt.Floor(value.X), FInt.Floor(value.Z)));
            }
        }

        /// <summary>
        /// Setting the cell moves the position by whole tiles, so its place within the tile and
        /// its height stay the same.
        /// </summary>
        public Point2 GridPosition
        {
            get { return _gridPosition; }
            set
            {
                _worldPosition = new FPoint(_worldPosition.X + (value.X - _gridPosition.X), _worldPosition.Y, _worldPosition.Z + (value.Z - _gridPosition.Z));
                SetCell(value);
            }
        }

        public FPoint DrawPosition
        {
            get { return _worldPosition; }
        }

        private void SetCell(Point2 cell)
        {
            if (cell == _gridPosition)
            {
                return;
            }

            // Only an entity already on the grid is moved; ghosts and entities not yet placed stay
            // off it.
            Point2 old = _gridPosition;
            bool registered = _world != null && _tiles.Count > 0 && _world.IsInWorld(old + _tiles[0]) &&
                _world.GetEntitiesAtGridPosition(old + _tiles[0]).Contains(_owner);

            if (registered)
            {
                foreach (Point2 tile in _tiles)
                {
                    _world.RemoveEntityAtGridPosition(old + tile, _owner);
                }
            }

            _gridPosition = cell;

            if (registered)
            {
                foreach (Point2 tile in _tiles)
                {
                    _world.SetEntityGridPosition(cell + tile, _owner);
                }
            }

            _owner.OnGridPositionChanged();
        }
    }
}

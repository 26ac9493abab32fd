/*
 * Contract for a component that exposes world, grid and read-only draw positions, footprint tiles
 * and a world reference.
 */
using System.Collections.Generic;
using ArmadaData;

namespace Armada
{
    public interface IPositionComponent
    {
        void SetTiles(List<Point2> tiles);

        FPoint WorldPosition { get; set; }

        Point2 GridPosition { get; set; }

        FPoint DrawPosition { get; }

        void SetWorld(World w);
    }
}

using ArmadaData;

namespace Armada.Utils
{
    /// <summary>
    /// The world's quad tree over fixed-point bounds (IFQuadObject). It is only created: nothing
    /// inserts into it or queries it, so it holds just its settings.
    /// </summary>
    public class FQuadTree<T> where T : IFQuadObject
    {
        private FPoint _minLeafSize;
        private int _maxObjectsPerLeaf;

        public FQuadTree(FPoint minLeafSize, int maxObjectsPerLeaf)
        {
            _minLeafSize = minLeafSize;
            _maxObjectsPerLeaf = maxObjectsPerLeaf;
        }
    }
}

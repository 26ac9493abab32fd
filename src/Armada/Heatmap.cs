/*
 * Stores per-cell danger values for a brain, looked up by grid position.
 */
using ArmadaData;

namespace Armada
{
    public class Heatmap
    {
        private Brain _brain;
        private FInt[][] _danger;
        private FInt[][] _distFromFriendlyMill;

        public void PostLoad(Brain brain)
        {
            _brain = brain;
        }
        /// <summary>
        /// Indexes by X first, then Z. A position outside the arrays throws
        /// IndexOutOfRangeException.
        /// </summary>
        public FInt GetDanger(Point2 pos)
        {
            return _danger[pos.X][pos.Z];
        }
    }
}

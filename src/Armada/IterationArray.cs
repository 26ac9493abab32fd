namespace Armada
{
    /// <summary>
    /// A closed set over the tile grid for searches that run again and again. Each cell keeps the
    /// iteration in which it was set, so Reset only moves the iteration on instead of clearing.
    /// </summary>
    public class IterationArray
    {
        private int[] _marks;
        private int _width;
        private int _iteration = 1;

        public IterationArray(int width, int depth)
        {
            _width = width;
            _marks = new int[width * depth];
        }

        public void Reset()
        {
            _iteration++;

            // On wrap-around old marks could match again, so the cells are cleared once.
            if (_iteration == int.MaxValue)
            {
                System.Array.Clear(_marks, 0, _marks.Length);
                _iteration = 1;
            }
        }

        public void Set(int x, int z)
        {
            _marks[x + z * _width] = _iteration;
        }

        public bool IsSet(int x, int z)
        {
            return _marks[x + z * _width] == _iteration;
        }
    }
}

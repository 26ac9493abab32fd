// Stand-in for NuclearWinter's Box: the four side widths of a padding or margin.
namespace NuclearWinter.UI
{
    public struct Box
    {
        public int Top;
        public int Right;
        public int Bottom;
        public int Left;

        public Box( int _iTop, int _iRight, int _iBottom, int _iLeft )
        {
            Top = _iTop;
            Right = _iRight;
            Bottom = _iBottom;
            Left = _iLeft;
        }

        public Box( int _iValue )
            : this( _iValue, _iValue, _iValue, _iValue )
        {
        }

        public int Horizontal { get { return Left + Right; } }
        public int Vertical { get { return Top + Bottom; } }
    }
}

// Stand-in for NuclearWinter's ScreenMode: a display resolution.
namespace NuclearWinter
{
    public class ScreenMode
    {
        public int Width { get; private set; }
        public int Height { get; private set; }

        public ScreenMode( int _iWidth, int _iHeight )
        {
            Width = _iWidth;
            Height = _iHeight;
        }

        public override string ToString()
        {
            return Width + "x" + Height;
        }
    }
}

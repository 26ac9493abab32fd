// Stand-in for NuclearWinter's AnchoredRect: a widget's place inside its parent, by anchored sides and size.
using Microsoft.Xna.Framework;

namespace NuclearWinter.UI
{
    /// <summary>
    /// A side left null is not anchored. On each axis: both sides set stretches between them, one
    /// side set places the size against that side, neither set centres the size.
    /// </summary>
    public class AnchoredRect
    {
        public int? Left;
        public int? Top;
        public int? Right;
        public int? Bottom;

        public int Width;
        public int Height;

        public AnchoredRect( int? _iLeft, int? _iTop, int? _iRight, int? _iBottom, int _iWidth, int _iHeight )
        {
            Left = _iLeft;
            Top = _iTop;
            Right = _iRight;
            Bottom = _iBottom;
            Width = _iWidth;
            Height = _iHeight;
        }

        public static AnchoredRect CreateFixed( int _iLeft, int _iTop, int _iWidth, int _iHeight )
        {
            return new AnchoredRect( _iLeft, _iTop, null, null, _iWidth, _iHeight );
        }

        public static AnchoredRect CreateFixed( Rectangle _rect )
        {
            return CreateFixed( _rect.X, _rect.Y, _rect.Width, _rect.Height );
        }

        public static AnchoredRect CreateFull( int _iLeft, int _iTop, int _iRight, int _iBottom )
        {
            return new AnchoredRect( _iLeft, _iTop, _iRight, _iBottom, 0, 0 );
        }

        public static AnchoredRect CreateFull( int _iValue )
        {
            return CreateFull( _iValue, _iValue, _iValue, _iValue );
        }

        public static AnchoredRect CreateFull()
        {
            return CreateFull( 0 );
        }

        public static AnchoredRect CreateLeftAnchored( int _iLeft, int _iTop, int _iBottom, int _iWidth )
        {
            return new AnchoredRect( _iLeft, _iTop, null, _iBottom, _iWidth, 0 );
        }

        public static AnchoredRect CreateRightAnchored( int _iRight, int _iTop, int _iBottom, int _iWidth )
        {
            return new AnchoredRect( null, _iTop, _iRight, _iBottom, _iWidth, 0 );
        }

        public static AnchoredRect CreateTopAnchored( int _iLeft, int _iTop, int _iRight, int _iHeight )
        {
            return new AnchoredRect( _iLeft, _iTop, _iRight, null, 0, _iHeight );
        }

        public static AnchoredRect CreateBottomAnchored( int _iLeft, int _iBottom, int _iRight, int _iHeight )
        {
            return new AnchoredRect( _iLeft, null, _iRight, _iBottom, 0, _iHeight );
        }

        public static AnchoredRect CreateTopLeftAnchored( int _iLeft, int _iTop, int _iWidth, int _iHeight )
        {
            return new AnchoredRect( _iLeft, _iTop, null, null, _iWidth, _iHeight );
        }

        public static AnchoredRect CreateTopRightAnchored( int _iRight, int _iTop, int _iWidth, int _iHeight )
        {
            return new AnchoredRect( null, _iTop, _iRight, null, _iWidth, _iHeight );
        }

        public static AnchoredRect CreateBottomLeftAnchored( int _iLeft, int _iBottom, int _iWidth, int _iHeight )
        {
            return new AnchoredRect( _iLeft, null, null, _iBottom, _iWidth, _iHeight );
        }

        public static AnchoredRect CreateBottomRightAnchored( int _iRight, int _iBottom, int _iWidth, int _iHeight )
        {
            return new AnchoredRect( null, null, _iRight, _iBottom, _iWidth, _iHeight );
        }

        public static AnchoredRect CreateCentered( int _iWidth, int _iHeight )
        {
            return new AnchoredRect( null, null, null, null, _iWidth, _iHeight );
        }

        public static AnchoredRect CreateTopCentered( int _iTop, int _iWidth, int _iHeight )
        {
            return new AnchoredRect( null, _iTop, null, null, _iWidth, _iHeight );
        }

        public static AnchoredRect CreateBottomCentered( int _iBottom, int _iWidth, int _iHeight )
        {
            return new AnchoredRect( null, null, null, _iBottom, _iWidth, _iHeight );
        }

        /// <summary>Resolves this rect inside a container rectangle.</summary>
        public Rectangle Resolve( Rectangle _container )
        {
            int x, w;
            if( Left.HasValue && Right.HasValue )
            {
                x = _container.X + Left.Value;
                w = _container.Width - Left.Value - Right.Value;
            }
            else if( Left.HasValue )
            {
                x = _container.X + Left.Value;
                w = Width;
            }
            else if( Right.HasValue )
            {
                w = Width;
                x = _container.Right - Right.Value - w;
            }
            else
            {
                w = Width;
                x = _container.Center.X - w / 2;
            }

            int y, h;
            if( Top.HasValue && Bottom.HasValue )
            {
                y = _container.Y + Top.Value;
                h = _container.Height - Top.Value - Bottom.Value;
            }
            else if( Top.HasValue )
            {
                y = _container.Y + Top.Value;
                h = Height;
            }
            else if( Bottom.HasValue )
            {
                h = Height;
                y = _container.Bottom - Bottom.Value - h;
            }
            else
            {
                h = Height;
                y = _container.Center.Y - h / 2;
            }

            return new Rectangle( x, y, w, h );
        }
    }
}

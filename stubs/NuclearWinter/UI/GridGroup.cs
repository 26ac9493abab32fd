// Stand-in for NuclearWinter's GridGroup: a group placing children in the cells of a fixed grid.
using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace NuclearWinter.UI
{
    public class GridGroup : Group
    {
        readonly int miColumns;
        readonly int miRows;
        readonly bool mbExpand;
        readonly int miSpacing;

        readonly Dictionary<Widget, Point> mCells = new Dictionary<Widget, Point>();

        /// <param name="_bExpand">Children fill their cell; otherwise they keep their natural size, centred in it.</param>
        public GridGroup( Screen _screen, int _iColumns, int _iRows, bool _bExpand = false, int _iSpacing = 0 )
            : base( _screen )
        {
            miColumns = _iColumns;
            miRows = _iRows;
            mbExpand = _bExpand;
            miSpacing = _iSpacing;
        }

        public void AddChildAt( Widget _widget, int _iColumn, int _iRow )
        {
            mCells[_widget] = new Point( _iColumn, _iRow );
            AddChild( _widget );
        }

        public override void RemoveChild( Widget _widget )
        {
            mCells.Remove( _widget );
            base.RemoveChild( _widget );
        }

        public override void Clear()
        {
            mCells.Clear();
            base.Clear();
        }

        protected override void LayoutChildren()
        {
            Rectangle inner = new Rectangle(
                LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top,
                LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical );

            int iCellWidth = miColumns > 0 ? ( inner.Width - miSpacing * ( miColumns - 1 ) ) / miColumns : 0;
            int iCellHeight = miRows > 0 ? ( inner.Height - miSpacing * ( miRows - 1 ) ) / miRows : 0;

            foreach( Widget child in mlChildren.ToArray() )
            {
                Point cell;
                if( !mCells.TryGetValue( child, out cell ) )
                {
                    child.DoLayout( inner );
                    continue;
                }

                Rectangle cellRect = new Rectangle(
                    inner.X + cell.X * ( iCellWidth + miSpacing ),
                    inner.Y + cell.Y * ( iCellHeight + miSpacing ),
                    iCellWidth, iCellHeight );

                if( !mbExpand )
                {
                    int iWidth = System.Math.Min( child.ContentWidth, iCellWidth );
                    int iHeight = System.Math.Min( child.ContentHeight, iCellHeight );
                    if( iWidth > 0 && iHeight > 0 )
                    {
                        cellRect = new Rectangle( cellRect.Center.X - iWidth / 2, cellRect.Center.Y - iHeight / 2, iWidth, iHeight );
                    }
                }
                child.DoLayout( cellRect );
            }
        }
    }
}

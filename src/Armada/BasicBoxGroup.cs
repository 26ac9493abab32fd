/*
 * Stacks child widgets in a single row or column. UpdateContentSize sums the children's sizes
 * along the orientation, takes the largest size across it, and adds padding plus spacing between
 * neighbours. LayoutChildren then gives each child its own content size along the axis and the
 * full padded size across it. It places the children from the padded top-left corner, advancing by
 * each size plus the spacing.
 */
using System;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;


namespace Armada
{
    public class BasicBoxGroup : NuclearWinter.UI.BoxGroup
    {

        public BasicBoxGroup(Screen _screen, Orientation _orientation, int _iSpacing, Anchor _contentAnchor = Anchor.Center)
            : base(_screen, _orientation, _iSpacing, _contentAnchor)
        {

        }


        /// <summary>
        /// For example, take a horizontal group with children 40, 60 and 30 wide and 20, 35 and 25
        /// tall, spacing 5, and padding totalling 10 on each axis. The width is 10 + 130 + 10 = 150
        /// and the height is 35 + 10 = 45. The base method runs only after these sizes are set.
        /// </summary>
        protected internal override void UpdateContentSize()
        {
            if ( this.mOrientation == Orientation.Horizontal )
            {
                this.ContentWidth = this.Padding.Horizontal;
                this.ContentHeight = 0;

                foreach( Widget child in this.mlChildren )
                {
                    this.ContentWidth += child.ContentWidth;
                    this.ContentHeight = Math.Max(this.ContentHeight, child.ContentHeight);
                }

                this.ContentHeight = this.ContentHeight + this.Padding.Vertical;

                // Spacing goes only between neighbours, so zero or one child adds none.
                if( this.mlChildren.Count > 1 )
                {
                    this.ContentWidth += this.miSpacing * (this.mlChildren.Count - 1);
                }

            } else
            {
                this.ContentHeight = this.Padding.Vertical;
                this.ContentWidth = 0;

                foreach( Widget child in this.mlChildren )
                {
                    this.ContentHeight += child.ContentHeight;
                    this.ContentWidth = Math.Max(this.ContentWidth, child.ContentWidth);
                }

                this.ContentWidth = this.ContentWidth + this.Padding.Horizontal;

                if( this.mlChildren.Count > 1 )
                {
                    this.ContentHeight += this.miSpacing * (this.mlChildren.Count - 1);
                }

            }

            base.UpdateContentSize();
        }


        /// <summary>
        /// Children are packed from the padded origin; the content anchor is not read here, so any
        /// leftover space stays at the far end.
        /// </summary>
        protected override void LayoutChildren()
        {

            int _iReducedWidth = this.LayoutRect.Width - this.Padding.Horizontal;
            int _iReducedHeight = this.LayoutRect.Height - this.Padding.Vertical;

            Point anchor = new Point( this.LayoutRect.X + this.Padding.Left, this.LayoutRect.Top + this.Padding.Top);

            foreach (Widget _child in this.mlChildren)
            {

                int axialSize = (this.mOrientation == Orientation.Horizontal) ? _child.ContentWidth : _child.ContentHeight;


                // Across the axis, each child gets the whole padded extent rather than its own
                // content size.
                _child.DoLayout( new Rectangle(
                    anchor.X,
                    anchor.Y,
                    (this.mOrientation == Orientation.Horizontal) ? axialSize : _iReducedWidth,
                    (this.mOrientation == Orientation.Horizontal) ? _iReducedHeight : axialSize ));

                switch (this.mOrientation)
                {
                    case Orientation.Horizontal:

                        // For example, children 40 and 60 wide with spacing 5 start at the padded
                        // x and at x + 45.
                        anchor.X += (axialSize + this.miSpacing);

                        break;

                    case Orientation.Vertical:

                        anchor.Y += (axialSize + this.miSpacing);

                        break;
                }
            }

        }
    }


}

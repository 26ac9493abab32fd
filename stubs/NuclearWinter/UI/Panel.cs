// Stand-in for NuclearWinter's Panel: a group with an optional frame texture, clipping and vertical scrolling.
using System;

using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    /// <summary>
    /// A group that draws an optional frame texture behind its children and can clip both drawing
    /// and hit tests to its layout rectangle. With scrolling on, it lays the children out shifted
    /// up by the scrollbar offset and sizes the scrollbar to the lowest child bottom. Show and Hide
    /// only set Visible and return a new Tween, and OnReveal and UpdateTweens do nothing.
    /// </summary>
    public class Panel : Group
    {
        /// <summary>Frame drawn behind the children; null for none.</summary>
        public Texture2D Texture;
        public Color Color = Color.White;

        public bool DoClipping;
        public bool EnableScrolling;

        /// <summary>When pushed as a popup, the panels below are hidden.</summary>
        public bool HideBackground;

        public Scrollbar Scrollbar { get; private set; }

        readonly int miCornerSize;
        const int siScrollStep = 50;

        public Panel( Screen _screen, Texture2D _texture = null, int _iCornerSize = 0 )
            : base( _screen )
        {
            CanHover = true;
            Texture = _texture;
            miCornerSize = _iCornerSize;
            Scrollbar = new Scrollbar( _screen );
            Scrollbar.Parent = this;
        }

        //----------------------------------------------------------------------
        /// <summary>Brings the panel in; popups animate, a plain panel just becomes visible.</summary>
        public virtual Tween Show()
        {
            Visible = true;
            return new Tween();
        }

        public virtual Tween Hide()
        {
            Visible = false;
            return new Tween();
        }

        /// <summary>Called when the popups above this one are gone and it shows again.</summary>
        public virtual void OnReveal()
        {
        }

        //----------------------------------------------------------------------
        protected override void LayoutChildren()
        {
            if( !EnableScrolling )
            {
                base.LayoutChildren();
                return;
            }

            Rectangle view = new Rectangle(
                LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top,
                LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical );
            int iOffset = (int)Scrollbar.LerpOffset;
            Rectangle scrolled = new Rectangle( view.X, view.Y - iOffset, view.Width, view.Height );

            int iContentBottom = view.Height;
            foreach( Widget child in mlChildren.ToArray() )
            {
                child.DoLayout( scrolled );
                int iChildBottom = child.LayoutRect.Y + Math.Max( child.LayoutRect.Height, child.ContentHeight ) - scrolled.Y;
                iContentBottom = Math.Max( iContentBottom, iChildBottom );
            }

            Scrollbar.DoLayout( view, iContentBottom );
        }

        public override void Update( float _fElapsedTime )
        {
            base.Update( _fElapsedTime );
            if( EnableScrolling )
            {
                Scrollbar.Update( _fElapsedTime );
            }
        }

        public override void Draw()
        {
            if( Texture != null )
            {
                Screen.DrawBox( Texture, LayoutRect, miCornerSize, Color * GetDrawOpacity() );
            }

            if( DoClipping )
            {
                Screen.PushScissorRectangle( LayoutRect );
                base.Draw();
                Screen.PopScissorRectangle();
            }
            else
            {
                base.Draw();
            }

            if( EnableScrolling )
            {
                Scrollbar.Draw();
            }
        }

        public override Widget HitTest( Point _point )
        {
            if( DoClipping && !LayoutRect.Contains( _point ) )
            {
                return null;
            }
            return base.HitTest( _point );
        }

        protected internal override void OnMouseWheel( Point _hitPoint, int _iDelta )
        {
            if( !EnableScrolling || !Scrollbar.Scroll( _iDelta, siScrollStep ) )
            {
                base.OnMouseWheel( _hitPoint, _iDelta );
            }
        }

        /// <summary>Advances the popup tweens of a panel that is not on screen.</summary>
        internal virtual void UpdateTweens( float _fElapsedTime )
        {
        }
    }
}

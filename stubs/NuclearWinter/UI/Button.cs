// Stand-in for NuclearWinter's Button: a framed, clickable text and/or icon with hover, focus and click handlers.
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class Button : Widget
    {
        /// <summary>Frames and inner padding of a button.</summary>
        public class ButtonStyle
        {
            public Texture2D Frame;
            public Texture2D DownFrame;
            public Texture2D HoverOverlay;
            public Texture2D DownOverlay;
            public Texture2D FocusOverlay;
            public int CornerSize;
            public int HorizontalPadding;
            public int VerticalPadding;
        }

        //----------------------------------------------------------------------
        protected Label mLabel;

        /// <summary>Space between the frame and the content, from the style's paddings.</summary>
        protected Box mMargin;

        Texture2D mIcon;

        /// <summary>Drawn pressed, while the pointer, key or pad button that went down on it is held.</summary>
        internal bool mbIsPressed;

        /// <summary>Drawn pressed all the time (the selected button of a radio button set).</summary>
        internal bool mbIsChecked;

        ButtonStyle mStyle;
        public ButtonStyle Style
        {
            get { return mStyle; }
            set
            {
                mStyle = value ?? new ButtonStyle();
                mMargin = new Box( mStyle.VerticalPadding, mStyle.HorizontalPadding, mStyle.VerticalPadding, mStyle.HorizontalPadding );
                UpdateContentSize();
            }
        }

        public string Text
        {
            get { return mLabel.Text; }
            set { mLabel.Text = value; }
        }

        public UIFont Font
        {
            get { return mLabel.Font; }
            set { mLabel.Font = value; }
        }

        public Anchor Anchor
        {
            get { return mLabel.Anchor; }
            set { mLabel.Anchor = value; }
        }

        public Color TextColor
        {
            get { return mLabel.Color; }
            set { mLabel.Color = mLabel.BaseColor = value; }
        }

        /// <summary>Colour the frame is drawn with.</summary>
        public Color TintColor = Color.White;

        // Handlers are plain delegate fields: the game assigns, combines and invokes them from outside.
        public Action<Button> ClickHandler;
        public Action<Button> HoverHandler;
        public Action<Button> UnHoverHandler;
        public Action<Button> FocusHandler;

        //----------------------------------------------------------------------
        public Button( Screen _screen, string _strText = "", Texture2D _iconTex = null, Anchor _anchor = Anchor.Center, string _strTooltip = "", object _tag = null, bool _bUnused = false )
            : this( _screen, _screen.Style.ButtonStyle, _strText, _iconTex, _anchor, _strTooltip, _tag, _bUnused )
        {
        }

        /// <param name="_strTooltip">Not shown: the game draws its own tooltips.</param>
        /// <param name="_bUnused">No caller sets it; kept for the callers' argument lists.</param>
        public Button( Screen _screen, ButtonStyle _style, string _strText = "", Texture2D _iconTex = null, Anchor _anchor = Anchor.Center, string _strTooltip = "", object _tag = null, bool _bUnused = false )
            : base( _screen )
        {
            mLabel = new Label( _screen, _strText, _anchor );
            mLabel.Parent = this;
            mIcon = _iconTex;
            Tag = _tag;
            CanFocus = true;
            Style = _style;
        }

        //----------------------------------------------------------------------
        protected internal override void UpdateContentSize()
        {
            if( mLabel == null ) return;

            int iWidth = string.IsNullOrEmpty( mLabel.Text ) ? 0 : mLabel.ContentWidth;
            int iHeight = mLabel.ContentHeight;
            if( mIcon != null )
            {
                iWidth += mIcon.Width;
                iHeight = Math.Max( iHeight, mIcon.Height );
            }
            ContentWidth = iWidth + Padding.Horizontal + mMargin.Horizontal;
            ContentHeight = iHeight + Padding.Vertical + mMargin.Vertical;
            base.UpdateContentSize();
        }

        Rectangle InnerRect
        {
            get
            {
                return new Rectangle( LayoutRect.X + Padding.Left + mMargin.Left, LayoutRect.Y + Padding.Top + mMargin.Top,
                    LayoutRect.Width - Padding.Horizontal - mMargin.Horizontal, LayoutRect.Height - Padding.Vertical - mMargin.Vertical );
            }
        }

        Rectangle IconRect
        {
            get
            {
                Rectangle inner = InnerRect;
                int iX = string.IsNullOrEmpty( mLabel.Text ) ? inner.Center.X - mIcon.Width / 2 : inner.X;
                return new Rectangle( iX, inner.Center.Y - mIcon.Height / 2, mIcon.Width, mIcon.Height );
            }
        }

        public override void DoLayout( Rectangle _containerRect )
        {
            base.DoLayout( _containerRect );

            Rectangle inner = InnerRect;
            if( mIcon != null && !string.IsNullOrEmpty( mLabel.Text ) )
            {
                inner.X += mIcon.Width;
                inner.Width -= mIcon.Width;
            }
            mLabel.DoLayout( inner );
        }

        //----------------------------------------------------------------------
        public override void Draw()
        {
            if( !Visible ) return;

            bool bDown = mbIsPressed || mbIsChecked;
            Texture2D frame = ( bDown && mStyle.DownFrame != null ) ? mStyle.DownFrame : mStyle.Frame;
            Screen.DrawBox( frame, LayoutRect, mStyle.CornerSize, TintColor * GetDrawOpacity() );

            if( IsHovered && !bDown )
            {
                Screen.DrawBox( mStyle.HoverOverlay, LayoutRect, mStyle.CornerSize, Color.White * GetDrawOpacity() );
            }
            if( bDown )
            {
                Screen.DrawBox( mStyle.DownOverlay, LayoutRect, mStyle.CornerSize, Color.White * GetDrawOpacity() );
            }

            if( mIcon != null )
            {
                Screen.Game.Draw( mIcon, IconRect, Color.White * GetDrawOpacity() );
            }
            mLabel.Draw();
        }

        /// <summary>Draws only the text, in another colour (for sets that draw the frames themselves).</summary>
        internal void DrawLabel( Color _color )
        {
            Color previous = mLabel.Color;
            mLabel.Color = _color;
            mLabel.Draw();
            mLabel.Color = previous;
        }

        protected internal override void DrawFocused()
        {
            Screen.DrawBox( mStyle.FocusOverlay, LayoutRect, mStyle.CornerSize, Color.White * GetDrawOpacity() );
        }

        //----------------------------------------------------------------------
        public override void OnMouseEnter( Point _hitPoint )
        {
            if( HoverHandler != null ) HoverHandler( this );
        }

        public override void OnMouseOut( Point _hitPoint )
        {
            if( UnHoverHandler != null ) UnHoverHandler( this );
        }

        protected internal override void OnFocus( int _iGamepadIndex )
        {
            if( FocusHandler != null ) FocusHandler( this );
        }

        protected internal override void OnBlur( int _iGamepadIndex )
        {
            mbIsPressed = false;
        }

        protected internal override bool OnMouseDown( Point _hitPoint, int _iButton )
        {
            if( _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return false;
            return OnActivateDown();
        }

        /// <summary>A click counts only when the button is released over the button.</summary>
        protected internal override void OnMouseUp( Point _hitPoint, int _iButton )
        {
            if( _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return;

            if( HitBox.Contains( _hitPoint ) )
            {
                OnActivateUp();
            }
            else
            {
                mbIsPressed = false;
            }
        }

        protected internal override bool OnActivateDown()
        {
            mbIsPressed = true;
            return true;
        }

        protected internal override void OnActivateUp()
        {
            if( !mbIsPressed ) return;

            mbIsPressed = false;
            if( ClickHandler != null ) ClickHandler( this );
        }
    }
}

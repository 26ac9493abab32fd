// Stand-in for NuclearWinter's RadioButtonSet: a row of buttons of which exactly one is selected.
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class RadioButtonSet : Widget
    {
        /// <summary>Frames for the first, middle and last button of the row, plain and selected.</summary>
        public class RadioButtonSetStyle
        {
            public Texture2D ButtonFrameLeft;
            public Texture2D ButtonFrameMiddle;
            public Texture2D ButtonFrameRight;
            public Texture2D ButtonDownFrameLeft;
            public Texture2D ButtonDownFrameMiddle;
            public Texture2D ButtonDownFrameRight;
            public int CornerSize;
            public int FrameOffset;
            public Color TextColor = Color.White;
            public Color TextDownColor = Color.White;
        }

        //----------------------------------------------------------------------
        public List<Button> Buttons { get; private set; }

        /// <summary>Called with the set and the button's index when a button is clicked.</summary>
        public Action<RadioButtonSet, int> ClickHandler;

        /// <summary>When set, the set draws the buttons' frames and text with it; otherwise each button draws itself.</summary>
        public RadioButtonSetStyle Style;

        int miSelectedButtonIndex;
        /// <summary>Set by the game without calling ClickHandler.</summary>
        public int SelectedButtonIndex
        {
            get { return miSelectedButtonIndex; }
            set
            {
                miSelectedButtonIndex = value;
                for( int i = 0; i < Buttons.Count; i++ )
                {
                    Buttons[i].mbIsChecked = i == value;
                }
            }
        }

        public Button SelectedButton
        {
            get { return ( miSelectedButtonIndex >= 0 && miSelectedButtonIndex < Buttons.Count ) ? Buttons[miSelectedButtonIndex] : null; }
        }

        readonly bool mbExpand;

        //----------------------------------------------------------------------
        /// <param name="_bExpand">The buttons share the width equally instead of taking their natural widths.</param>
        public RadioButtonSet( Screen _screen, List<Button> _lButtons, int _iSelectedIndex, bool _bExpand = false )
            : base( _screen )
        {
            Buttons = _lButtons;
            mbExpand = _bExpand;

            for( int i = 0; i < Buttons.Count; i++ )
            {
                int iIndex = i;
                Button button = Buttons[i];
                button.Parent = this;
                button.ClickHandler = delegate( Button _button )
                {
                    SelectedButtonIndex = iIndex;
                    if( ClickHandler != null ) ClickHandler( this, iIndex );
                };
            }

            SelectedButtonIndex = _iSelectedIndex;
            UpdateContentSize();
        }

        //----------------------------------------------------------------------
        protected internal override void UpdateContentSize()
        {
            if( Buttons == null ) return;

            int iWidth = 0;
            int iHeight = 0;
            foreach( Button button in Buttons )
            {
                iWidth += button.ContentWidth;
                iHeight = Math.Max( iHeight, button.ContentHeight );
            }
            ContentWidth = iWidth + Padding.Horizontal;
            ContentHeight = iHeight + Padding.Vertical;
            base.UpdateContentSize();
        }

        public override void DoLayout( Rectangle _containerRect )
        {
            base.DoLayout( _containerRect );

            Rectangle inner = new Rectangle( LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top, LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical );
            int iX = inner.X;
            for( int i = 0; i < Buttons.Count; i++ )
            {
                int iWidth = mbExpand ? inner.Width / Buttons.Count : Buttons[i].ContentWidth;
                Buttons[i].DoLayout( new Rectangle( iX, inner.Y, iWidth, inner.Height ) );
                iX += iWidth;
            }
        }

        //----------------------------------------------------------------------
        public override void Update( float _fElapsedTime )
        {
            foreach( Button button in Buttons )
            {
                button.Update( _fElapsedTime );
            }
        }

        public override void Draw()
        {
            if( !Visible ) return;

            if( Style == null )
            {
                foreach( Button button in Buttons )
                {
                    button.Draw();
                }
                return;
            }

            float fOpacity = GetDrawOpacity();
            for( int i = 0; i < Buttons.Count; i++ )
            {
                Button button = Buttons[i];
                bool bSelected = i == miSelectedButtonIndex;

                Texture2D frame;
                if( i == 0 ) frame = bSelected ? Style.ButtonDownFrameLeft : Style.ButtonFrameLeft;
                else if( i == Buttons.Count - 1 ) frame = bSelected ? Style.ButtonDownFrameRight : Style.ButtonFrameRight;
                else frame = bSelected ? Style.ButtonDownFrameMiddle : Style.ButtonFrameMiddle;

                Rectangle rect = button.LayoutRect;
                if( bSelected ) rect.Offset( 0, Style.FrameOffset );
                Screen.DrawBox( frame, rect, Style.CornerSize, button.TintColor * fOpacity );

                button.DrawLabel( ( bSelected ? Style.TextDownColor : Style.TextColor ) * fOpacity );
            }
        }

        //----------------------------------------------------------------------
        public override Widget HitTest( Point _point )
        {
            if( !Visible ) return null;

            foreach( Button button in Buttons )
            {
                Widget hit = button.HitTest( _point );
                if( hit != null ) return hit;
            }
            return null;
        }

        public override Widget GetFirstFocusableDescendant( Direction _direction, int _iGamepadIndex )
        {
            if( !Visible ) return null;
            return SelectedButton ?? ( Buttons.Count > 0 ? Buttons[0] : null );
        }

        /// <summary>Left and right move between the buttons; up and down leave the set.</summary>
        public override Widget GetSibling( Direction _direction, Widget _child, int _iGamepadIndex )
        {
            int iIndex = Buttons.IndexOf( _child as Button );
            if( iIndex >= 0 )
            {
                if( _direction == Direction.Left && iIndex > 0 ) return Buttons[iIndex - 1];
                if( _direction == Direction.Right && iIndex < Buttons.Count - 1 ) return Buttons[iIndex + 1];
            }
            return base.GetSibling( _direction, this, _iGamepadIndex );
        }
    }
}

// Stand-in for NuclearWinter's CheckBox: a box with a label that toggles its state on click and reports the change.
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class CheckBox : Widget
    {
        //----------------------------------------------------------------------
        Label mLabel;

        public string Text
        {
            get { return mLabel.Text; }
            set { mLabel.Text = value; }
        }

        /// <summary>Set by the game without calling ChangeHandler; toggling by input calls it.</summary>
        public CheckBoxState CheckState;

        public Action<CheckBox, CheckBoxState> ChangeHandler;

        public int FrameCornerSize;

        /// <summary>Where the box itself sits, computed by DoLayout.</summary>
        protected Rectangle mCheckBoxRect;

        bool mbIsPressed;

        const int siSpacing = 10;

        //----------------------------------------------------------------------
        public CheckBox( Screen _screen, string _strText, Action<CheckBox, CheckBoxState> _changeHandler = null )
            : base( _screen )
        {
            mLabel = new Label( _screen, _strText, Anchor.Start );
            mLabel.Parent = this;
            ChangeHandler = _changeHandler;
            CanFocus = true;
            UpdateContentSize();
        }

        //----------------------------------------------------------------------
        int BoxSize
        {
            get
            {
                Texture2D frame = Screen.Style.CheckBoxFrame;
                return frame != null ? frame.Height : Math.Max( 1, mLabel.ContentHeight );
            }
        }

        protected internal override void UpdateContentSize()
        {
            if( mLabel == null ) return;

            int iLabelWidth = string.IsNullOrEmpty( mLabel.Text ) ? 0 : siSpacing + mLabel.ContentWidth;
            ContentWidth = BoxSize + iLabelWidth + Padding.Horizontal;
            ContentHeight = Math.Max( BoxSize, mLabel.ContentHeight ) + Padding.Vertical;
            base.UpdateContentSize();
        }

        public override void DoLayout( Rectangle _containerRect )
        {
            base.DoLayout( _containerRect );

            int iSize = Math.Min( BoxSize, LayoutRect.Height - Padding.Vertical );
            mCheckBoxRect = new Rectangle( LayoutRect.X + Padding.Left, LayoutRect.Center.Y - iSize / 2, iSize, iSize );

            int iLabelX = mCheckBoxRect.Right + siSpacing;
            mLabel.DoLayout( new Rectangle( iLabelX, LayoutRect.Y + Padding.Top, LayoutRect.Right - Padding.Right - iLabelX, LayoutRect.Height - Padding.Vertical ) );
        }

        //----------------------------------------------------------------------
        public override void Draw()
        {
            if( !Visible ) return;

            float fOpacity = GetDrawOpacity();
            Texture2D frame = ( IsHovered && Screen.Style.CheckBoxFrameHover != null ) ? Screen.Style.CheckBoxFrameHover : Screen.Style.CheckBoxFrame;
            Screen.DrawBox( frame, mCheckBoxRect, FrameCornerSize, Color.White * fOpacity );

            Texture2D mark = null;
            switch( CheckState )
            {
                case CheckBoxState.Checked:      mark = Screen.Style.CheckBoxChecked; break;
                case CheckBoxState.Unchecked:    mark = Screen.Style.CheckBoxUnchecked; break;
                case CheckBoxState.Inconsistent: mark = Screen.Style.CheckBoxInconsistent; break;
            }
            DrawCentered( mark, fOpacity );

            mLabel.Draw();
        }

        protected internal override void DrawFocused()
        {
            DrawCentered( Screen.Style.CheckBoxFocused, GetDrawOpacity() );
        }

        void DrawCentered( Texture2D _tex, float _fOpacity )
        {
            if( _tex == null ) return;
            Vector2 center = new Vector2( mCheckBoxRect.Center.X, mCheckBoxRect.Center.Y );
            Screen.Game.Draw( _tex, center, null, Color.White * _fOpacity, 0f, new Vector2( _tex.Width, _tex.Height ) / 2f, 1f, SpriteEffects.None, 0f );
        }

        //----------------------------------------------------------------------
        /// <summary>Flips the state (an inconsistent box becomes checked) and calls ChangeHandler.</summary>
        public void OnClick()
        {
            CheckState = CheckState == CheckBoxState.Checked ? CheckBoxState.Unchecked : CheckBoxState.Checked;
            if( ChangeHandler != null ) ChangeHandler( this, CheckState );
        }

        protected internal override bool OnMouseDown( Point _hitPoint, int _iButton )
        {
            if( _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return false;
            return OnActivateDown();
        }

        protected internal override void OnMouseUp( Point _hitPoint, int _iButton )
        {
            if( _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return;

            if( HitBox.Contains( _hitPoint ) )
            {
                OnActivateUp();
            }
            mbIsPressed = false;
        }

        protected internal override void OnBlur( int _iGamepadIndex )
        {
            mbIsPressed = false;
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
            OnClick();
        }
    }
}

// Stand-in for NuclearWinter's Slider: a handle on a track picking a whole value between a minimum and a maximum.
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace NuclearWinter.UI
{
    public class Slider : Widget
    {
        //----------------------------------------------------------------------
        readonly int miMin;
        readonly int miMax;
        readonly int miStep;

        public int Value { get; private set; }

        /// <summary>Called with the new value when input moves the handle.</summary>
        public Action<int> ChangeHandler;

        bool mbIsDragging;

        //----------------------------------------------------------------------
        public Slider( Screen _screen, int _iMin, int _iMax, int _iValue, int _iStep = 1 )
            : base( _screen )
        {
            miMin = _iMin;
            miMax = Math.Max( _iMin, _iMax );
            miStep = Math.Max( 1, _iStep );
            Value = MathHelper.Clamp( _iValue, miMin, miMax );
            CanFocus = true;
            ContentWidth = 200;
            ContentHeight = HandleSize.Y;
        }

        //----------------------------------------------------------------------
        Point HandleSize
        {
            get
            {
                Texture2D handle = Screen.Style.SliderButtonFrame;
                return handle != null ? new Point( handle.Width, handle.Height ) : new Point( 20, 20 );
            }
        }

        Rectangle TrackRect
        {
            get
            {
                int iHalf = HandleSize.X / 2;
                return new Rectangle( LayoutRect.X + Padding.Left + iHalf, LayoutRect.Y + Padding.Top,
                    Math.Max( 0, LayoutRect.Width - Padding.Horizontal - iHalf * 2 ), LayoutRect.Height - Padding.Vertical );
            }
        }

        Rectangle HandleRect
        {
            get
            {
                Rectangle track = TrackRect;
                Point size = HandleSize;
                float fRatio = miMax > miMin ? (float)( Value - miMin ) / ( miMax - miMin ) : 0f;
                int iX = track.X + (int)( track.Width * fRatio );
                return new Rectangle( iX - size.X / 2, track.Center.Y - size.Y / 2, size.X, size.Y );
            }
        }

        /// <summary>Sets the value, snapped to the step from the minimum, and reports a change.</summary>
        void SetValueFromInput( int _iValue )
        {
            int iSnapped = miMin + (int)Math.Round( ( _iValue - miMin ) / (float)miStep ) * miStep;
            iSnapped = MathHelper.Clamp( iSnapped, miMin, miMax );
            if( iSnapped == Value ) return;

            Value = iSnapped;
            if( ChangeHandler != null ) ChangeHandler( Value );
        }

        void SetValueFromPoint( Point _point )
        {
            Rectangle track = TrackRect;
            float fRatio = track.Width > 0 ? MathHelper.Clamp( (float)( _point.X - track.X ) / track.Width, 0f, 1f ) : 0f;
            SetValueFromInput( miMin + (int)Math.Round( fRatio * ( miMax - miMin ) ) );
        }

        //----------------------------------------------------------------------
        public override void Draw()
        {
            if( !Visible ) return;

            float fOpacity = GetDrawOpacity();
            Rectangle track = TrackRect;
            int iTrackHeight = Screen.Style.SliderFrame != null ? Math.Min( track.Height, Screen.Style.SliderFrame.Height ) : track.Height;
            Rectangle trackRect = new Rectangle( LayoutRect.X + Padding.Left, track.Center.Y - iTrackHeight / 2, LayoutRect.Width - Padding.Horizontal, iTrackHeight );
            Screen.DrawBox( Screen.Style.SliderFrame, trackRect, 0, Color.White * fOpacity );

            Rectangle handle = HandleRect;
            Texture2D frame = mbIsDragging && Screen.Style.SliderButtonDownFrame != null ? Screen.Style.SliderButtonDownFrame : Screen.Style.SliderButtonFrame;
            Screen.DrawBox( frame, handle, 0, Color.White * fOpacity );
            if( IsHovered && !mbIsDragging )
            {
                Screen.DrawBox( Screen.Style.SliderButtonHoverOverlay, handle, 0, Color.White * fOpacity );
            }
        }

        protected internal override void DrawFocused()
        {
            Screen.DrawBox( Screen.Style.SliderButtonFocusOverlay, HandleRect, 0, Color.White * GetDrawOpacity() );
        }

        //----------------------------------------------------------------------
        protected internal override bool OnMouseDown( Point _hitPoint, int _iButton )
        {
            if( _iButton != Screen.Game.InputMgr.PrimaryMouseButton ) return false;

            mbIsDragging = true;
            SetValueFromPoint( _hitPoint );
            return true;
        }

        public override void OnMouseMove( Point _hitPoint )
        {
            if( mbIsDragging ) SetValueFromPoint( _hitPoint );
        }

        protected internal override void OnMouseUp( Point _hitPoint, int _iButton )
        {
            if( mbIsDragging && _iButton == Screen.Game.InputMgr.PrimaryMouseButton )
            {
                SetValueFromPoint( _hitPoint );
                mbIsDragging = false;
            }
        }

        /// <summary>Left and right step the value; up and down move the focus on.</summary>
        protected internal override void OnPadMove( Direction _direction, int _iGamepadIndex )
        {
            if( _direction == Direction.Left )
            {
                SetValueFromInput( Value - miStep );
            }
            else if( _direction == Direction.Right )
            {
                SetValueFromInput( Value + miStep );
            }
            else
            {
                base.OnPadMove( _direction, _iGamepadIndex );
            }
        }
    }
}

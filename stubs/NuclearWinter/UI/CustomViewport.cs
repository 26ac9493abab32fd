// Stand-in for NuclearWinter's CustomViewport: a widget whose area the game draws itself (the world view).
namespace NuclearWinter.UI
{
    public class CustomViewport : Widget
    {
        public CustomViewport( Screen _screen )
            : base( _screen )
        {
        }

        /// <summary>Prepares the game's own drawing of the viewport, before the UI is drawn.</summary>
        public virtual void PrepDraw( float _fElapsedTime )
        {
        }

        public override void PreDraw( float _fElapsedTime )
        {
            PrepDraw( _fElapsedTime );
        }
    }
}

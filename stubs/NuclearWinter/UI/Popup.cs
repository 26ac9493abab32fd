// Stand-in for NuclearWinter's Popup<T>: a panel shown on a menu manager's popup screen, animated with Glide.
using Glide;

namespace NuclearWinter.UI
{
    public class Popup<T> : Panel where T : IMenuManager
    {
        public T Manager { get; private set; }

        /// <summary>Runs the popup's show/hide tweens; advanced by Update.</summary>
        protected Tweener _popupTweener = new Tweener();

        const float sfTransitionDuration = 0.25f;

        bool mbHasBeenShown;

        public Popup( T _manager )
            : base( _manager.PopupScreen )
        {
            Manager = _manager;
        }

        public override Tween Show()
        {
            Visible = true;
            return _popupTweener.Tween( this, null, sfTransitionDuration );
        }

        public override Tween Hide()
        {
            return _popupTweener.Tween( this, null, sfTransitionDuration );
        }

        /// <summary>The first time the popup is uncovered (right after being pushed) it shows itself;
        /// later reveals are shown by the manager.</summary>
        public override void OnUncovered()
        {
            base.OnUncovered();
            if( !mbHasBeenShown )
            {
                mbHasBeenShown = true;
                Show();
            }
        }

        public virtual void Close()
        {
            Manager.Pop( this );
        }

        /// <summary>The "back" action.</summary>
        protected virtual void Dismiss()
        {
            Close();
        }

        public override void Update( float _fElapsedTime )
        {
            _popupTweener.Update( _fElapsedTime );
            base.Update( _fElapsedTime );
        }

        internal override void UpdateTweens( float _fElapsedTime )
        {
            _popupTweener.Update( _fElapsedTime );
        }
    }
}

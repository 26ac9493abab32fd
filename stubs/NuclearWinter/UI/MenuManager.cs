// Stand-in for NuclearWinter's MenuManager<T>: a menu screen plus a popup screen showing a stack of popups.
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace NuclearWinter.UI
{
    public class MenuManager<T> : IMenuManager where T : NuclearGame
    {
        //----------------------------------------------------------------------
        public T GameManager { get; private set; }
        public ContentManager Content { get; private set; }

        public Screen MenuScreen { get; private set; }
        public Screen PopupScreen { get; private set; }

        protected Stack<Panel> mPopupStack = new Stack<Panel>();

        /// <summary>Times the popups on their way out.</summary>
        Glide.Tweener mPopTweener = new Glide.Tweener();
        const float sfPopDuration = 0.25f;
        public Stack<Panel> PopupStack
        {
            get { return mPopupStack; }
        }

        public Panel TopMostPopup
        {
            get { return mPopupStack.Count > 0 ? mPopupStack.Peek() : null; }
        }

        UIControlMode mControlMode;
        public UIControlMode CurrentControlMode
        {
            get { return mControlMode; }
            set
            {
                mControlMode = value;
                MenuScreen.CurrentControlMode = value;
                PopupScreen.CurrentControlMode = value;
                GameManager.CurrentControlMode = value;
            }
        }

        //----------------------------------------------------------------------
        public MenuManager( T _game, Style _style, ContentManager _content )
        {
            GameManager = _game;
            Content = _content;

            MenuScreen = new Screen( _game, _style, Resolution.InternalMode.Width, Resolution.InternalMode.Height );
            PopupScreen = new Screen( _game, _style, Resolution.InternalMode.Width, Resolution.InternalMode.Height );
            PopupScreen.MoveFocusesFirstWidget = true;
            mControlMode = MenuScreen.CurrentControlMode;
        }

        //----------------------------------------------------------------------
        public void Push( Panel _popup )
        {
            PushPopup( _popup );
        }

        /// <summary>Hides the popup and pops it once the hide has played; it stays in the stack
        /// meanwhile, so a screen it leads to can be pushed above it first.</summary>
        public void Pop( Panel _popup )
        {
            _popup.Hide();
            mPopTweener.Timer( sfPopDuration ).OnComplete( () => PopPopup( _popup ) );
        }

        /// <summary>Puts a popup on top: it alone takes input until popped.</summary>
        public virtual void PushPopup( Panel _popup )
        {
            if( mPopupStack.Count == 0 )
            {
                MenuScreen.OnCovered();
            }
            else
            {
                mPopupStack.Peek().OnCovered();
            }

            mPopupStack.Push( _popup );
            PopupScreen.Root.AddChild( _popup );

            if( CurrentControlMode == UIControlMode.Gamepad )
            {
                PopupScreen.Focus( _popup );
            }
            PopupScreen.OnUncovered();
        }

        public virtual void PopPopup( Panel _popup )
        {
            if( !mPopupStack.Contains( _popup ) ) return;

            var remaining = new List<Panel>( mPopupStack );
            remaining.Remove( _popup );
            remaining.Reverse();
            mPopupStack = new Stack<Panel>( remaining );

            PopupScreen.Root.RemoveChild( _popup );
            _popup.Dispose();

            if( mPopupStack.Count > 0 )
            {
                Panel next = mPopupStack.Peek();
                next.OnUncovered();
                if( CurrentControlMode == UIControlMode.Gamepad )
                {
                    PopupScreen.Focus( next );
                }
            }
            else
            {
                MenuScreen.OnUncovered();
            }
        }

        /// <summary>Lays both screens out at once instead of at the next update.</summary>
        public void ForceLayout()
        {
            MenuScreen.DoLayout();
            PopupScreen.DoLayout();
        }

        //----------------------------------------------------------------------
        public virtual void LoadContent()
        {
            MenuScreen.Root.LoadContent();
            PopupScreen.Root.LoadContent();
        }

        public virtual void Dispose()
        {
            MenuScreen.Root.Clear();
            PopupScreen.Root.Clear();
        }

        /// <summary>Input goes to the popup screen while a popup is up, else to the menu screen.</summary>
        public virtual void HandleInput( float _fElapsedTime )
        {
            bool bPopupUp = TopMostPopup != null;
            MenuScreen.IsActive = !bPopupUp;
            PopupScreen.IsActive = bPopupUp;

            MenuScreen.HandleInput( _fElapsedTime );
            PopupScreen.HandleInput( _fElapsedTime );
        }

        public virtual void Update( float _fElapsedTime )
        {
            bool bPopupUp = TopMostPopup != null;
            MenuScreen.IsActive = !bPopupUp;
            PopupScreen.IsActive = bPopupUp;

            MenuScreen.Update( _fElapsedTime );
            PopupScreen.Update( _fElapsedTime );
            mPopTweener.Update( _fElapsedTime );

            // Popups waiting lower in the stack are off screen, but their tweens still run out.
            foreach( Panel panel in mPopupStack.ToArray() )
            {
                if( panel.Parent == null )
                {
                    panel.UpdateTweens( _fElapsedTime );
                }
            }
        }

        public virtual void PrepDrawGUI( float _fElapsedTime )
        {
            MenuScreen.Root.PreDraw( _fElapsedTime );
            PopupScreen.Root.PreDraw( _fElapsedTime );

            // Widgets draw into their own render targets while they pre-draw; the screens draw on
            // the back buffer.
            GameManager.GraphicsDevice.SetRenderTarget( null );
        }

        public virtual void Draw( float _fElapsedTime )
        {
            MenuScreen.Draw();
            PopupScreen.Draw();
        }
    }
}

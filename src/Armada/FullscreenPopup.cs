/*
 * Provides a full-screen popup base for menus driven by an ArmadaMenuManager, with an optional
 * tilted title, a drop shadow, and open and close sounds taken from a PaneStyle. Input stays
 * blocked from construction until the Show tween completes and calls AllowInput, and Close blocks
 * it again before popping the popup. Every mouse, key and pad override checks CancelInputs first.
 * The title and its shadow are created hidden, and Update ties the shadow's opacity to the
 * title's, so only the title needs a tween.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Glide;

namespace Armada
{
    public class FullscreenPopup<T> : Popup<T> where T: ArmadaMenuManager
    {
        protected const float DEFAULT_TITLE_FADE_DURATION = 0.2f;
        protected RotatedLabel _title;
        protected RotatedLabel _titleShadow;
        protected PaneStyle _paneStyle;

        /// <summary>
        /// Backing flag for CancelInputs; while set, the input overrides skip the base handlers.
        /// </summary>
        bool _cancelInputs;
        /// <summary>
        /// Set by Close when the popup is dismissed.
        /// </summary>
        protected bool _dismissed;

        /// <summary>
        /// Setting true hides _buttonHints and setting false shows them; when there are no hints,
        /// only the flag changes.
        /// </summary>
        protected bool CancelInputs
        {
            get { return _cancelInputs; }
            set
            {
                _cancelInputs = value;
                if ( _buttonHints != null )
                {
                    _buttonHints.Visible = !_cancelInputs;
                }
            }
        }

        /// <summary>
        /// Sizes the popup and its hit box to the screen as it is at construction time.
        /// </summary>
        public FullscreenPopup(T _manager, PaneStyle paneStyle) : base(_manager)
        {
            _paneStyle = paneStyle;
            HideBackground = true;
            Texture = null;
            AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
            HitBox = new Rectangle(0, 0, Screen.Width, Screen.Height);
            Width = Screen.Width;
            Height = Screen.Height;

            //Default to non interactable until we transition in.
            CancelInputs = true;
        }

        public Vector2 ShowPos;
        public Vector2 HidePos;

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            // The shadow is always a quarter as opaque as the title, so a title at 0.8 gives a
            // shadow at 0.2 and the two fade together.
            if (_title != null)
            {
                _titleShadow.Opacity = _title.Opacity * 0.25f;
            }
        }

        /// <summary>
        /// The first call builds both labels at opacity 0, so the title stays invisible until
        /// ShowTitle runs. Later calls with different text fade out, swap the text on both labels
        /// and fade back in. A later call with the same text does nothing.
        /// </summary>
        protected void SetTitle(string titleText)
        {
            if (_title == null)
            {
                _title = new RotatedLabel(Screen, titleText, Anchor.Start);
                _title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold28];
                // Both labels are tilted by minus 360 / 100 = 3.6 degrees, about 0.063 radians.
                _title.Angle = -MathHelper.ToRadians(360f / 100f);
                _title.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(50, 100, 300, 200);
                _title.Color = _title.BaseColor = GUIManager.MenuTextColor;
                _title.Opacity = 0f;

                _titleShadow = new RotatedLabel(Screen, titleText, Anchor.Start);
                _titleShadow.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold28];
                _titleShadow.Angle = -MathHelper.ToRadians(360f / 100f);
                // The shadow sits 2 pixels right of and below the title, with the same size and
                // tilt.
                _titleShadow.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(52, 102, 300, 200);
                _titleShadow.Color = _titleShadow.BaseColor = Color.Black;
                _titleShadow.Opacity = 0f;

                AddChild(_titleShadow);
                AddChild(_title);
            }
            else if(!titleText.Equals(_title.Text))
            {
                HideTitle(DEFAULT_TITLE_FADE_DURATION).OnComplete(() =>{
                    _title.Text = titleText;
                    _titleShadow.Text = titleText;
                    ShowTitle(DEFAULT_TITLE_FADE_DURATION);
                });
            }
        }

        /// <summary>
        /// Unlike SetTitle, this changes existing text at once, without a fade; with no title yet
        /// it builds one, which starts hidden.
        /// </summary>
        protected void SetTitleText(string titleText)
        {
            if (_title == null)
            {
                SetTitle(titleText);
            }
            else
            {
                _title.Text = titleText;
                _titleShadow.Text = titleText;
            }
        }
   
        // This has to be a "final" method because of the weirdness of the Popup constructor and CreateChildren
        protected internal sealed override void OnFocus(int gamepadIndex)
        {
            // Focus goes to the first focusable descendant found searching downward for that
            // gamepad; nothing is focused when there is none.
            Widget focusableDescendant = GetFirstFocusableDescendant(Direction.Down, gamepadIndex);
            if (focusableDescendant != null)
            {
                focusableDescendant.Focus(gamepadIndex);
            }
        }

        protected Tween ShowTitle( float duration=DEFAULT_TITLE_FADE_DURATION )
        {
            if (_title != null)
            {
                // Have to break apart the FadeIn because glide copies references to objects but
                // passes ints by value, which breaks if they change elsewhere.
                return _title.FadeIn(_title.Opacity, duration, 0f).Ease(Ease.CubeOut);
            }

            // With no title, this returns a new empty Tween instead of null.
            return new Tween();
        }

        protected Tween HideTitle( float duration=DEFAULT_TITLE_FADE_DURATION )
        {
            if (_title != null)
            {
                return _title.FadeOut(duration, 0f).Ease(Ease.CubeOut);
            }

            return new Tween();
        }

        /// <summary>
        /// Calls Clear and restores the full-screen anchor.
        /// </summary>
        protected virtual void Layout()
        {
            Clear();

            AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
        }

        /// <summary>
        /// Lays the popup out against the whole screen immediately.
        /// </summary>
        protected void ForceLayout()
        {
            DoLayout(new Rectangle(0, 0, Screen.Width, Screen.Height));
        }

        public override void OnUncovered()
        {
            base.OnUncovered();
            // The opening cue plays only when the style's In is not empty, so Normal and None open
            // silently.
            if (_paneStyle.In != string.Empty)
                Singleton<AudioManager>.Use.PlayCue(_paneStyle.In, 1f, 0f, 1f);
        }

        /// <summary>
        /// Plays the closing cue, marks the popup dismissed and blocks input before popping it from
        /// the manager.
        /// </summary>
        public override void Close()
        {
            Singleton<AudioManager>.Use.PlayCue(_paneStyle.Out, 1f, 0f, 1f);
            _dismissed = true;
            CancelInputs = true;
            Manager.Pop(this);
        }

        public override Tween Show()
        {
            // Runs a 0.25 second tween on the popup and unblocks input only when that tween
            // completes.
            return _popupTweener.Tween(this, null, 0.25f, 0f).OnComplete(AllowInput);
        }

        protected void AllowInput()
        {
            CancelInputs = false;
            if (_buttonHints != null)
            {
                _buttonHints.Visible = true;
            }
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            if (CancelInputs == true)
                return;

            base.OnMouseOut(_hitPoint);
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if (CancelInputs == true)
                return;

            base.OnMouseMove(_hitPoint);
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            if (CancelInputs == true)
                return;

            base.OnMouseEnter(_hitPoint);
        }

        protected internal override bool OnKeyPress(Keys _key)
        {
            // While input is blocked, the bool handlers return true without calling the base, and
            // the void ones just return.
            if (CancelInputs == true)
                return true;

            return base.OnKeyPress(_key);
        }

        protected internal override bool OnMouseDoubleClick(Point _hitPoint)
        {
            if (CancelInputs == true)
                return true;

            return base.OnMouseDoubleClick(_hitPoint);
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if (CancelInputs == true)
                return true;

            return base.OnMouseDown(_hitPoint, _iButton);
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if (CancelInputs == true)
                return;

            base.OnMouseUp(_hitPoint, _iButton);
        }

        protected internal override bool OnPadButtonPressed(Buttons _button, int gamepadIndex)
        {
            if (CancelInputs == true)
                return true;

            return base.OnPadButtonPressed(_button, gamepadIndex);
        }

        protected internal override bool OnPadButtonReleased(Buttons _button, int gamepadIndex)
        {
            if (CancelInputs == true)
                return true;

            return base.OnPadButtonReleased(_button, gamepadIndex);
        }
    }
}

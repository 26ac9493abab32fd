/*
 * Defines the sound pairs used by popups and a full-screen popup base for the menu manager. Each
 * PaneStyle holds two FMOD event paths: In plays when the popup is uncovered, unless the path is
 * empty, and Out plays on Close. FullscreenPopup covers the whole screen, starts with input
 * cancelled, and re-enables input only when the Show tween completes. Close cancels input again
 * before popping the popup from its manager, and while CancelInputs is set every overridden mouse,
 * key and pad handler returns early without calling the base. An optional tilted title with an
 * offset shadow label can be faded out and swapped.
 */
using System;
using FMODUnity;
using Glide;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Armada;
using Armada.Animation;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NuclearWinter.InputSystem;

namespace Armada
{
    /// <summary>
    /// The presets are shared static instances, so changing a field on one affects every popup
    /// using that preset.
    /// </summary>
    public class PaneStyle
    {
        public string In;
        /// <summary>
        /// Default used when an initializer sets only In, as Normal does.
        /// </summary>
        public string Out = "event:/ui/pane_confirm_out";
        
        public static PaneStyle Normal  = new PaneStyle()
        {
            In = ""
        };
        
        public static PaneStyle Confirm  = new PaneStyle()
        {
            In = "event:/ui/pane_confirm_in",
            Out = "event:/ui/pane_confirm_out"
        };
        
        public static PaneStyle Error  = new PaneStyle()
        {
            In = "event:/ui/pane_error_in",
            Out = "event:/ui/pane_confirm_out"
        };
        
        public static PaneStyle Deck  = new PaneStyle()
        {
            In = "event:/ui/pane_deck_in",
            Out = "event:/ui/pane_lobby_out"
        };
        
        public static PaneStyle Fast  = new PaneStyle()
        {
            In = "event:/ui/pane_fast_in",
            Out = "event:/ui/pane_fast_out"
        };
        
        public static PaneStyle Large = new PaneStyle()
        {
            In = "event:/ui/pane_large_in",
            Out = "event:/ui/pane_lobby_out"
        };

        public static PaneStyle Lobby = new PaneStyle()
        {
            In = "event:/ui/pane_lobby_in",
            Out = "event:/ui/pane_lobby_out"
        };

        public static PaneStyle Small = new PaneStyle()
        {
            In = "event:/ui/pane_small_in",
            Out = "event:/ui/pane_small_out"
        };

        public static PaneStyle MoreInfo = new PaneStyle()
        {
            In = "event:/ui/pane_moreinfo_in",
            Out = "event:/ui/pane_moreinfo_out"
        };
        
        public static PaneStyle ArenaHelp = new PaneStyle()
        {
            In = "event:/ui/pane_arenahelp_in",
            Out = "event:/ui/pane_arenahelp_out"
        };
        
        public static PaneStyle InfoPlayer = new PaneStyle()
        {
            In = "event:/ui/game_pane_playerinfo_in",
            Out = ""
        };
        
        public static PaneStyle MainLeft = new PaneStyle()
        {
            In = "event:/ui/game_pane_mainleft_in",
            Out = ""
        };
        
        public static PaneStyle MainCentre = new PaneStyle()
        {
            In = "event:/ui/game_pane_maincentre_in",
            Out = ""
        };
        
        public static PaneStyle MainRight = new PaneStyle()
        {
            In = "event:/ui/game_pane_mainright_in",
            Out = ""
        };

        public static PaneStyle None = new PaneStyle()
        {
            In = "",
            Out = ""
        };
    }
    
    /// <summary>
    /// Base for full-screen popups; the constraint limits the manager type to ArmadaMenuManager or
    /// its subclasses.
    /// </summary>
    public class FullscreenPopup<T> : NuclearWinter.UI.Popup<T> where T : ArmadaMenuManager
    {
        protected PaneStyle _paneStyle;
        
        public Vector2 ShowPos;
        public Vector2 HidePos;
        
        /// <summary>
        /// Created lazily by SetTitle, which always creates _titleShadow alongside it, so null
        /// checks on _title alone cover both labels.
        /// </summary>
        protected RotatedLabel _title;
        protected RotatedLabel _titleShadow;
        /// <summary>
        /// Seconds used by ShowTitle and HideTitle when no duration is given.
        /// </summary>
        protected const float DEFAULT_TITLE_FADE_DURATION = 0.2f;
        private bool _cancelInputs;

        /// <summary>
        /// The setter also hides the button hints while inputs are cancelled and shows them again
        /// when input is allowed.
        /// </summary>
        protected bool CancelInputs
        {
            get { return _cancelInputs; }
            set
            {
                _cancelInputs = value;
                if (_buttonHints != null)
                {
                    _buttonHints.Visible = !_cancelInputs;
                }
            }
        }

        public FullscreenPopup (T _manager, PaneStyle paneStyle) : base (_manager)
        {
            _paneStyle = paneStyle;

            HideBackground = true;

            this.Texture = null;
            this.AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
            // The hit box matches the full screen, so the popup receives input anywhere on it.
            this.HitBox = new Rectangle(0, 0, Screen.Width, Screen.Height);
            this.Width = Screen.Width;
            this.Height = Screen.Height;
            
            // Input stays blocked until the Show tween completes and calls AllowInput.
            CancelInputs = true;
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            
            if (_title != null)
            {
                // The shadow's opacity follows a quarter of the title's on every update, so fading
                // the title fades both: a title at 0.8 gives a shadow at 0.2.
                _titleShadow.Opacity = _title.Opacity*0.25f;
            }
        }
        
        protected void SetTitle(string titleText)
        {
            if (_title == null)
            {
                _title = new RotatedLabel(Screen, titleText);
                _title.Font = Screen.Style.Fonts[26];
                // Tilts the title by a hundredth of a full turn, which is 3.6 degrees, in the
                // negative direction.
                _title.Angle = -MathHelper.TwoPi / 100f;
                _title.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(50, 100, 300, 200);
                _title.Color = _title.BaseColor = GUIManager.MenuTextColor;
                _title.Opacity = 0f;
                
                _titleShadow = new RotatedLabel(Screen, titleText);
                _titleShadow.Font = Screen.Style.Fonts[26];
                _titleShadow.Angle = -MathHelper.TwoPi / 100f;
                // The shadow is offset 2 pixels right and 2 down from the title's (50, 100).
                _titleShadow.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(52, 102, 300, 200);
                _titleShadow.Color = _titleShadow.BaseColor = Color.Black;
                _titleShadow.Opacity = 0f;
                // The shadow is added before the title, the same order Layout restores.
                AddChild(_titleShadow);
                
                AddChild(_title);
            }
            else
            {
                // Unchanged text does nothing. New text fades the title out, swaps the text on
                // both labels, then fades back in.
                if (!titleText.Equals(_title.Text))
                {
                    HideTitle().OnComplete(() =>
                    {
                        _title.Text = titleText;
                        _titleShadow.Text = titleText;
                        ShowTitle();
                    });
                }
            }
        }
        /// <summary>
        /// Changes the text at once with no fade, creating the labels on first use.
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

        /// <summary>
        /// Gives focus to the first focusable descendant found searching downward, if there is one.
        /// </summary>
        protected internal sealed override void OnFocus(int gamepadIndex)
        {
            Widget child = GetFirstFocusableDescendant(Direction.Down, gamepadIndex);
            if (child != null)
            {
                child.Focus(gamepadIndex);
            }
        }

        protected Tween ShowTitle(float duration = DEFAULT_TITLE_FADE_DURATION)
        {
            // Fades in from the current opacity. With no title, a new empty Tween is returned
            // instead of null.
            return _title != null
                ? _title.FadeIn(_title.Opacity, duration).Ease(Ease.CubeOut)
                : new Tween();
        }

        protected Tween HideTitle(float duration = DEFAULT_TITLE_FADE_DURATION)
        {
            return _title != null
                ? _title.FadeOut(duration).Ease(Ease.CubeOut)
                : new Tween();
        }

        /// <summary>
        /// Subclasses override this; the anchor is reset to full screen after the children are
        /// rebuilt.
        /// </summary>
        protected virtual void Layout()
        {
            // Removes all children, then puts back any title labels so SetTitle keeps working.
            Clear();
            if (_title != null)
            {
                AddChild(_titleShadow);
                AddChild(_title);
            }
            AnchoredRect = AnchoredRect.CreateFull(0, 0, 0, 0);
        }

        protected void ForceLayout()
        {
            // Lays out against a rectangle the size of the screen.
            DoLayout(new Rectangle(0, 0, Screen.Width, Screen.Height));
        }

        public override void OnUncovered()
        {
            base.OnUncovered();
            
            // Empty In paths are skipped.
            if (_paneStyle.In != "")
            {
                Singleton<AudioManager>.Use.PlayCue(_paneStyle.In);
            }
        }

        public override void Close()
        {
            Singleton<AudioManager>.Use.PlayCue(_paneStyle.Out);

            // Input is cancelled before the pop, so the overridden handlers ignore input while the
            // popup leaves.
            _dismissed = true;
            CancelInputs = true;
            
            Manager.Pop(this);
        }

        public override Tween Show()
        {
            // The tween runs over 0.25 seconds, and on completion AllowInput lifts the input
            // block.
            return _popupTweener.Tween(this, null, 0.25f)
                .OnComplete(AllowInput);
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
            // Every handler below shares this guard: void handlers just return, and bool handlers
            // return true without calling the base.
            if (CancelInputs)
            {
                return;
            }
            
            base.OnMouseOut(_hitPoint);
        }

        public override void OnMouseMove(Point _hitPoint)
        {
            if (CancelInputs)
            {
                return;
            }
            
            base.OnMouseMove(_hitPoint);
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            if (CancelInputs)
            {
                return;
            }
            
            base.OnMouseEnter(_hitPoint);
        }

        protected internal override bool OnKeyPress(Keys _key)
        {
            if (CancelInputs)
            {
                return true;
            }

            return base.OnKeyPress(_key);
        }

        protected internal override bool OnMouseDoubleClick(Point _hitPoint)
        {
            if (CancelInputs)
            {
                return true;
            }

            return base.OnMouseDoubleClick(_hitPoint);
        }

        protected internal override bool OnMouseDown(Point _hitPoint, int _iButton)
        {
            if (CancelInputs)
            {
                return true;
            }

            return base.OnMouseDown(_hitPoint, _iButton);
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            if (CancelInputs)
            {
                return;
            }

            base.OnMouseUp(_hitPoint, _iButton);
        }

        protected internal override bool OnPadButtonPressed(Buttons _button, int gamepadIndex)
        {
            if (CancelInputs)
            {
                return true;
            }

            return base.OnPadButtonPressed(_button, gamepadIndex);
        }

        protected internal override bool OnPadButtonReleased(Buttons _button, int gamepadIndex)
        {
            if (CancelInputs)
            {
                return true;
            }

            return base.OnPadButtonReleased(_button, gamepadIndex);
        }
    }
}

/*
 * Runs the menu and popup screens, choosing between keyboard-and-mouse and gamepad control from
 * the input seen each frame. It keeps a stack of popups, of which only the top one sits under
 * PopupScreen.Root. Update watches input and calls SwitchControlMode, which focuses the first
 * focusable widget in gamepad mode and clears focus in keyboard mode. PushPopup and PopPopup keep
 * the stack, the covered and uncovered notifications, and focus in step with the current control
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
    public abstract class ArmadaMenuManager : MenuManager<GameWrapper>
    {
        #region Data

        private Widget _MenuScreenPreviouslyHovered;
        private Widget _PopupScreenPreviouslyHovered;
        /// <summary>
        /// Mouse position from the previous Update; Point.Zero means no position has been recorded
        /// yet.
        /// </summary>
        private Point _lastMousePos;

        #endregion

        public ArmadaMenuManager(GameWrapper _game, Style _style, ContentManager _content) : base(_game, _style, _content)
        {
            // The game's stored control mode wins when it has one; otherwise the menus start in
            // keyboard-and-mouse mode.
            CurrentControlMode = _game.CurrentControlMode ?? UIControlMode.KeyboardMouse;

            _MenuScreenPreviouslyHovered = MenuScreen.HoveredWidget;
            _PopupScreenPreviouslyHovered = PopupScreen.HoveredWidget;
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            Keys keyPressed;
            Buttons buttonPressed;
            // With no player in charge, player one's gamepad is the one watched.
            var playerInCharge = MenuScreen.Game.PlayerInCharge ?? PlayerIndex.One;

            var _mousePos = new Point(GameManager.InputMgr.MouseState.X, GameManager.InputMgr.MouseState.Y);
            // Movement is ignored while the last position is Point.Zero, so the first frame cannot
            // switch modes on its own. Example: last (0,0) and now (400,300) gives false; last
            // (400,300) and now (401,300) gives true.
            var _mouseMoving = _mousePos != _lastMousePos && _lastMousePos != Point.Zero;

            // The non-short-circuit | means WasAnyKeyPressed runs every frame even when the mouse
            // moved. Keyboard or mouse activity takes over from another mode only if controller
            // one shares the keyboard or the player in charge is the keyboard's player.
            if ( ( MenuScreen.Game.InputMgr.WasAnyKeyPressed(out keyPressed) | _mouseMoving ) && CurrentControlMode != UIControlMode.KeyboardMouse )
            {
                if ( OptionsData.Active.Other.Controller1SharesKeyboard )
                {
                    SwitchControlMode( UIControlMode.KeyboardMouse );
                }
                else if ( playerInCharge == GameManager.InputMgr.KeyboardPlayerIndex )
                {
                    SwitchControlMode( UIControlMode.KeyboardMouse );
                }
            }
            else if (MenuScreen.Game.InputMgr.WasAnyButtonPressed(playerInCharge, out buttonPressed) && CurrentControlMode != UIControlMode.Gamepad)
            {
                // Reached whenever the keyboard branch's condition is false, including while
                // already in keyboard mode; a button from the player in charge then moves to
                // gamepad mode.
                SwitchControlMode( UIControlMode.Gamepad );
            }

            // Stored after the checks so that the next frame compares against this one.
            _lastMousePos = _mousePos;
        }

        public void SwitchControlMode( UIControlMode mode )
        {
            // Modes other than gamepad and keyboard-and-mouse leave everything unchanged.
            if ( mode == UIControlMode.Gamepad )
            {
                CurrentControlMode = mode;

                // Only focus on the top level, screen can figure out what it wants under the hood
                if ( PopupStack.Count > 0 )
                {
                    // Only the top popup is searched, since it is the sole child of
                    // PopupScreen.Root; hovering is stopped after the focus moves.
                    int popupPi = (int)( PopupScreen.Game.PlayerInCharge ?? PlayerIndex.One );
                    Widget w = PopupScreen.Root.GetFirstFocusableDescendant( Direction.Down, popupPi );
                    PopupScreen.Focus( w, popupPi );
                    PopupScreen.StopHovering( new Point() );
                }
                else
                {
                    int pi = (int)( MenuScreen.Game.PlayerInCharge ?? PlayerIndex.One );

                    Widget w = MenuScreen.Root.GetFirstFocusableDescendant( Direction.Down, pi );
                    MenuScreen.Focus( w, pi );
                    MenuScreen.StopHovering( new Point() );
                }
            }
            else if ( mode == UIControlMode.KeyboardMouse )
            {
                CurrentControlMode = mode;

                int pi = (int)( MenuScreen.Game.PlayerInCharge ?? PlayerIndex.One );
                int popupPi = (int)( PopupScreen.Game.PlayerInCharge ?? PlayerIndex.One );

                Widget focus = MenuScreen.FocusedWidget[pi];
                Widget popupFocus = PopupScreen.FocusedWidget[pi];

                // Keeping focus in an EditBox also puts the mode back to Gamepad, so the switch to
                // keyboard-and-mouse does not hold while such a box is focused on either screen.
                if ( focus != null && focus is EditBox )
                {
                    // prevent gamepad dminput from penetrating edito box
                    CurrentControlMode = UIControlMode.Gamepad;
                }
                else
                {
                    MenuScreen.ClearFocus( pi );
                }

                if ( popupFocus != null && popupFocus is EditBox )
                {
                    // prevent gamepad dminput from penetrating edito box
                    CurrentControlMode = UIControlMode.Gamepad;
                }
                else
                {
                    PopupScreen.ClearFocus( popupPi );
                }
            }
        }

        #region Core

        public override void Dispose()
        {
            base.Dispose();

            // Popups still on the stack are disposed after the base manager; ones already popped
            // were disposed by PopPopup.
            foreach (var popup in PopupStack)
            {
                popup.Dispose();
            }
        }

        #endregion

        #region Management

        public override void PushPopup(Panel _popup)
        {
            // Pushing a panel that is already on the stack throws InvalidOperationException.
            if (PopupStack.Contains(_popup))
            {
                throw new InvalidOperationException("Cannot push same popup twice");
            }

            if (PopupStack.Count > 0)
            {
                // A background-hiding popup covers and hides every panel beneath it; one that does
                // not leaves them shown and sends no covered notice. With an empty stack, the menu
                // screen itself is covered.
                if (_popup.HideBackground)
                {
                    PopupStack.Peek().OnCovered();

                    foreach (var panel in PopupStack)
                    {
                        panel.Hide();
                    }
                }
            }
            else
            {
                MenuScreen.OnCovered();
            }

            PopupStack.Push(_popup);

            // The root holds only the new top popup; lower popups stay on the stack but leave the
            // screen's tree.
            PopupScreen.Root.Clear();
            PopupScreen.Root.AddChild(_popup);

            if ( CurrentControlMode == UIControlMode.Gamepad )
            {
                PopupScreen.Focus( _popup );
            }
            else
            {
                PopupScreen.ClearFocus( (int)( MenuScreen.Game.PlayerInCharge ?? PlayerIndex.One ) );
            }

            PopupScreen.OnUncovered();
        }

        public override void PopPopup(Panel _popup)
        {
            // The panel is disposed before the stack check, so a panel not on the stack is still
            // disposed before the early return.
            _popup.Dispose();

            if ( !PopupStack.Contains( _popup ) )
                return;

            bool _wasUncovered = PopupStack.Peek() == _popup;

            _popup.OnCovered();

            // Stack.ToList yields top-first order, so the list is reversed before rebuilding,
            // because the Stack constructor pushes in list order. Example: top-to-bottom C,B,A;
            // popping B gives [C,A], reversed to [A,C], rebuilt with C on top.
            List<Panel> _list = PopupStack.ToList();
            _list.Remove(_popup);
            _list.Reverse();

            mPopupStack = new Stack<Panel>(_list);

            // The screen tree changes only when the popped panel was on top. The next panel is
            // attached and, if the popped one hid the background, revealed and shown again.
            if (_wasUncovered)
            {
                PopupScreen.Root.Clear();

                if (PopupStack.Count > 0)
                {
                    var next = PopupStack.Peek();

                    PopupScreen.Root.AddChild(next);

                    if ( CurrentControlMode == UIControlMode.Gamepad )
                    {
                        PopupScreen.Focus( next );
                    }
                    else
                    {
                        PopupScreen.ClearFocus( (int)( MenuScreen.Game.PlayerInCharge ?? PlayerIndex.One ) );
                    }

                    if (_popup.HideBackground)
                    {
                        next.OnReveal();
                        next.Show();
                    }

                }
            }

            // When the stack empties, the menu screen is uncovered; otherwise the new top is
            // notified only if the popped panel hid the background.
            if (PopupStack.Count > 0)
            {
                if (_popup.HideBackground)
                {
                    PopupStack.Peek().OnUncovered();
                }
            }
            else
            {
                MenuScreen.OnUncovered();
            }
        }

        public abstract void Hide();
        public abstract void HideFast();
        public abstract void Show();
        public abstract void ShowFast();

        #endregion
    }
}

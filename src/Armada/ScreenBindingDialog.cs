/*
 * Waits for the player to press any input to rebind it. Once the show tween finishes, each Update
 * polls the input manager for a key, then a gamepad button of the player in charge, then a mouse
 * button, and passes the first one found to the callback. The two slots not used are passed as 0,
 * null and NumMouseInputs. The message text then names the captured input, and after about half a
 * second the dialog closes itself. _shown keeps polling off until the dialog is fully visible, and
 * _hiding stops Close being called again on later frames.
 */
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;

namespace Armada
{
    public class ScreenBindingDialog : ScreenMessage<ArmadaMenuManager>
    {
        bool _inputCaptured = false;
        bool _shown = false;
        bool _hiding = false;
        float _wait = 0;
        ScreenBindings.KeybindAction _keybindFunc;

        public ScreenBindingDialog(ArmadaMenuManager gameManager, ScreenBindings.KeybindAction keybindDelegate) 
            : base(gameManager, Localization.Get(LocString.MM_Bindings_PressAnyKey), PaneStyle.Small)
        {
            _keybindFunc = keybindDelegate;
            HideBackground = false;
            // Clearing the hints leaves the dialog without a button prompt, so it closes only
            // through a captured input here.
            Contents.ResetButtonHints();
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            if (_shown && !_inputCaptured)
            {
                var inputMgr = Singleton<GameInputManager>.Use;
                
                //check all keys, all buttons.  Let the first one pressed win
                Keys key = 0;
                Buttons button = Buttons.A;
                Bindings.MouseInput mouse = Bindings.MouseInput.NumMouseInputs;

                // The else-if chain gives keyboard priority when several kinds of input arrive in
                // the same frame.
                if (inputMgr.WasAnyKeyPressed(out key))
                {
                    _keybindFunc(key, null, Bindings.MouseInput.NumMouseInputs);
                    _inputCaptured = true;
                    Contents.Text = Localization.Format(LocString.MM_Bindings_KeyboardFmt, key.ToString());
                }
                else if (inputMgr.WasAnyButtonPressed(out button, Screen.Game.PlayerInCharge.GetValueOrDefault()))
                {
                    _keybindFunc(0, button, Bindings.MouseInput.NumMouseInputs);
                    _inputCaptured = true;
                    Contents.Text = Localization.Format(LocString.MM_Bindings_GamepadFmt, button.ToString());
                }
                else if (inputMgr.WasAnyMouseButtonPressed(out mouse))
                {
                    _keybindFunc(0, null, mouse);
                    _inputCaptured = true;
                    Contents.Text = Localization.Format(LocString.MM_Bindings_MouseFmt, mouse.ToString());
                }
            }

            if (_inputCaptured && !_hiding)
            {
                // The wait only accumulates after a capture; with 0.2 second frames it passes 0.5
                // on the third frame (0.6).
                _wait += _fElapsedTime;
                //hide after a wait
                if (_wait > 0.5f)
                {
                    _hiding = true;
                    Close();
                }
            }
        }

        public override Tween Show()
        {
            return base.Show().OnComplete(()=> 
            {
                _shown = true;
                // Input is allowed only once the show tween completes, the same moment polling
                // starts.
                AllowInput();
            });
        }
    }
}

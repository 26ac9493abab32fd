#region

using System;
using ArmadaData;
using ArmadaData.Bindings;
using Armada.Interfaces;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.Input;

#endregion

namespace Armada
{

    /// <summary>
    /// Manages game input bindings to handle requests from multiple input devices
    /// </summary>
    public class GameInputManager : Singleton<GameInputManager>
    {
        /// <summary>
        ///     Underlying input from source engine
        /// </summary>
        private InputManager _input;

        /// <summary>
        /// Reference to the player index of the keyboard
        /// </summary>
        public int KeyboardPlayerIndex
        {
            // Returns -1 when no player owns the keyboard, so callers comparing against a gamepad
            // index never match in that case.
            get { return _input.KeyboardPlayerIndex != null ? (int)_input.KeyboardPlayerIndex : -1; }
        }

        /// <summary>
        ///     Initializes input manager
        /// </summary>
        /// <param name="input">Underlying input manager from NuclearWinter for handling inputs</param>
        public void Init(InputManager input)
        {
            _input = input;
        }

        /// <summary>
        /// Returns the display name of the first binding found for the action, trying the gamepad
        /// first, then the mouse, then the keyboard; only gamepad 0 decides whether the gamepad
        /// binding is shown.
        /// </summary>
        public string GetActiveBindingKeyName(GameActions action)
        {
            // Prefer the gamepad, then mouse, then keyboard.
            if (_input.GamePadStates[0].IsConnected && OptionsData.Active.Bindings.Gamepad.ContainsKey(action))
            {
                return OptionsData.Active.Bindings.Gamepad[action].ToString();
            }
            if (OptionsData.Active.Bindings.Mouse.ContainsKey(action))
            {
                return OptionsData.Active.Bindings.Mouse[action].ToString();
            }
            if (OptionsData.Active.Bindings.Keyboard.ContainsKey(action))
            {
                return OptionsData.Active.Bindings.Keyboard[action].ToString();
            }
            // [NOTE]: This should only get called for unassigned bindings when the options menu is populating. In this case, return an empty string.
            return "";
        }

        /// <summary>
        /// Determines if a gameplay action is pressed from the specified gamepad
        /// </summary>
        /// <param name="action"></param>
        /// <param name="gamepadIndex"></param>
        /// <returns></returns>
        public bool IsActionPressed(GameActions action, int gamepadIndex)
        {
            // The gamepad binding is tried first; when the pad is connected but belongs to a
            // player other than the keyboard owner, the mouse and keyboard are never consulted for
            // that player.
            if (_input.GamePadStates[gamepadIndex].IsConnected)
            {
                Microsoft.Xna.Framework.Input.Buttons gamepadButton;
                if (OptionsData.Active.Bindings.Gamepad.TryGetValue(action, out gamepadButton) &&
                    _input.IsButtonDown(gamepadButton, (PlayerIndex)gamepadIndex))
                {
                    return true;
                }
                // A connected pad that is not the keyboard player's stops here, so one player's
                // keyboard cannot also drive another player's actions.
                if (ShouldIgnoreKeyboardInput(gamepadIndex))
                {
                    return false;
                }
            }

            // Reached when the pad is disconnected or belongs to the keyboard player, so a player
            // without a connected pad still falls through to mouse and keyboard.
            MouseInput mouseInput;
            if (OptionsData.Active.Bindings.Mouse.TryGetValue(action, out mouseInput) &&
                _input.IsMouseButtonDown((int)mouseInput))
            {
                return true;
            }

            Microsoft.Xna.Framework.Input.Keys keyboardKey;
            // Unlike the just-pressed and just-released checks, this does not compare gamepadIndex
            // with the keyboard player, so a disconnected pad's player also reads the keyboard
            // here.
            if (OptionsData.Active.Bindings.Keyboard.TryGetValue(action, out keyboardKey))
            {
                if (_input.KeyboardState.IsKeyDown(keyboardKey, true))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines if a gameplay action was just pressed on the specified gamepad
        /// </summary>
        /// <param name="action"></param>
        /// <param name="gamepadIndex"></param>
        /// <returns></returns>
        public bool WasActionJustPressed(GameActions action, int gamepadIndex)
        {
            // Same precedence as IsActionPressed: gamepad first, then mouse, then keyboard, with
            // non-keyboard players cut off after the gamepad.
            if (_input.GamePadStates[gamepadIndex].IsConnected)
            {
                if (OptionsData.Active.Bindings.Gamepad.ContainsKey(action) &&
                    _input.WasButtonJustPressed(OptionsData.Active.Bindings.Gamepad[action], (PlayerIndex)gamepadIndex))
                {
                    return true;
                }
                if (ShouldIgnoreKeyboardInput(gamepadIndex))
                {
                    return false;
                }
            }

            if (OptionsData.Active.Bindings.Mouse.ContainsKey(action) &&
                _input.WasMouseButtonJustPressed((int)OptionsData.Active.Bindings.Mouse[action]))
            {
                return true;
            }
            // Keyboard edges count only for the player who owns the keyboard; when no one owns it
            // the null check stops the cast from throwing.
            if (_input.KeyboardPlayerIndex != null && gamepadIndex == (int)_input.KeyboardPlayerIndex &&
                OptionsData.Active.Bindings.Keyboard.ContainsKey(action) && _input.WasKeyJustPressed(OptionsData.Active.Bindings.Keyboard[action], true))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if a gameplay action was just released on the specified gamepad
        /// </summary>
        /// <param name="action"></param>
        /// <param name="gamepadIndex"></param>
        /// <returns></returns>
        public bool WasActionJustReleased(GameActions action, int gamepadIndex)
        {
            if (_input.GamePadStates[gamepadIndex].IsConnected)
            {
                if (OptionsData.Active.Bindings.Gamepad.ContainsKey(action) &&
                    _input.WasButtonJustReleased(OptionsData.Active.Bindings.Gamepad[action],
                        (PlayerIndex)gamepadIndex))
                {
                    return true;
                }
                if (ShouldIgnoreKeyboardInput(gamepadIndex))
                {
                    return false;
                }
            }

            // The extra false argument passed to the mouse release check differs from the true
            // passed to the keyboard checks in this class.
            if (OptionsData.Active.Bindings.Mouse.ContainsKey(action) && _input.WasMouseButtonJustReleased((int)OptionsData.Active.Bindings.Mouse[action], false))
            {
                return true;
            }
            if (_input.KeyboardPlayerIndex != null && gamepadIndex == (int)_input.KeyboardPlayerIndex &&
                OptionsData.Active.Bindings.Keyboard.ContainsKey(action) && _input.WasKeyJustReleased(OptionsData.Active.Bindings.Keyboard[action], true))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if a keyboard action was just pressed
        /// </summary>
        /// <param name="action"></param>
        /// <param name="gamepadIndex"></param>
        /// <returns></returns>
        public bool WasKeyboardButtonJustPressed(GameActions action, int gamepadIndex)
        {
            // Skips the gamepad entirely, so a bound pad button never satisfies this check; the
            // keyboard lookup passes false where the other checks pass true.
            if (OptionsData.Active.Bindings.Mouse.ContainsKey(action) && _input.WasMouseButtonJustPressed((int)OptionsData.Active.Bindings.Mouse[action]))
            {
                return true;
            }

            if (_input.KeyboardPlayerIndex != null && gamepadIndex == (int)_input.KeyboardPlayerIndex &&
                OptionsData.Active.Bindings.Keyboard.ContainsKey(action) && _input.WasKeyJustPressed(OptionsData.Active.Bindings.Keyboard[action], false))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determine if a controller button for a specific action was pressed
        /// </summary>
        /// <param name="action">The action to check</param>
        /// <param name="gamepadIndex">Index of the gamepad to retrieve input from</param>
        /// <returns>True if the action was pressed</returns>
        public bool IsControllerButtonPressed(GameActions action, int gamepadIndex)
        {
            // Reads the pad state directly instead of going through the manager's per-player
            // button query.
            if (_input.GamePadStates[gamepadIndex].IsConnected &&
                OptionsData.Active.Bindings.Gamepad.ContainsKey(action) &&
                _input.GamePadStates[gamepadIndex].IsButtonDown(OptionsData.Active.Bindings.Gamepad[action]))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determine if a controller button for a specific action was just pressed
        /// </summary>
        /// <param name="action">The action to check</param>
        /// <param name="gamepadIndex">Index of the gamepad to retrieve input from</param>
        /// <returns>True if the action was just pressed</returns>
        public bool WasControllerButtonJustPressed(GameActions action, int gamepadIndex)
        {
            if (_input.GamePadStates[gamepadIndex].IsConnected &&
                OptionsData.Active.Bindings.Gamepad.ContainsKey(action) &&
                _input.WasButtonJustPressed(OptionsData.Active.Bindings.Gamepad[action], (PlayerIndex)gamepadIndex))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determine if a controller button for a specific action was just released
        /// </summary>
        /// <param name="action">The action to check</param>
        /// <param name="gamepadIndex">Index of the gamepad to retrieve input from</param>
        /// <returns>True if the action was just released</returns>
        public bool WasControllerButtonJustReleased(GameActions action, int gamepadIndex)
        {
            if (_input.GamePadStates[gamepadIndex].IsConnected &&
                OptionsData.Active.Bindings.Gamepad.ContainsKey(action) &&
                _input.WasButtonJustReleased(OptionsData.Active.Bindings.Gamepad[action], (PlayerIndex)gamepadIndex))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if a key was pressed on the keyboard
        /// </summary>
        /// <param name="keyPressed">Hit key</param>
        /// <returns></returns>
        public bool WasAnyKeyPressed(out Microsoft.Xna.Framework.Input.Keys keyPressed)
        {
            return _input.WasAnyKeyPressed(out keyPressed, true);
        }

        /// <summary>
        /// Determines if a button was pressed on the gamepad
        /// </summary>
        /// <param name="buttons">Pressed button</param>
        /// <param name="gamepadIndex">Index of the gamepad to retrieve input from</param>
        /// <returns></returns>
        public bool WasAnyButtonPressed(out Microsoft.Xna.Framework.Input.Buttons buttons, PlayerIndex gamepadIndex)
        {
            return _input.WasAnyButtonPressed(gamepadIndex, out buttons);
        }

        /// <summary>
        /// Determines if a mouse button was pressed
        /// </summary>
        /// <param name="mi"></param>
        /// <returns></returns>
        public bool WasAnyMouseButtonPressed(out MouseInput mi)
        {
            bool mousePressed = false;
            // mi defaults to LeftButton even when nothing was pressed, so callers must check the
            // return value before using it.
            mi = MouseInput.LeftButton;

            // Scans mouse button indices 0 to 6; if several are pressed in the same frame, the
            // highest index wins because later hits overwrite mi.
            for (int i = 0; i < 7; ++i)
            {
                if (_input.WasMouseButtonJustPressed(i))
                {
                    mousePressed = true;
                    mi = (MouseInput)i;
                }
            }
            return mousePressed;
        }

        /// <summary>
        ///     Determines if the keyboard input should be ignored because the controller is not the keyboard controller
        /// </summary>
        /// <param name="gamepadIndex"></param>
        /// <returns></returns>
        private static bool ShouldIgnoreKeyboardInput(int gamepadIndex)
        {
            // A player with no keyboard gets -1 from KeyboardPlayerIndex, which never equals a
            // valid index, so everyone ignores the keyboard.
            return gamepadIndex != Use.KeyboardPlayerIndex;
        }
    }
}

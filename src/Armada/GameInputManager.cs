/*
 * Translates game actions into input checks against the bindings in OptionsData, using an
 * InputManager handed in by Init. Each query looks up the action's gamepad button, mouse button
 * and keyboard key in turn. A connected gamepad is tried first, and for a connected pad, mouse and
 * keyboard are consulted only when that pad's index owns the keyboard. The controller-only and
 * keyboard-only variants split that chain so callers can treat each device separately. Init must
 * run before any other member, since every query reads _input.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.Input;
using ArmadaData;
using static ArmadaData.Bindings;

namespace Armada {
  public class GameInputManager : Singleton<GameInputManager> {
    InputManager _input;

    /// <summary>
    /// Returns -1 when no player owns the keyboard, otherwise the owner's player index as an int.
    /// </summary>
    public int KeyboardPlayerIndex {
      get {
        if (!_input.KeyboardPlayerIndex.HasValue) {
          return -1;
        }

        return (int)_input.KeyboardPlayerIndex.Value;
      }
    }

    public void Init(InputManager input) {
      _input = input;
    }

    /// <summary>
    /// Names the binding to show for an action: the gamepad button first, but only when pad 0 is
    /// connected, then the mouse, then the keyboard, or an empty string when nothing is bound.
    /// </summary>
    public string GetActiveBindingKeyName(GameActions action) {
      MouseInput mouseInput;
      Keys keyboardKey;
      Buttons gamepadButton;
      if (_input.GamePadStates[0].IsConnected) {
        if (OptionsData.Active.Bindings.Gamepad.TryGetValue(action, out gamepadButton)) {
          return gamepadButton.ToString();
        }
      }
      if (OptionsData.Active.Bindings.Mouse.TryGetValue(action, out mouseInput)) {
        return mouseInput.ToString();
      }
      if (OptionsData.Active.Bindings.Keyboard.TryGetValue(action, out keyboardKey)) {
        return keyboardKey.ToString();
      }
      return "";
    }

    /// <summary>
    /// gamepadIndex must be a valid index into GamePadStates and a valid PlayerIndex. If that pad
    /// is connected and its bound button isn't down, this returns false unless the index owns the
    /// keyboard. A disconnected pad goes straight to the mouse and keyboard checks.
    /// </summary>
    public bool IsActionPressed(GameActions action, int gamepadIndex) {
      if (_input.GamePadStates[gamepadIndex].IsConnected) {
        Buttons button;
        if (OptionsData.Active.Bindings.Gamepad.TryGetValue(action, out button)) {
          var buttonPressed = _input.IsButtonDown(button, (PlayerIndex)gamepadIndex);
          if (buttonPressed) {
            return true;
          }
        }
        if(ShouldIgnoreKeyboardInput(gamepadIndex)){
          return false;
        }
      }

      MouseInput mouseInput;
      if (OptionsData.Active.Bindings.Mouse.TryGetValue(action, out mouseInput)) {
        if (_input.IsMouseButtonDown((int)mouseInput)) {
          return true;
        }
      }
      Keys keyboardKey;
      if (OptionsData.Active.Bindings.Keyboard.TryGetValue(action, out keyboardKey)) { 
        if (_input.KeyboardState.IsKeyDown(keyboardKey, true))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Like IsActionPressed but edge-triggered. The keyboard key also counts only when gamepadIndex
    /// owns the keyboard, while the mouse counts for any index that gets this far.
    /// </summary>
    public bool WasActionJustPressed(GameActions action, int gamepadIndex) {
      if (_input.GamePadStates[gamepadIndex].IsConnected) {
        Buttons button;
        if (OptionsData.Active.Bindings.Gamepad.TryGetValue(action, out button)) {
          var buttonPressed = _input.WasButtonJustPressed(button, (PlayerIndex)gamepadIndex);
          if (buttonPressed) {
            return true;
          }
        }
        if(ShouldIgnoreKeyboardInput(gamepadIndex)){
          return false;
        }
      }

      MouseInput mouseInput;
      if (OptionsData.Active.Bindings.Mouse.TryGetValue(action, out mouseInput)) {
        if (_input.WasMouseButtonJustPressed((int)mouseInput)) {
          return true;
        }
      }
      if (_input.KeyboardPlayerIndex != null && gamepadIndex == (int)_input.KeyboardPlayerIndex.Value) {
        Keys keyboardKey;
        if (OptionsData.Active.Bindings.Keyboard.TryGetValue(action, out keyboardKey)) {
          if (_input.WasKeyJustPressed(keyboardKey, true))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Mirrors WasActionJustPressed, but for releases.
    /// </summary>
    public bool WasActionJustReleased(GameActions action, int gamepadIndex) {
      if (_input.GamePadStates[gamepadIndex].IsConnected) {
        Buttons button;
        if (OptionsData.Active.Bindings.Gamepad.TryGetValue(action, out button)) {
          var buttonReleased = _input.WasButtonJustReleased(button, (PlayerIndex)gamepadIndex);
          if (buttonReleased) {
            return buttonReleased;
          }
        }
        if(ShouldIgnoreKeyboardInput(gamepadIndex)){
          return false;
        }
      }

      MouseInput mouseInput;
      if (OptionsData.Active.Bindings.Mouse.TryGetValue(action, out mouseInput)) {
        if (_input.WasMouseButtonJustReleased((int)mouseInput, false)) {
          return true;
        }
      }
      if (_input.KeyboardPlayerIndex != null && gamepadIndex == (int)_input.KeyboardPlayerIndex.Value) {
        Keys keyboardKey;
        if (OptionsData.Active.Bindings.Keyboard.TryGetValue(action, out keyboardKey)) {
          if (_input.WasKeyJustReleased(keyboardKey, true))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Special variant for because controllers always have
    /// basically zero debounce, so doing a modal thing like
    /// holding a key to stop reactions causes like 100 actions
    /// to all get triggered.
    /// </summary>
    public bool WasKeyboardButtonJustPressed(GameActions action, int gamepadIndex) {
      // Skips the gamepad entirely: the mouse counts for any index, the keyboard only for the
      // keyboard owner.
      MouseInput mouseInput;
      if (OptionsData.Active.Bindings.Mouse.TryGetValue(action, out mouseInput)) {
        if (_input.WasMouseButtonJustPressed((int)mouseInput)) {
          return true;
        }
      }
      if (_input.KeyboardPlayerIndex != null && gamepadIndex == (int)_input.KeyboardPlayerIndex.Value) {
        Keys keyboardKey;
        if (OptionsData.Active.Bindings.Keyboard.TryGetValue(action, out keyboardKey)) {
          if (_input.WasKeyJustPressed(keyboardKey, false))
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// See function: WasKeyboardButtonJustPressed
    /// </summary>
    public bool IsControllerButtonPressed(GameActions action, int gamepadIndex) {
      // Reads the button straight from the pad's state instead of through the InputManager
      // helpers; a disconnected pad or an unbound action gives false.
      if (_input.GamePadStates[gamepadIndex].IsConnected) {
        Buttons button;
        if (OptionsData.Active.Bindings.Gamepad.TryGetValue(action, out button)) {
          if (_input.GamePadStates[gamepadIndex].IsButtonDown(button)) {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// See function: WasKeyboardButtonJustPressed
    /// </summary>
    public bool WasControllerButtonJustPressed(GameActions action, int gamepadIndex) {
      if (_input.GamePadStates[gamepadIndex].IsConnected) {
        Buttons button;
        if (OptionsData.Active.Bindings.Gamepad.TryGetValue(action, out button)) {
          if (_input.WasButtonJustPressed(button, (PlayerIndex)gamepadIndex)) {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// See function: WasKeyboardButtonJustPressed
    /// </summary>
    public bool WasControllerButtonJustReleased(GameActions action, int gamepadIndex) {
      if (_input.GamePadStates[gamepadIndex].IsConnected) {
        Buttons button;
        if (OptionsData.Active.Bindings.Gamepad.TryGetValue(action, out button)) {
          if (_input.WasButtonJustReleased(button, (PlayerIndex)gamepadIndex)) {
            return true;
          }
        }
      }
      return false;
    }

    public bool WasAnyKeyPressed(out Keys keyPressed) {
      return _input.WasAnyKeyPressed(out keyPressed, true);
    }

    public bool WasAnyButtonPressed(out Buttons buttons, PlayerIndex gamepadIndex) {
      return _input.WasAnyButtonPressed(gamepadIndex, out buttons);
    }

    /// <summary>
    /// Checks mouse buttons 0 to 6; when several were just pressed, the highest index ends up in
    /// mi. With none pressed, mi stays LeftButton and the result is false.
    /// </summary>
    public bool WasAnyMouseButtonPressed(out MouseInput mi)
    {
      bool input = false;
      mi = MouseInput.LeftButton;

      for (int i = 0; i < 7; i++)
      {
        if (_input.WasMouseButtonJustPressed(i))
        {
          input = true;
          mi = (MouseInput)i;
        }
      }
      return input;
    }

    /// <summary>
    /// Goes through the singleton instance rather than this one. With keyboard owner 0, index 1
    /// yields true, so mouse and keyboard are skipped for that pad. With no owner the property is
    /// -1, so every index yields true.
    /// </summary>
    private static bool ShouldIgnoreKeyboardInput(int gamepadIndex) {
      return gamepadIndex != Use.KeyboardPlayerIndex;
    }
  }
}

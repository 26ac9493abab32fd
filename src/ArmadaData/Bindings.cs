/*
 * Maps game actions to default inputs in three separate tables: gamepad buttons, keyboard keys and
 * mouse inputs, each keyed by GameActions. An action may appear in any, all or none of them;
 * unlisted ones, such as MoveUpAlt on the gamepad, simply have no entry. The same physical input
 * is reused across action groups, for example Space for BuildStructure and ObserverSwitchFocus,
 * and V for both ObserverToggleVisibility and ReactionChatDown. The tables themselves do not
 * prevent such overlaps.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using System.Xml.Serialization;

namespace ArmadaData {
  /*
   * Holds the Key to Button bindings for the game.
   * 
   * Sets defaults in constructor.
   */
  public class Bindings {
    /// <summary>
    /// Members take their integer values from their order, so inserting one shifts every later
    /// value; OBSERVER_CONTROLS sits between groups and gets no binding in the constructor.
    /// </summary>
    public enum GameActions {
      SellStructure,
      BuildStructure,
      RallyGroup1,
      RallyGroup2,
      SelectStructureLeft,
      SelectStructureRight,
      SelectStructureLeftAlt,
      SelectStructureRightAlt,
      Pause,
      ShowHelp,
      ShowMissionHint,
      WarpHome,
      MoveUp,
      MoveDown,
      MoveLeft,
      MoveRight,
      MoveUpAlt,
      MoveDownAlt,
      MoveLeftAlt,
      MoveRightAlt,
      SelectUnit1,
      SelectUnit2,
      SelectUnit3,
      SelectUnit4,
      SelectUnit5,
      SelectUnit6,
      SelectUnit7,
      SelectUnit8,
      SelectUnit9,
      SelectUnit0,

      // Observer keys
      OBSERVER_CONTROLS,
      ZoomIn,
      ZoomOut,
      ObserverSwitchFocus,
      ObserverToggleFocusLock,
      ObserverToggleVisibility,
      ObserverToggleZoom,
      ObserverIncrementInfoView,

      // Quick Chat keys
      ReactionChatUp,
      ReactionChatLeft,
      ReactionChatDown,
      ReactionChatRight,
    } // GameActions

    /// <summary>
    /// Five buttons plus the two scroll directions; NumMouseInputs is last, so its value, 7, equals
    /// the number of real inputs.
    /// </summary>
    public enum MouseInput {
      LeftButton,
      MiddleButton,
      RightButton,
      XButton1,
      XButton2,
      ScrollDown,
      ScrollUp,

      NumMouseInputs
    } // MouseInput

    /// <summary>
    /// Three nullable slots, one per input kind, each null until set.
    /// </summary>
    public class Binding {
      public Buttons? Button;
      public Keys? Key;
      public MouseInput? MouseInput;
    }

    /// <summary>
    /// Each table maps an action to a single input, so an action has at most one gamepad button,
    /// one key and one mouse input.
    /// </summary>
    public SerializableDictionaryEnum<GameActions, Buttons> Gamepad = new SerializableDictionaryEnum<GameActions, Buttons>();

    public SerializableDictionaryEnum<GameActions, Keys> Keyboard = new SerializableDictionaryEnum<GameActions, Keys>();

    public SerializableDictionaryEnum<GameActions, MouseInput> Mouse = new SerializableDictionaryEnum<GameActions, MouseInput>();

    public Bindings() {
      Gamepad[GameActions.BuildStructure] = Buttons.A;
      Gamepad[GameActions.SellStructure] = Buttons.B;
      Gamepad[GameActions.WarpHome] = Buttons.X;
      Gamepad[GameActions.RallyGroup1] = Buttons.LeftTrigger;
      Gamepad[GameActions.RallyGroup2] = Buttons.RightTrigger;
      Gamepad[GameActions.MoveUp] = Buttons.LeftThumbstickUp;
      Gamepad[GameActions.MoveDown] = Buttons.LeftThumbstickDown;
      Gamepad[GameActions.MoveRight] = Buttons.LeftThumbstickRight;
      Gamepad[GameActions.MoveLeft] = Buttons.LeftThumbstickLeft;
      Gamepad[GameActions.SelectStructureLeft] = Buttons.RightThumbstickLeft;
      Gamepad[GameActions.SelectStructureRight] = Buttons.RightThumbstickRight;
      Gamepad[GameActions.SelectStructureLeftAlt] = Buttons.LeftShoulder;
      Gamepad[GameActions.SelectStructureRightAlt] = Buttons.RightShoulder;
      Gamepad[GameActions.Pause] = Buttons.Start;
      Gamepad[GameActions.ShowHelp] = Buttons.Back;
      Gamepad[GameActions.ShowMissionHint] = Buttons.Y;

      // A, B, X and RightShoulder are assigned a second time here, already used above for
      // BuildStructure, SellStructure, WarpHome and SelectStructureRightAlt; the keys differ, so
      // nothing is overwritten.
      Gamepad[GameActions.ObserverSwitchFocus] = Buttons.A;
      Gamepad[GameActions.ObserverToggleFocusLock] = Buttons.B;
      Gamepad[GameActions.ObserverToggleVisibility] = Buttons.X;
      Gamepad[GameActions.ObserverIncrementInfoView] = Buttons.RightShoulder;

      Gamepad[GameActions.ReactionChatUp] = Buttons.DPadUp;
      Gamepad[GameActions.ReactionChatLeft] = Buttons.DPadLeft;
      Gamepad[GameActions.ReactionChatRight] = Buttons.DPadRight;
      Gamepad[GameActions.ReactionChatDown] = Buttons.DPadDown;

      // Only four actions get mouse defaults: the two rally groups on the left and right buttons,
      // and structure selection on the wheel, with scroll up for left.
      Mouse[GameActions.RallyGroup1] = MouseInput.LeftButton;
      Mouse[GameActions.RallyGroup2] = MouseInput.RightButton;

      Mouse[GameActions.SelectStructureLeft] = MouseInput.ScrollUp;
      Mouse[GameActions.SelectStructureRight] = MouseInput.ScrollDown;

      // WASD and the arrow keys are bound to the Move and MoveAlt pairs in the same directions.
      Keyboard[GameActions.MoveUp] = Keys.W;
      Keyboard[GameActions.MoveDown] = Keys.S;
      Keyboard[GameActions.MoveRight] = Keys.D;
      Keyboard[GameActions.MoveLeft] = Keys.A;
      Keyboard[GameActions.MoveUpAlt] = Keys.Up;
      Keyboard[GameActions.MoveDownAlt] = Keys.Down;
      Keyboard[GameActions.MoveRightAlt] = Keys.Right;
      Keyboard[GameActions.MoveLeftAlt] = Keys.Left;
      Keyboard[GameActions.SelectStructureLeft] = Keys.Q;
      Keyboard[GameActions.SelectStructureRight] = Keys.E;
      Keyboard[GameActions.BuildStructure] = Keys.Space;
      Keyboard[GameActions.SellStructure] = Keys.LeftShift;
      Keyboard[GameActions.WarpHome] = Keys.R;
      Keyboard[GameActions.Pause] = Keys.Escape;
      Keyboard[GameActions.ShowHelp] = Keys.F1;
      Keyboard[GameActions.ShowMissionHint] = Keys.Tab;
      // ZoomIn takes the closing bracket and ZoomOut the opening one; ObserverToggleZoom gets no
      // default on any device.
      Keyboard[GameActions.ZoomIn] = Keys.OemCloseBrackets;
      Keyboard[GameActions.ZoomOut] = Keys.OemOpenBrackets;

      // Space repeats BuildStructure's key, and V is also ReactionChatDown below; the table allows
      // this because it is keyed by action, not by input.
      Keyboard[GameActions.ObserverSwitchFocus] = Keys.Space;
      Keyboard[GameActions.ObserverToggleFocusLock] = Keys.Back;
      Keyboard[GameActions.ObserverToggleVisibility] = Keys.V;
      Keyboard[GameActions.ObserverIncrementInfoView] = Keys.Y;

      // Number-row keys D1 to D9 then D0 go to SelectUnit1 to SelectUnit0, in the keyboard's
      // left-to-right order.
      Keyboard[GameActions.SelectUnit1] = Keys.D1;
      Keyboard[GameActions.SelectUnit2] = Keys.D2;
      Keyboard[GameActions.SelectUnit3] = Keys.D3;
      Keyboard[GameActions.SelectUnit4] = Keys.D4;
      Keyboard[GameActions.SelectUnit5] = Keys.D5;
      Keyboard[GameActions.SelectUnit6] = Keys.D6;
      Keyboard[GameActions.SelectUnit7] = Keys.D7;
      Keyboard[GameActions.SelectUnit8] = Keys.D8;
      Keyboard[GameActions.SelectUnit9] = Keys.D9;
      Keyboard[GameActions.SelectUnit0] = Keys.D0;

      // Quick-chat sits on Z, X, C and V, with Right on C and Down on V, an order unlike the D-pad
      // layout used for the same actions on the gamepad.
      Keyboard[GameActions.ReactionChatUp] = Keys.Z;
      Keyboard[GameActions.ReactionChatLeft] = Keys.X;
      Keyboard[GameActions.ReactionChatRight] = Keys.C;
      Keyboard[GameActions.ReactionChatDown] = Keys.V;
    } // ctor
  } // class Bindings
} // namespace

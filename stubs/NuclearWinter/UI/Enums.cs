// Stand-in for the NuclearWinter UI enums (layout anchors, focus directions, control modes, key codes).
namespace NuclearWinter.UI
{
    /// <summary>Where content sits along an axis: at its start, centred, at its end, or filling it.</summary>
    public enum Anchor
    {
        Start,
        Center,
        End,
        Fill
    }

    /// <summary>Direction of gamepad / arrow-key focus moves.</summary>
    public enum Direction
    {
        Up,
        Down,
        Left,
        Right
    }

    public enum Orientation
    {
        Horizontal,
        Vertical
    }

    /// <summary>The input device the menus currently follow.</summary>
    public enum UIControlMode
    {
        KeyboardMouse,
        Gamepad,
        Mouse
    }

    public enum CheckBoxState
    {
        Unchecked,
        Checked,
        Inconsistent
    }

    /// <summary>Text-editing keys, as the OS reports them, handed to the keyboard-focused widget.</summary>
    public enum OSKey
    {
        Back,
        Delete,
        Tab,
        Enter,
        Escape,
        Home,
        End,
        Left,
        Right,
        Up,
        Down,
        PageUp,
        PageDown,
        SelectAll,
        Copy,
        Cut,
        Paste
    }
}

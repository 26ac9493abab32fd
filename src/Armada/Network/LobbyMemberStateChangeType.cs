/*
 * Kinds of lobby member change; Null is -1, so Entered is 0 and Left is 4.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    public enum LobbyMemberStateChangeType
    {
        Null = -1,
        Entered,
        Banned,
        Disconnected,
        Kicked,
        Left
    }
}

/*
 * Lobby kinds, numbered Pending 0, Ranked 1 and Custom 2.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    public enum LobbyType
    {
        Pending = 0,
        Ranked,
        Custom
    }
}

/*
 * Pairs a session game manager with a lobby interface so both travel as one value.
 */
using Microsoft.Xna.Framework.Input;

using Armada.SessionUtil;

namespace Armada.Network
{
    public struct EventArgsGameStarted
    {
        public SessionGameManager GameManager;
        public LobbyInterface NetworkInterface;
    }
}

/*
 * Event arguments that carry a list of lobby descriptions.
 */
using System.Collections.Generic;

namespace Armada.Network
{
    public class LobbyListArgs : EventArgsNetwork
    {
        public List<Armada.Network.LobbyDescription> Lobbies;
    }
}

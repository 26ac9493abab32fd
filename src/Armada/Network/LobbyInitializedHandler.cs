using System;
using System.Collections.Generic;
using ArmadaData;

namespace Armada.Network
{
    /// <summary>
    /// Delegate for when the lobby has been initialized with player identities.
    /// </summary>
    /// <param name="players"></param>
    /// <param name="localIndex"></param>
    public delegate void LobbyInitializedHandler(List<PlayerId> players, byte localIndex);
}

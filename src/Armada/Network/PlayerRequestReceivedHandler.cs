using System;
using System.Linq;
using ArmadaData;

namespace Armada.Network
{
    /// <summary>
    /// Delegate for when a lobby player receives a request whether from
    /// a local lobby or online lobby to perform a specific operation
    /// such as updating something about another player or requesting
    /// a game's start.
    /// 
    /// <para>These are requests because operations such as updates are only
    /// true when the player representing the host lobby slot approves of
    /// the request.</para>
    /// </summary>
    /// <param name="identity"></param>
    /// <param name="data"></param>
    /// <param name="dataLength"></param>
    public delegate void PlayerRequestReceivedHandler(PlayerId identity, byte[] data, int dataLength);
}

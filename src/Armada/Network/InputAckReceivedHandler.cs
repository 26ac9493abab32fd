using System;
using ArmadaData;

namespace Armada.Network
{
    /// <summary>
    /// Delegate for when an input acknowledgement has been received.
    /// </summary>
    /// <param name="identity"></param>
    /// <param name="playerIndex"></param>
    /// <param name="startTimeStamp"></param>
    /// <param name="endTimestamp"></param>
    public delegate void InputAckReceivedHandler(PlayerId identity, int playerIndex, UInt32 startTimeStamp, UInt32 endTimestamp);
}

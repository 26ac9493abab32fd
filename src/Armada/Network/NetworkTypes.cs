using ArmadaData;
using Microsoft.Xna.Framework;

namespace Armada.Network
{
    /// <summary>
    /// Used to denote which network type a given player slot is based on.
    /// </summary>
    public enum NetworkTypes
    {
        /// <summary>
        /// Local is zero, so a default slot is treated as a local player.
        /// </summary>
        Local = 0,
        Remote,
        Bot
    }
}

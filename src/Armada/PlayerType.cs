using ArmadaData;

namespace Armada
{
    /// <summary>
    /// What type of player a given player is.
    /// </summary>
    public enum PlayerType : byte
    {
        /// <summary>
        /// Pending is zero, so a default or unset value reads as not yet decided.
        /// </summary>
        Pending = 0,
        Spectator,
        Player,
    }
}

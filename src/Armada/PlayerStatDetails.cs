using ArmadaData;

namespace Armada
{
    /// <summary>
    /// The stats that are tracked across all games/campaign missions that
    /// a player plays.
    /// </summary>
    public enum PlayerStatDetails
    {
        /// <summary>
        /// Stat kinds counted for each player; new stats go before NumDetails.
        /// </summary>
        Wins = 0,
        Losses,
        Power,

        /// <summary>
        /// Count of the stat kinds, usable as an array size; it must stay last.
        /// </summary>
        NumDetails
    }
}

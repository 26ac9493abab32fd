using System.Linq;
using Microsoft.Xna.Framework.Input;


namespace Armada
{
    /// <summary>
    /// Denotes what section of the match the player's are in 
    /// from initial connection to commander selection to deck
    /// selection and beyond.
    /// </summary>
    public enum MatchProgress : byte
    {
        /// <summary>
        /// Values run in match order, so comparisons such as "at least MP_Starting" depend on this
        /// ordering being kept.
        /// </summary>
        MP_AwaitingMatchPartner = 0,
        MP_ChoosingCommander,
        MP_ChoosingDecks,
        MP_Starting,
        MP_InProgress,
    }
}

using Microsoft.Xna.Framework.Input;


namespace Armada
{
    /// <summary>
    /// State of the player within a lobby such as choosing
    /// a deck, readying up, or choosing a personality.
    /// </summary>
    public enum PlayerLobbyState : byte
    {
        /// <summary>
        /// Stored as a byte, so every value must stay between 0 and 255.
        /// </summary>
        ChoosingCommander = 0,
        ChoosingTeam,
        ChoosingPersonality,
        ChoosingDeck,
        Ready,
    }
}

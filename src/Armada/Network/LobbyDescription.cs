using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    /// <summary>
    /// A description of what a given lobby consists of on a platform's matchmaking scehme.
    /// </summary>
    public struct LobbyDescription
    {
        /// <summary>
        /// Platform identifier of the lobby that this description summarises.
        /// </summary>
        public LobbyId Id;
        /// <summary>
        /// Name to display in the list of lobbies.
        /// </summary>
        public string     Name;
        /// <summary>
        /// Number of spots available for spectators or players to join the game.
        /// </summary>
        public int        PlayerSlotsAvailable;
        /// <summary>
        /// Map/World the lobby is being played on.
        /// </summary>
        public SessionDescription WorldDescription;
        /// <summary>
        /// What the game's going on.
        /// </summary>
        public MatchProgress MatchProgress;
        /// <summary>
        /// Elapsed match time as advertised by the lobby.
        /// </summary>
        public float MatchTime;
        /// <summary>
        /// Used to verify all players have the same version before starting an online game together.
        /// </summary>
        public string VersionHash;
        /// <summary>
        /// True when the lobby affects rankings.
        /// </summary>
        public bool IsRanked;
        /// <summary>
        /// True when the lobby keeps players on other platforms out.
        /// </summary>
        public bool CrossplayDisabled;
    };
}

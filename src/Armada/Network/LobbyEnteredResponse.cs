using Microsoft.Xna.Framework.Input;


namespace Armada.Network
{
    /// <summary>
    /// Outcome of an attempt to enter a platform lobby.
    /// </summary>
    public enum LobbyEnteredResponse
    {
        /// <summary>
        /// Any failure without a specific reason is reported as ErrorCatchAll.
        /// </summary>
        Success = 0,
        LobbyDoesNotExist,
        LobbyFull,
        NotAllowed,
        Banned,
        ErrorCatchAll
    }
}

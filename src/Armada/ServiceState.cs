using Microsoft.Xna.Framework.Input;


namespace Armada
{
    /// <summary>
    /// Different possible states that effect whether
    /// the game can consider itself "connected" to a
    /// platform's matchmaking service
    /// </summary>
    public enum ServiceState
    {
        /// <summary>
        /// NotInUse is zero, so a default value means the service is not being used rather than
        /// failed.
        /// </summary>
        NotInUse = 0,
        Using,
        NoService,
        NoInternet,
        /// <summary>
        /// The user logged off the service; platform state changes leave it as it is.
        /// </summary>
        LoggedOff
    }
}

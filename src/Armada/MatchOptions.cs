using ArmadaData;
using Microsoft.Xna.Framework;
using Armada.Graphics;

namespace Armada
{
    /// <summary>
    /// Settings chosen when a match or lobby is set up; a default instance leaves the strings null
    /// and every flag false.
    /// </summary>
    public struct MatchOptions
    {
        /// <summary>
        /// Sets which players are able to observe the match while it occurs.
        /// </summary>
        public MatchAccessibility Accessibility;
        /// <summary>
        /// Description of the match world.
        /// </summary>
        public SessionDescription World;
        /// <summary>
        /// Sets whether the lobby owner is a player, the default host, or what.
        /// </summary>
        public LobbyOwnerRole OwnerRole;
        /// <summary>
        /// The seed used to set the initial random state of the match world
        /// instance.
        /// </summary>
        public string WorldSeed;
        /// <summary>
        /// Determines whether the session information panel used to display
        /// the match world information.
        /// </summary>
        public bool ShowWorldInUi;
        /// <summary>
        /// Used to determine whether a lobby will impact rankings or not.
        /// </summary>
        public Network.LobbyType LobbyType;
        /// <summary>
        /// If not empty, this is the password that is required to join the
        /// lobby
        /// </summary>
        public string LobbyPassword;
        /// <summary>
        /// If false, platforms that support crossplay are not fenced apart.
        /// </summary>
        public bool DisableCrossplay;
        /// <summary>
        /// Only stored here; what a mod test changes is decided by the code that reads this flag.
        /// </summary>
        public bool IsModTest;
    }
}

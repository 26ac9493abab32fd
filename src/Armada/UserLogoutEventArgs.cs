/*
 * Describes a logout: the user, its offline name and whether it was active.
 */
using Microsoft.Xna.Framework.Input;


namespace Armada
{
    public struct UserLogoutEventArgs
    {
        public User User;
        public string OfflineName;
        public bool WasActiveUser;
    }
}

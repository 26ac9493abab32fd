/*
 * Carries the previous and the new user when the active user changes.
 */
namespace Armada
{
    public struct ActiveUserChangedEventArgs
    {
        public User Prev;
        public User User;
    }
}

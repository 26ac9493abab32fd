/*
 * Four posture phases numbered in order: Inactive 0, Entry 1, Active 2, Exit 3.
 */
namespace Armada
{
    public enum PostureState
    {
        Inactive = 0,
        Entry,
        Active,
        Exit
    }
}

/*
 * Five posture kinds numbered from CLOAK at 0; NUM_POSTURE_TYPES follows them at 5.
 */
namespace Armada
{
    public enum PostureType
    {
        CLOAK = 0,
        SIEGE,
        FLYING,
        BURROW_HOME,
        BURIED,
        NUM_POSTURE_TYPES
    }
}

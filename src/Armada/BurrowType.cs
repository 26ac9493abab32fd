/*
 * Enumerates burrow kinds: initial spawn, burrow and death, with fixed values.
 */
namespace Armada
{
    public enum BurrowType
    {
        INITIAL_SPAWN = 0,
        BURROW = 1,
        DEATH = 2,
    }
}

/*
 * A match's visibility setting: public (0) or private (1).
 */
namespace Armada
{
    public enum MatchAccessibility
    {
        Public = 0,
        Private = 1,
    }
}

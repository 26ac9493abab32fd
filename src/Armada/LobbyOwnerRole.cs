/*
 * Whether the lobby owner takes part as a player or as a spectator.
 */
namespace Armada
{
    public enum LobbyOwnerRole
    {
        Player = 0,
        Spectator = 1,
    }
}

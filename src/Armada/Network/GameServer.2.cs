/*
 * Declares GameServer as a singleton type with no members of its own here.
 */
#region

using                       ArmadaData;
using                       Armada.PlayerState;
using                       Armada.Utils;

#endregion

namespace                   Armada.Network
{
    public class GameServer : Singleton<GameServer> {
    }
}

/*
 * Declares a singleton server type with no fields and an empty constructor.
 */
using Armada.Utils;

namespace Armada.Network
{
    public class GameServer : Singleton<GameServer>
    {
        public GameServer()
        {
        }
    }
}

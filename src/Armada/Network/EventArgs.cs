/*
 * Carries the results of network and lobby operations to listeners. EventArgsNetwork holds an
 * error code and text that every subclass inherits, and each subclass adds the lobby or match data
 * its event needs. EventArgsLobbyLeft sets its values once, in its constructor.
 * EventArgsLobbyDataChanged derives from System.EventArgs instead, so it has no error fields and
 * pairs the lobby info from before and after a change.
 */
#region

using System.Collections.Generic;
using ArmadaData;

#endregion

namespace Armada.Network
{
    public class EventArgsNetwork {
        public int Error;
        public string ErrorString;
    }

    public class EventArgsGameEnded : EventArgsNetwork {
        public int winner;
    }

    public class EventArgsGameInvite : EventArgsNetwork {
        public LobbyId lobbyId;
    }
    public class EventArgsLobbyCreated : EventArgsNetwork {
        public LobbyId lobbyId;
    }

    public class EventArgsLobbyEntered : EventArgsNetwork {
        public LobbyInfo InitialLobbyInfo;
        public Dictionary<LobbyHashKeys, object> LobbyEnterParams;
        public Dictionary<LobbyHashKeys, object> PlayerEnterParams;
        public LobbyId LobbyId;
    }

    public class EventArgsLobbyLeft : EventArgsNetwork {
        public readonly LobbyId LobbyId;
        public readonly string Reason;

        public EventArgsLobbyLeft(LobbyId lobbyid, string reason) {
            LobbyId = lobbyid;
            Reason = reason;
        }
    }

    public class EventArgsLobbyDataChanged : System.EventArgs {
        public LobbyInfo OldInfo;
        public LobbyInfo NewInfo;
    }
}

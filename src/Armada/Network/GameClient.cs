using System;
using System.Collections.Generic;

using ArmadaDebug;
using static ArmadaDebug.DebugTools;
using ArmadaData;
using static Armada.Network.Messages;
using Armada.Utils;

namespace Armada.Network
{
#if false // repeat the delegates in Network/*Handler.cs, which are built
    public delegate void LobbyDataEntryUpdateHandler(PlayerId from, LobbyHashKeys type, string value);
    public delegate void InputReceivedHandler(PlayerId from, int playerIndex, FrameEvent.FrameEventInput e, ushort hash);
    public delegate void InputAckReceivedHandler(PlayerId from, int playerIndex, uint startTimeStamp, uint endTimeStamp);
    public delegate void PlayerRequestReceivedHandler(PlayerId id, byte[] data, int dataLength);
#endif
    
    /// <summary>
    /// Singleton that queues outgoing messages per remote machine and parses incoming packets each
    /// frame. Queued messages only leave when SendMsgQueue runs.
    /// </summary>
    public class GameClient : Singleton<GameClient>
    {
        /// <summary>
        /// Each payload that SendMsgQueue builds from a queue is packed to at most this many bytes.
        /// </summary>
        public const int MaxBytesCombinedMessages = 1200;

        public event LobbyDataEntryUpdateHandler EventLobbyDataEntryUpdate;
        public event InputReceivedHandler EventInputReceived;
        public event InputAckReceivedHandler EventInputAckReceived;
        public event PlayerRequestReceivedHandler EventPlayerRequestReceived;
        
        public GameClient()
        {
            // Subscribes for the lifetime of the singleton, so the queues of removed players are
            // dropped.
            PlayerGroup.Active.OnRemovePlayer.Listen(OnRemovePlayer);
        }

        void OnRemovePlayer(object sender, Player player)
        {
            DebugTools.Write("GameClient.OnRemovePlayer(); player.Identity={0}", player.Identity.ToDebugString(),
                                DebugTools.Categories.SteamAPI, DebugTools.Importance.WARNING);

            // Remove outgoing and outgoingReliable, so nothing else gets sent 
            // (specifically, we need to remove the Player Changed packet, so the remaining players dont receive them)
            if (_outgoing.ContainsKey(player.Identity.NetId))
            {
                // Queues are keyed by NetId, so this drops pending messages for every player
                // sharing that machine id, not just this slot.
                _outgoing.Remove(player.Identity.NetId);
            }
            if (_outgoingReliable.ContainsKey(player.Identity.NetId))
            {
                _outgoingReliable.Remove(player.Identity.NetId);
            }
        }

        /// <summary>
        /// Per-machine queues of boxed message structs. Lists are created on the first send and
        /// kept after being emptied. Reliable and unreliable traffic never share a list.
        /// </summary>
        Dictionary<NetPlayerId,List<object>> _outgoing = new Dictionary<NetPlayerId, List<object>>();
        Dictionary<NetPlayerId,List<object>> _outgoingReliable = new Dictionary<NetPlayerId, List<object>>();

        public void SendIntro(PlayerId to) {
            MsgIntroduction msg = new MsgIntroduction(true);
            
            Send(msg,to,false);
        }

        public void SendPlayerRequest(PlayerId lobbyOwner, byte[] data, int dataLength)
        {
            MsgLobbyPlayerRequest msg = new MsgLobbyPlayerRequest(data,dataLength);

            Send(msg,lobbyOwner,true);
        }

        /// <summary>
        /// Precondition: e.Event must be a FrameEventInput, otherwise GameInput is read through a
        /// null reference. The player index goes out as a byte, so only 0 to 255 arrive intact.
        /// </summary>
        public void SendGameInput(PlayerId to, int fromPlayerIndex, GameEventWithHash e)
        {
            DebugTools.Assert(e != null, "GameEventWithHash e is null.");
            DebugTools.Info(Categories.NetTraffic)?.Emit(
                "SEND INP: {0}[{1}] from:{2} to:{3}", e.Event.TimeStamp, e.Hash, fromPlayerIndex, to.ToDebugString());
            uint timeStamp = e.Event.TimeStamp;
            Input input = (e.Event as FrameEvent.FrameEventInput).GameInput;
            // A zero hash selects the shorter message. The receiver reports plain inputs with hash
            // 0, so a real hash of 0 cannot be told apart from no hash.
            if (e.Hash != 0)
            {
                MsgGameInputWithHash msg = new MsgGameInputWithHash(timeStamp, input, (byte)fromPlayerIndex, e.Hash);
                Send(msg,to,false);
            }
            else
            {
                MsgGameInput msg = new MsgGameInput(timeStamp, input, (byte)fromPlayerIndex);
                Send(msg,to,false);
            }
        }

        public void SendGameInputAck(PlayerId to, int playerIndex, uint startTimeStamp, uint endTimeStamp) {

            DebugTools.Write("SEND ACK: {0} -> {1} ({2}), {3}", 
                                            startTimeStamp, endTimeStamp, to.Slot,to, DebugTools.Categories.NetTraffic, DebugTools.Importance.VERBOSE);

            MsgGameInputAck msg = new MsgGameInputAck(startTimeStamp,endTimeStamp,(byte)playerIndex);
            Send(msg,to,false);
        }

        // This iterates through the list of remote players and sends pending msgs
        public void SendMsgQueue()
        {
            // Players on the primary local machine, and any slot below 4, are never sent to.
            // Remote identities built in GetIncomingPacket use slot 4.
            NetPlayerId localNetId = Party.PrimaryLocalPlayer.NetId;
            
            foreach (Player player in PlayerGroup.Active.Players) 
            {
                bool isLocal = player.Identity.NetId == localNetId;
                bool isLocalPlayer = (player.Identity.Slot < 4);
                if (!isLocal && !isLocalPlayer) 
                {
                    List<object> lst;
                    if (_outgoing.Count > 0 && _outgoing.TryGetValue(player.Identity.NetId,out lst)) {
                        while (lst.Count > 0) {
                            byte[] msgs;
                            int numMsgs;
                            // Returns how many list entries were packed into msgs; those entries
                            // are removed from the front before sending.
                            numMsgs = MsgUtils.StructureListToByteArray(lst,out msgs,MaxBytesCombinedMessages);
                            if (numMsgs != 0) {
                                lst.RemoveRange(0,numMsgs);
                                SendMessage(player.Identity,msgs,msgs.Length,false);
                            }
                        }
                    }

                    // The reliable queue is flushed after the unreliable one, so order between the
                    // two queues is not kept.
                    if (_outgoingReliable.Count > 0 && _outgoingReliable.TryGetValue(player.Identity.NetId,out lst)) {
                        while (lst.Count > 0) {
                            byte[] msgs;
                            int numMsgs;
                            numMsgs = MsgUtils.StructureListToByteArray(lst,out msgs,MaxBytesCombinedMessages);
                            if (numMsgs != 0) {
                                lst.RemoveRange(0,numMsgs);
                                SendMessage(player.Identity,msgs,msgs.Length,true);
                            }
                        }
                    }
                }
            }
        }

        public void Update(float elapsedTime) {
        
            uint size;
            PlayerId from;
            byte[] msg;
            // Drains every pending packet in one call. Each packet may hold several messages
            // packed back to back.
            while (GetIncomingPacket(out from, out size, out msg)) {

                int index = 0;
                bool foundBadMsg = false; // abort msg if it contains a bad msg.
                // A packet is abandoned at its first truncated, invalid or unknown message. The
                // rest of that packet is skipped and the next packet is read.
                while (msg != null && (index < size - 1) && index < msg.Length && !foundBadMsg) {

                    
                    // The type byte is not skipped separately. Each struct is read starting at it,
                    // so the byte counts within that struct's marshalled size, and sender and
                    // receiver must agree on the layout.
                    MessageType msgType = (MessageType)msg[index];
                    switch (msgType) {
                        case MessageType.Introduction:
                            DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC INTRO: {0}",from.ToDebugString());
                            // Checking room first keeps ByteArrayToStructure from reading past the
                            // received size or the array.
                            if (!HasRoomFor<MsgIntroduction>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgIntroduction msgInt = MsgUtils.ByteArrayToStructure<MsgIntroduction>(msg,index);
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgInt);
                            break;
                        case MessageType.LobbyPlayerChange:
                            DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC LOBBY PLAYER CHANGE: {0}",from.ToDebugString());
                            if (!HasRoomFor<MsgLobbyPlayerChange>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgLobbyPlayerChange msgLPC = MsgUtils.ByteArrayToStructure<MsgLobbyPlayerChange>(msg,index);
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgLPC);
                            break;
                        case MessageType.LobbyPlayerRequest:
                            DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC LOBBY PLAYER REQUEST: {0}",from.ToDebugString());
                            if (!HasRoomFor<MsgLobbyPlayerRequest>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgLobbyPlayerRequest msgLPR = MsgUtils.ByteArrayToStructure<MsgLobbyPlayerRequest>(msg,index);
                            // DataLength comes from the wire, so it is checked against the array
                            // it claims to describe before the data reaches listeners.
                            if (msgLPR.Data == null || msgLPR.DataLength < 0 || msgLPR.DataLength > msgLPR.Data.Length) { foundBadMsg = true; break; }
                            if (EventPlayerRequestReceived != null) {
                                EventPlayerRequestReceived(from,msgLPR.Data,msgLPR.DataLength);
                            }
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgLPR);
                            break;
                        case MessageType.LobbyData:
                            DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC LOBBY DATA: {0}",from.ToDebugString());
                            if (!HasRoomFor<MsgLobbyData>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgLobbyData msgLD = MsgUtils.ByteArrayToStructure<MsgLobbyData>(msg,index);
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgLD);
                            break;
                        case MessageType.StartGame:
                            DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC StartGame: {0}",from.ToDebugString());
                            if (!HasRoomFor<MsgGameStart>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgGameStart msgSG = MsgUtils.ByteArrayToStructure<MsgGameStart>(msg,index);
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgSG);
                            break;
                        case MessageType.LobbyChat:
                            DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC LobbyChat: {0}",from.ToDebugString());
                            if (!HasRoomFor<MsgLobbyChat>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgLobbyChat msgLC = MsgUtils.ByteArrayToStructure<MsgLobbyChat>(msg,index);
                            MessageArgs chatArgs = new MessageArgs();
                            chatArgs.Id = from;
                            // The chat text arrives as a fixed char array padded with nulls;
                            // trimming removes the padding.
                            chatArgs.Message = new string(msgLC.Msg).Trim('\0');
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgLC);
                            break;
                        case MessageType.GameInput: {
                            if (!HasRoomFor<MsgGameInput>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgGameInput msgGI = MsgUtils.ByteArrayToStructure<MsgGameInput>(msg,index);
                            if (EventInputReceived  != null)
                            {
                                FrameEvent.FrameEventInput evt = new FrameEvent.FrameEventInput(msgGI.TimeStamp,msgGI.GameInput);
                                EventInputReceived(from,msgGI.PlayerIndex,evt,0);
                            }
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgGI);
                            break;
                        }
                        case MessageType.GameInputWithHash: {
                            if (!HasRoomFor<MsgGameInputWithHash>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgGameInputWithHash msgGIH = MsgUtils.ByteArrayToStructure<MsgGameInputWithHash>(msg,index);
                            if (EventInputReceived  != null)
                            {
                                FrameEvent.FrameEventInput evt = new FrameEvent.FrameEventInput(msgGIH.TimeStamp,msgGIH.GameInput);
                                EventInputReceived(from,msgGIH.PlayerIndex,evt,msgGIH.Hash);
                            }
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgGIH);
                            break;
                        }
                        case MessageType.GameInputAck: {
                            if (!HasRoomFor<MsgGameInputAck>(msg, size, index)) { foundBadMsg = true; break; }
                            MsgGameInputAck msgGIA = MsgUtils.ByteArrayToStructure<MsgGameInputAck>(msg,index);

                            if (EventInputAckReceived != null) {
                                EventInputAckReceived(from,msgGIA.PlayerIndex,msgGIA.Start,msgGIA.End);
                            }
                            index += System.Runtime.InteropServices.Marshal.SizeOf(msgGIA);
                            break;
                        }
                        default:
                            DebugTools.Warn(Categories.NetTraffic)?.Emit("Unkown Message Type received, index: {0}",msg[index]);
                            foundBadMsg = true;
                            break;
                    }
                }
            }
        }
        
        /// <summary>
        /// The end is computed as a long so a large index cannot overflow int. Example: index 10
        /// with an 8-byte struct ends at 18, which is rejected when size is 16. Both the reported
        /// size and the real array length must cover the struct.
        /// </summary>
        private static bool HasRoomFor<T>(byte[] msg, uint size, int index)
        {
            long end = (long)index + System.Runtime.InteropServices.Marshal.SizeOf(typeof(T));
            return index >= 0 && end <= size && end <= msg.Length;
        }

        // sends to all remote Players, skipping players on the local machine
        public void SendToAll<T>(T msg, bool reliable = false) {
         
            // Every player sharing the primary local player's NetId is skipped. The message is
            // only queued per player here, not sent.
            NetPlayerId localNetId = Party.PrimaryLocalPlayer.NetId;
            
            foreach (Player player in PlayerGroup.Active.Players) {
                if (player.Identity.NetId != localNetId) {
                    if (reliable) {                    
                        if (!_outgoingReliable.ContainsKey(player.Identity.NetId)) {
                            _outgoingReliable.Add(player.Identity.NetId,new List<object>());
                        }
                        _outgoingReliable[player.Identity.NetId].Add(msg);
                    }
                    else {
                        if (!_outgoing.ContainsKey(player.Identity.NetId)) {
                            _outgoing.Add(player.Identity.NetId,new List<object>());
                        }
                        _outgoing[player.Identity.NetId].Add(msg);
                    }
                }
            }
        }

        // Sends a message to another player, via their PlayerId
        public void Send<T>(T msg, PlayerId dstPlayerId, bool reliable = false) {
            // Only queues the message; it goes out on the next SendMsgQueue call. Queues are per
            // machine, so the slot of dstPlayerId plays no part.
            NetPlayerId to = dstPlayerId.NetId;
            if (reliable) {                    
                if (!_outgoingReliable.ContainsKey(to)) {
                    _outgoingReliable.Add(to,new List<object>());
                }
                _outgoingReliable[to].Add(msg);
            }
            else {
                if (!_outgoing.ContainsKey(to)) {
                    _outgoing.Add(to,new List<object>());
                }
                _outgoing[to].Add(msg);
            }
        }


        public bool GetIncomingPacket(out PlayerId from, out uint msgSize, out byte[] msg)
        {
            NetPlayerId netFrom;
            // Returns false whenever no platform service is active, which ends the read loop in
            // Update.
            if (PlatformManager.Use.ServiceInUse && PlatformManager.Use.GetIncomingPacket(out netFrom,out msgSize,out msg)) {
                // Incoming senders get slot 4 and an unknown name, since only the machine id comes
                // with the packet.
                from = PlayerId.PlayerEx(netFrom,PlayerId.UnknownName,PlayerId.PLAYER_IN_CHARGE_NETWORK_GAMEPAD);
                return true;
            }

            msg = null;
            from = PlayerId.Nil;
            msgSize = 0;
            return false;
        }

        // Sends a message via the active platform service
        public void SendMessage(PlayerId identity, byte[] bytes, int numBytes, bool reliable) {

            // Without an active service the bytes are discarded with no error.
            if (PlatformManager.Use.ServiceInUse) {
                PlatformManager.Use.SendMessage(identity, bytes, numBytes, reliable);
            }
        }
    }
}

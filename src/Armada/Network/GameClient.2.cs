/*
 * Moves game and lobby messages between this machine and remote players over the platform service.
 * Send, SendToAll and the Send* helpers only queue message structs per destination NetId, in
 * separate reliable and unreliable lists. SendMsgQueue later packs each list into packets of at
 * most MaxBytesCombinedMessages bytes and hands them to SendMessage. Update drains incoming
 * packets through GetIncomingPacket, decodes the messages packed into each one by their leading
 * type byte, and raises the input, ack and player request events. A player's queues are dropped
 * when PlayerGroup.Active reports that player removed.
 */
#region

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ArmadaDebug;
using Armada.PlayerState;
using Armada.Utils;
using ArmadaData;

#endregion

namespace Armada.Network
{
    /// <summary>
    /// Raised with the sender, the payload array and how many of its bytes are meaningful; Update
    /// checks that length against the array before the event fires.
    /// </summary>
    public delegate void PlayerRequestReceivedHandler(PlayerId from, byte[] data, int dataLength);

    public class GameClient : Singleton<GameClient> {
        /// <summary>
        /// Subscribes once, at construction, so that removing a player also discards anything still
        /// queued for them; see OnRemovePlayer.
        /// </summary>
        public GameClient() {
            PlayerGroup.Active.OnRemovePlayer.Listen(OnRemovePlayer);
        }

        public event LobbyDataEntryUpdateHandler EventLobbyDataEntryUpdate;
        /// <summary>
        /// Raised from Update for each decoded GameInput or GameInputWithHash message; the last
        /// argument is the hash, or 0 for plain inputs.
        /// </summary>
        public event InputReceivedHandler EventInputReceived;
        /// <summary>
        /// Raised from Update with the sender, the player index and the start and end timestamps
        /// carried by a GameInputAck message.
        /// </summary>
        public event InputAckReceivedHandler EventInputAckReceived;

        public event PlayerRequestReceivedHandler EventPlayerRequestReceived;

        /// <summary>
        /// Queues the introduction on the unreliable list; it goes out on the next SendMsgQueue.
        /// </summary>
        public void SendIntro(PlayerId to) {
            var message = new Messages.MsgIntroduction(true);
            Send(message, to);
        }

        /// <summary>
        /// Unlike the other helpers here, it queues on the reliable list; only the first dataLength
        /// bytes are meant, and the receiver checks that count against the array.
        /// </summary>
        public void SendPlayerRequest(PlayerId lobbyOwner, byte[] data, int dataLength) {
            var message = new Messages.MsgLobbyPlayerRequest(data, dataLength);
            Send(message, lobbyOwner, true);
        }

        public void SendGameInput(PlayerId to, int fromPlayerIndex, GameEventWithHash e) {
            DebugTools.Assert(e != null, "GameEventWithHash e is null.");
            DebugTools.Info(Categories.NetTraffic)?.Emit("SEND INP: {0}[{1}] from:{2} to:{3}", e.Event.TimeStamp, e.Hash, fromPlayerIndex, to.ToDebugString());


            // A hash of 0 selects the plain message; the receiving Update reports plain inputs
            // with hash 0, so the value 0 arrives as 0 either way.
            var timestamp = e.Event.TimeStamp;
            // Only the timestamp and GameInput of the event are sent, and the player index is
            // narrowed to a byte.
            var gameInput = ((e.Event as FrameEvent.FrameEventInput).GameInput);
            if (e.Hash != 0) {
                var input = new Messages.MsgGameInputWithHash(timestamp, gameInput, (byte) fromPlayerIndex, e.Hash);
                Send(input, to);
            } else {
                var plainInput = new Messages.MsgGameInput(timestamp, gameInput, (byte) fromPlayerIndex);
                Send(plainInput, to);
            }
        }

        /// <summary>
        /// Queues an unreliable ack for playerIndex, narrowed to a byte; the receiver raises
        /// EventInputAckReceived with the same start and end values.
        /// </summary>
        public void SendGameInputAck(PlayerId to, int playerIndex, uint startTimeStamp, uint endTimeStamp) {
            DebugTools.Write(
                "SEND ACK: {0} -> {1} ({2}), {3}", startTimeStamp, endTimeStamp, to.Slot, to,
                DebugTools.Categories.NetTraffic, DebugTools.Importance.VERBOSE);
            var message = new Messages.MsgGameInputAck(startTimeStamp, endTimeStamp, (byte) playerIndex);
            Send(message, to);
        }

        /// <summary>
        /// Flushes the per-destination queues; nothing queued by Send reaches the platform until
        /// this runs. Players sharing the primary local NetId or holding a slot below 4 are
        /// skipped, and their queues are left untouched.
        /// </summary>
        public void SendMsgQueue() {
            var myId = Party.PrimaryLocalPlayer.NetId;
            foreach (var player in PlayerGroup.Active.Players) {
                var isMe = player.Identity.NetId == myId;
                var isLocal = player.Identity.Slot < 4;
                if (isMe || isLocal)
                    continue;

                List<object> l;
                // send queued messages
                if (_outgoing.Count > 0 && _outgoing.TryGetValue(player.Identity.NetId, out l)) {
                    while (l.Count > 0) {
                        byte[] bytes;
                        var count = MsgUtils.StructureListToByteArray(l, out bytes, MaxBytesCombinedMessages);
                        if (count != 0) {
                            l.RemoveRange(0, count);

                            SendMessage(player.Identity, bytes, bytes.Length, false);
                        } else {
                            // A count of 0 means the head message could not be packed at all, so
                            // it is discarded to keep the loop advancing.
                            l.RemoveAt(0);
                        }
                    }
                }

                if (_outgoingReliable.Count > 0 && _outgoingReliable.TryGetValue(player.Identity.NetId, out l)) {
                    // Reliable messages that can be packed are never discarded: packing repeats
                    // until the list is empty, so each call may send several packets.
                    while (l.Count > 0) {
                        byte[] bytes;
                        var count = MsgUtils.StructureListToByteArray(l, out bytes, MaxBytesCombinedMessages);
                        if (count != 0) {
                            l.RemoveRange(0, count);

                            SendMessage(player.Identity, bytes, bytes.Length, true);
                        } else {
                            l.RemoveAt(0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drains every packet waiting on the platform this frame; elapsedTime is not read.
        /// Messages are packed back to back, each starting with its MessageType byte, and each case
        /// moves offset past its own marshalled struct.
        /// </summary>
        public void Update(float elapsedTime) {
            PlayerId from;
            uint msgSize;
            byte[] msg;
            while (GetIncomingPacket(out from, out msgSize, out msg)) {
                var offset = 0;
                // Set when a message would run past the packet or its type is unknown; the rest of
                // that packet is discarded, but the next packet is still read.
                var canceled = false;
                if (msg != null)
                    while (!canceled && offset < msgSize - 1 && offset < msg.Length) {
                        var msgType = (Messages.MessageType) msg[offset];
                        switch (msgType) {
                            case Messages.MessageType.Introduction: {
                                DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC INTRO: {0}", from.ToDebugString());
                                // Every case calls FitsInPacket before unmarshalling, so a
                                // truncated tail cancels the packet instead of reading past
                                // msgSize.
                                if (!FitsInPacket<Messages.MsgIntroduction>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgIntroduction>(msg, offset);
                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            case Messages.MessageType.LobbyPlayerChange: {
                                DebugTools.Verbose(Categories.NetTraffic)
                                    ?.Emit("REC LOBBY PLAYER CHANGE: {0}", from.ToDebugString());
                                if (!FitsInPacket<Messages.MsgLobbyPlayerChange>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgLobbyPlayerChange>(msg, offset);
                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            case Messages.MessageType.LobbyPlayerRequest: {
                                DebugTools.Verbose(Categories.NetTraffic)
                                    ?.Emit("REC LOBBY PLAYER REQUEST: {0}", from.ToDebugString());
                                if (!FitsInPacket<Messages.MsgLobbyPlayerRequest>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgLobbyPlayerRequest>(msg, offset);
                                // Rejects a payload whose declared length is negative or longer
                                // than its array before any listener sees it. Example: a 64-byte
                                // Data with DataLength 80 cancels the rest of the packet.
                                if (data.Data == null || data.DataLength < 0 || data.DataLength > data.Data.Length) {
                                    canceled = true;
                                    break;
                                }

                                EventPlayerRequestReceived(from, data.Data, data.DataLength);
                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            case Messages.MessageType.LobbyData: {
                                DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC LOBBY DATA: {0}", from.ToDebugString());
                                if (!FitsInPacket<Messages.MsgLobbyData>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgLobbyData>(msg, offset);
                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            case Messages.MessageType.StartGame: {
                                DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC StartGame: {0}", from.ToDebugString());
                                if (!FitsInPacket<Messages.MsgGameStart>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgGameStart>(msg, offset);
                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            case Messages.MessageType.LobbyChat: {
                                DebugTools.Verbose(Categories.NetTraffic)?.Emit("REC LobbyChat: {0}", from.ToDebugString());
                                if (!FitsInPacket<Messages.MsgLobbyChat>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgLobbyChat>(msg, offset);

                                var args = new MessageArgs();
                                args.Id = from;
                                args.Message = new string(data.Msg).Trim('\0');
                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            case Messages.MessageType.GameInput: {
                                if (!FitsInPacket<Messages.MsgGameInput>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgGameInput>(msg, offset);
                                // The input is built only when a listener exists; offset advances
                                // either way, so later messages in the packet still parse.
                                if (EventInputReceived != null) {
                                    var input = new FrameEvent.FrameEventInput(data.TimeStamp, data.GameInput);
                                    EventInputReceived(from, data.PlayerIndex, input, 0);
                                }

                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            case Messages.MessageType.GameInputWithHash: {
                                if (!FitsInPacket<Messages.MsgGameInputWithHash>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgGameInputWithHash>(msg, offset);
                                if (EventInputReceived != null) {
                                    var input = new FrameEvent.FrameEventInput(data.TimeStamp, data.GameInput);
                                    // Passes the received hash through unchanged, unlike the plain
                                    // case, which reports 0.
                                    EventInputReceived(from, data.PlayerIndex, input, data.Hash);
                                }

                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            case Messages.MessageType.GameInputAck: {
                                if (!FitsInPacket<Messages.MsgGameInputAck>(msg, msgSize, offset)) {
                                    canceled = true;
                                    break;
                                }
                                var data = MsgUtils.ByteArrayToStructure<Messages.MsgGameInputAck>(msg, offset);
                                if (EventInputAckReceived != null) {
                                    EventInputAckReceived(from, data.PlayerIndex, data.Start, data.End);
                                }

                                offset += Marshal.SizeOf(data);
                                break;
                            }
                            // An unknown type byte gives no way to find where the next message
                            // starts, so the rest of the packet is abandoned.
                            default:
                                DebugTools.Warn(Categories.NetTraffic)
                                    ?.Emit("Unkown Message Type received, index: {0}", msg[offset]);
                                canceled = true;
                                break;
                        }
                    }
            }
        }

        /// <summary>
        /// Adds in long arithmetic so a large offset plus the struct size cannot overflow int, and
        /// checks against both msgSize and the array length. Example: offset 1190 and a 20-byte
        /// struct give end 1210, which fails for a 1200-byte packet. A negative offset is always
        /// rejected.
        /// </summary>
        private static bool FitsInPacket<T>(byte[] msg, uint msgSize, int offset) {
            if (offset < 0)
                return false;
            var end = (long) offset + Marshal.SizeOf(typeof(T));
            return end <= msgSize && end <= msg.Length;
        }

        /// <summary>
        /// Queues are keyed by NetId, so removing any player clears the pending reliable and
        /// unreliable messages for every slot that shares that NetId.
        /// </summary>
        private void OnRemovePlayer(object sender, Player player) {
            DebugTools.Write(
                "GameClient.OnRemovePlayer(); player.Identity={0}", player.Identity.ToDebugString(),
                DebugTools.Categories.SteamAPI, DebugTools.Importance.WARNING);
            if (_outgoing.ContainsKey(player.Identity.NetId)) {
                _outgoing.Remove(player.Identity.NetId);
            }

            if (_outgoingReliable.ContainsKey(player.Identity.NetId)) {
                _outgoingReliable.Remove(player.Identity.NetId);
            }
        }

        /// <summary>
        /// Adds the same msg object to the queue of each player in PlayerGroup.Active, except
        /// players with the primary local player's NetId. Several players on one NetId add it to
        /// the same list once per player.
        /// </summary>
        public void SendToAll<T>(T msg, bool reliable = false) {
            var myId = Party.PrimaryLocalPlayer.NetId;
            foreach (var player in PlayerGroup.Active.Players) {
                if (player.Identity.NetId == myId) continue;
                if (reliable) {
                    if (!_outgoingReliable.ContainsKey(player.Identity.NetId)) {
                        _outgoingReliable.Add(player.Identity.NetId, new List<object>());
                    }

                    _outgoingReliable[player.Identity.NetId].Add(msg);
                } else {
                    if (!_outgoing.ContainsKey(player.Identity.NetId)) {
                        _outgoing.Add(player.Identity.NetId, new List<object>());
                    }

                    _outgoing[player.Identity.NetId].Add(msg);
                }
            }
        }

        /// <summary>
        /// Only enqueues; the list for a NetId is created on first use. Messages keep their call
        /// order within each list, but SendMsgQueue flushes a destination's unreliable list before
        /// its reliable one.
        /// </summary>
        public void Send<T>(T msg, PlayerId dstPlayerId, bool reliable = false) {
            var identity = dstPlayerId.NetId;
            if (reliable) {
                if (!_outgoingReliable.ContainsKey(identity)) {
                    _outgoingReliable.Add(identity, new List<object>());
                }

                _outgoingReliable[identity].Add(msg);
            } else {
                if (!_outgoing.ContainsKey(identity)) {
                    _outgoing.Add(identity, new List<object>());
                }

                _outgoing[identity].Add(msg);
            }
        }

        /// <summary>
        /// Returns false with Nil, null and 0 when no platform service is in use or nothing was
        /// read. A sender that was read is wrapped as a PlayerId with the unknown name and slot 4,
        /// which SendMsgQueue does not count as local.
        /// </summary>
        public bool GetIncomingPacket(out PlayerId from, out uint msgSize, out byte[] msg) {
            if (PlatformManager.Use.ServiceInUse) {
                NetPlayerId fromNetId;
                var didRead = PlatformManager.Use.GetIncomingPacket(out fromNetId, out msgSize, out msg);
                if (didRead) {
                    from = PlayerId.PlayerEx(fromNetId, PlayerId.UnknownName, 4);
                    return true;
                }
            }

            from = PlayerId.Nil;
            msg = null;
            msgSize = 0;
            return false;
        }

        /// <summary>
        /// Does nothing when no platform service is in use; numBytes may be smaller than the array.
        /// </summary>
        public void SendMessage(PlayerId identity, byte[] bytes, int numBytes, bool reliable) {
            if (PlatformManager.Use.ServiceInUse)
                PlatformManager.Use.SendMessage(identity, bytes, numBytes, reliable);
        }

        /// <summary>
        /// Per-destination queues of message structs in enqueue order, drained by SendMsgQueue and
        /// cleared by OnRemovePlayer.
        /// </summary>
        private Dictionary<NetPlayerId, List<object>> _outgoing = new Dictionary<NetPlayerId, List<object>>();
        private Dictionary<NetPlayerId, List<object>> _outgoingReliable = new Dictionary<NetPlayerId, List<object>>();
        /// <summary>
        /// Size limit passed to StructureListToByteArray for each packed packet.
        /// </summary>
        public const int MaxBytesCombinedMessages = 1200;
    }
}

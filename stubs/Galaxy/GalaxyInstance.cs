// Stand-in for the GOG Galaxy SDK's entry point (Galaxy.Api.GalaxyInstance). No service is
// reached: one local user signs in at once; lobbies, users, stats and leaderboards are kept in the
// shared place (SharedPlace.cs), P2P packets go over loopback UDP to the other instances, and
// listener callbacks are queued and delivered from ProcessData, as the SDK delivers them. Only
// the members the game calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Galaxy.Api
{
    public static class GalaxyInstance
    {
        /// <summary>Thrown by calls that fail, as the SDK's wrapper throws its errors.</summary>
        public class Error : Exception
        {
            public Error(string message) : base(message)
            {
            }
        }

        public class InvalidArgumentError : Error
        {
            public InvalidArgumentError(string message) : base(message)
            {
            }
        }

        static readonly IUser _user = new IUser();
        static readonly IFriends _friends = new IFriends();
        static readonly IMatchmaking _matchmaking = new IMatchmaking();
        static readonly INetworking _networking = new INetworking();
        static readonly IStats _stats = new IStats();
        static readonly IApps _apps = new IApps();

        static readonly Queue<Action> _pending = new Queue<Action>();
        static readonly List<WeakReference<object>> _listeners = new List<WeakReference<object>>();

        public static void Init(InitParams initParams)
        {
        }

        public static void Shutdown(bool unloadModule)
        {
            lock (_pending)
                _pending.Clear();
            _user.SignOut();
        }

        /// <summary>
        /// Raises what other users changed in the joined lobbies, then delivers the callbacks
        /// queued so far; ones queued meanwhile wait for the next call.
        /// </summary>
        public static void ProcessData()
        {
            _matchmaking.Poll();
            int count;
            lock (_pending)
                count = _pending.Count;
            for (int i = 0; i < count; i++)
            {
                Action callback;
                lock (_pending)
                    callback = _pending.Dequeue();
                callback();
            }
        }

        public static IUser User() { return _user; }
        public static IFriends Friends() { return _friends; }
        public static IMatchmaking Matchmaking() { return _matchmaking; }
        public static INetworking Networking() { return _networking; }
        public static IStats Stats() { return _stats; }
        public static IApps Apps() { return _apps; }

        /// <summary>Failures are thrown as <see cref="Error"/>, so no error is ever left pending here.</summary>
        public static IError GetError()
        {
            return null;
        }

        internal static void Register(object listener)
        {
            lock (_listeners)
                _listeners.Add(new WeakReference<object>(listener));
        }

        /// <summary>Queues a call to every live listener of type T for the next ProcessData.</summary>
        internal static void Post<T>(Action<T> call) where T : class
        {
            lock (_pending)
                _pending.Enqueue(() => {
                    foreach (T listener in LiveListeners<T>())
                        call(listener);
                });
        }

        static List<T> LiveListeners<T>() where T : class
        {
            var result = new List<T>();
            lock (_listeners)
            {
                _listeners.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in _listeners)
                {
                    object target;
                    if (w.TryGetTarget(out target) && target is T)
                        result.Add((T)target);
                }
            }
            return result;
        }

        /// <summary>This machine's language as a lower-case English name, e.g. "english" or "german".</summary>
        internal static string MachineLanguage()
        {
            var culture = CultureInfo.CurrentUICulture;
            if (culture.TwoLetterISOLanguageName == "iv")
                return "english";
            return new CultureInfo(culture.TwoLetterISOLanguageName).EnglishName.ToLowerInvariant();
        }
    }

    public class InitParams
    {
        public InitParams(string clientID, string clientSecret, string configFilePath, string storagePath, bool loadModule)
        {
        }
    }

    public class IError
    {
        readonly string _msg;

        internal IError(string msg)
        {
            _msg = msg;
        }

        public string GetMsg()
        {
            return _msg;
        }
    }

    /// <summary>An id of a user or a lobby; two ids are equal when their values are.</summary>
    public class GalaxyID : IEquatable<GalaxyID>
    {
        readonly ulong _value;

        public GalaxyID()
        {
        }

        public GalaxyID(ulong value)
        {
            _value = value;
        }

        public ulong ToUint64()
        {
            return _value;
        }

        public bool IsValid()
        {
            return _value != 0;
        }

        public bool Equals(GalaxyID other)
        {
            return !ReferenceEquals(other, null) && other._value == _value;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as GalaxyID);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public static bool operator ==(GalaxyID a, GalaxyID b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(GalaxyID a, GalaxyID b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }

    public class IUser
    {
        bool _signedIn;
        readonly GalaxyID _id;

        internal IUser()
        {
            // A user id of its own kind, stable for this machine's user name.
            ulong hash = 14695981039346656037UL;
            foreach (char c in IFriends.LocalName())
                hash = (hash ^ c) * 1099511628211UL;
            _id = new GalaxyID((2UL << 56) | (hash & 0xFFFFFFFFFFFFUL) | 1UL);
        }

        /// <summary>
        /// Signs the local user in at once and records its name, P2P port and process in the shared
        /// place; lobbies a run of the same user left behind are left. The auth and state listeners hear
        /// of it on ProcessData.
        /// </summary>
        public void SignIn(bool silent)
        {
            int port = GalaxyInstance.Networking().Open();
            SharedPlace.Update<UserRecord>("users/" + _id, u => new UserRecord { Name = IFriends.LocalName(), Port = port, Process = Environment.ProcessId });
            GalaxyInstance.Matchmaking().LeaveAll();
            _signedIn = true;
            GalaxyInstance.Post<IAuthListener>(l => l.OnAuthSuccess());
            GalaxyInstance.Post<IOperationalStateChangeListener>(l => l.OnOperationalStateChanged(1u | 2u));
        }

        internal void SignOut()
        {
            _signedIn = false;
        }

        public bool SignedIn()
        {
            return _signedIn;
        }

        public bool IsLoggedOn()
        {
            return _signedIn;
        }

        public GalaxyID GetGalaxyID()
        {
            return _id;
        }
    }

    /// <summary>Only the local user is known; the friend list is empty.</summary>
    public class IFriends
    {
        internal IFriends()
        {
        }

        internal static string LocalName()
        {
            return SharedPlace.UserName();
        }

        public string GetPersonaName()
        {
            return LocalName();
        }

        public string GetFriendPersonaName(GalaxyID userID)
        {
            if (userID == GalaxyInstance.User().GetGalaxyID())
                return LocalName();
            UserRecord user = SharedPlace.Read<UserRecord>("users/" + userID);
            if (user != null)
                return user.Name;
            throw new GalaxyInstance.Error("No persona data for user " + userID);
        }

        public void RequestFriendList()
        {
            GalaxyInstance.Post<IFriendListListener>(l => l.OnFriendListRetrieveSuccess());
        }

        public uint GetFriendCount()
        {
            return 0;
        }

        public GalaxyID GetFriendByIndex(uint index)
        {
            throw new GalaxyInstance.InvalidArgumentError("Friend index out of range: " + index);
        }
    }

    public class IApps
    {
        internal IApps()
        {
        }

        public string GetCurrentGameLanguage()
        {
            return GalaxyInstance.MachineLanguage();
        }
    }

    /// <summary>
    /// P2P packets to the local user arrive on its own queue. With a shared place each user has a
    /// loopback UDP port, recorded there, and a packet to another user is sent to its port with
    /// the sender's id in its first 8 bytes.
    /// </summary>
    public class INetworking
    {
        readonly Queue<KeyValuePair<GalaxyID, byte[]>> _incoming = new Queue<KeyValuePair<GalaxyID, byte[]>>();
        Socket _socket;

        internal INetworking()
        {
        }

        /// <summary>Opens the user's UDP port on first call, when there is a shared place; returns it, or 0.</summary>
        internal int Open()
        {
            if (_socket == null && SharedPlace.Shared)
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _socket.ReceiveBufferSize = 4 << 20;
                _socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            }
            return _socket == null ? 0 : ((IPEndPoint)_socket.LocalEndPoint).Port;
        }

        public bool SendP2PPacket(GalaxyID galaxyID, byte[] data, uint dataSize, P2PSendType sendType)
        {
            GalaxyID self = GalaxyInstance.User().GetGalaxyID();
            if (galaxyID == self)
            {
                byte[] copy = new byte[dataSize];
                Array.Copy(data, copy, dataSize);
                lock (_incoming)
                    _incoming.Enqueue(new KeyValuePair<GalaxyID, byte[]>(self, copy));
                return true;
            }
            // The port is read at each send, so a user whose game started again on a new port is reached there.
            UserRecord user = SharedPlace.Read<UserRecord>("users/" + galaxyID);
            if (_socket == null || user == null || user.Port == 0)
                return false;
            var peer = new IPEndPoint(IPAddress.Loopback, user.Port);
            byte[] packet = new byte[8 + dataSize];
            BitConverter.GetBytes(self.ToUint64()).CopyTo(packet, 0);
            Array.Copy(data, 0, packet, 8, dataSize);
            try
            {
                _socket.SendTo(packet, peer);
            }
            catch (SocketException)
            {
                return false;
            }
            return true;
        }

        /// <summary>Moves the packets waiting on the UDP port to the queue.</summary>
        void Receive()
        {
            if (_socket == null)
                return;
            byte[] buffer = new byte[65536];
            while (_socket.Available > 0)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = _socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    // A port that went away answered an earlier packet.
                    continue;
                }
                if (length < 8)
                    continue;
                byte[] payload = new byte[length - 8];
                Array.Copy(buffer, 8, payload, 0, payload.Length);
                lock (_incoming)
                    _incoming.Enqueue(new KeyValuePair<GalaxyID, byte[]>(new GalaxyID(BitConverter.ToUInt64(buffer, 0)), payload));
            }
        }

        public bool IsP2PPacketAvailable(ref uint outMsgSize)
        {
            Receive();
            lock (_incoming)
            {
                if (_incoming.Count == 0)
                    return false;
                outMsgSize = (uint)_incoming.Peek().Value.Length;
                return true;
            }
        }

        public bool ReadP2PPacket(byte[] dest, uint destSize, ref uint outMsgSize, ref GalaxyID outGalaxyID)
        {
            Receive();
            KeyValuePair<GalaxyID, byte[]> packet;
            lock (_incoming)
            {
                if (_incoming.Count == 0)
                    return false;
                packet = _incoming.Dequeue();
            }
            outMsgSize = Math.Min(destSize, (uint)packet.Value.Length);
            Array.Copy(packet.Value, dest, outMsgSize);
            outGalaxyID = new GalaxyID(packet.Key.ToUint64());
            return true;
        }
    }

    public enum P2PSendType
    {
        P2P_SEND_RELIABLE,
        P2P_SEND_UNRELIABLE_IMMEDIATE,
    }
}

namespace GalaxyCSharp
{
    /// <summary>The game imports this namespace without using a member of it; this type only makes it exist.</summary>
    internal static class NamespaceMarker
    {
    }
}

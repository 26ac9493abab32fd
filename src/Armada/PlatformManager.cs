using System;
using System.Collections.Generic;
using Armada.Network;
using Armada.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada
{
    /// <summary>
    /// The platform layer the game talks to through PlatformManager.Use: the local users and the
    /// active one, the state of the online service, and the calls each platform implements (see
    /// Network/GalaxyManager).
    /// </summary>
    public abstract class PlatformManager
    {
        public class TryEnterOnlineResult
        {
            public bool Success;
        }

        protected class UserList
        {
            public readonly List<User> All = new List<User>();
        }

        /// <summary>
        /// The offline handle held in _activeUser while no user is active.
        /// </summary>
        protected const int NoActiveUser = -1;

        private static PlatformManager _instance;

        public static PlatformManager Use
        {
            get { return _instance; }
        }

        public static void Assign(PlatformManager platformManager)
        {
            _instance = platformManager;
        }

        public EventListener<ServiceStateChangedEventArgs> ServiceStateChange = new EventListener<ServiceStateChangedEventArgs>();
        public EventListener<UserLogoutEventArgs> UserLogout = new EventListener<UserLogoutEventArgs>();
        public EventListener<ActiveUserChangedEventArgs> ActiveUserChange = new EventListener<ActiveUserChangedEventArgs>();

        protected GameWrapper _game;
        protected UserList _users = new UserList();
        /// <summary>
        /// The offline handle of the active user.
        /// </summary>
        protected int _activeUser = NoActiveUser;
        protected bool _apiOk;
        protected bool _hasInternet;

        private ServiceState _serviceState = ServiceState.NotInUse;
        private ServiceState _reportedServiceState = ServiceState.NotInUse;

        protected PlatformManager(GameWrapper game)
        {
            _game = game;
        }

        /// <summary>
        /// True once the platform API is initialized and signed in.
        /// </summary>
        public bool APIOkay
        {
            get { return _apiOk; }
        }

        /// <summary>
        /// Changes are reported through ServiceStateChange at the next LateUpdate, so handlers run
        /// after the frame's platform callbacks; several changes in one frame are reported as one,
        /// from the state last reported to the current one.
        /// </summary>
        public ServiceState ServiceState
        {
            get { return _serviceState; }
            protected set { _serviceState = value; }
        }

        public bool ServiceInUse
        {
            get { return _serviceState == ServiceState.Using; }
        }

        /// <summary>
        /// Called once the user has entered online play (see TryEnterOnline).
        /// </summary>
        public void BeginServiceUsage()
        {
            ServiceState = ServiceState.Using;
        }

        public void EndServiceUsage()
        {
            ServiceState = ServiceState.NotInUse;
        }

        /// <summary>
        /// Runs once a frame after the platform Update and the network send.
        /// </summary>
        public void LateUpdate()
        {
            if (_reportedServiceState != _serviceState)
            {
                ServiceStateChangedEventArgs args = new ServiceStateChangedEventArgs
                {
                    Prev = _reportedServiceState,
                    State = _serviceState
                };
                _reportedServiceState = _serviceState;
                ServiceStateChange.FireEvent(this, args);
            }
        }

        /// <summary>
        /// The acquired local user on the gamepad, or null. No remote state is kept here, so
        /// sendUpdateRequest asks for nothing more.
        /// </summary>
        public User GetLocalUser(PlayerIndex index, bool sendUpdateRequest = false)
        {
            return _users.All.Find(u => u.PlayerIndex == index);
        }

        /// <summary>
        /// The local user with the id's handle of the id's type, or null. Offline handle 0 is a
        /// real handle here (the first gamepad of a user without an online id has it).
        /// </summary>
        public User GetLocalUser(NetPlayerId id, bool sendUpdateRequest = false)
        {
            if (id.IdType == IdType.Invalid)
            {
                return null;
            }
            return _users.All.Find(u => u.Handle(id.IdType) == id.Handle);
        }

        /// <summary>
        /// The local user whose online handle is the given one. With checkOfflineHandles the
        /// offline handles are compared too, for a handle whose type is not known.
        /// </summary>
        public User GetLocalUser(ulong handle, bool checkOfflineHandles)
        {
            return _users.All.Find(u => u.OnlineHandle == handle || (checkOfflineHandles && u.Handle(IdType.Offline) == handle));
        }

        public User GetActiveUser()
        {
            if (_activeUser == NoActiveUser)
            {
                return null;
            }
            return _users.All.Find(u => u.OfflineHandle == _activeUser);
        }

        /// <summary>
        /// Makes the user with the offline handle the active one (NoActiveUser for none) and fires
        /// ActiveUserChange from sender when the active user changes.
        /// </summary>
        public void SetActiveUser(int offlineHandle, object sender)
        {
            User prev = GetActiveUser();
            _activeUser = offlineHandle;
            User user = GetActiveUser();
            if (!ReferenceEquals(prev, user))
            {
                ActiveUserChange.FireEvent(sender, new ActiveUserChangedEventArgs { Prev = prev, User = user });
            }
        }

        #region Platform API

        public abstract void Init();
        public abstract void Dispose();
        public abstract void Update(float elapsedTime);
        public abstract string GetKnownPlayerName(NetPlayerId netPlayerId);
        public abstract User AquireLocalUser(PlayerIndex index);
        public abstract void ClearActiveUser(object sender);
        public abstract float ElapsedSinceRealtimeMultiplayerUsed(User user);
        public abstract void PrintUsers();
        public abstract bool GetIncomingPacket(out NetPlayerId from, out uint msgSize, out byte[] msg);
        public abstract void SetPlayedWith(List<Player> players);
        public abstract void ViewProfile(PlayerId identity, Player.Platform platform);
        public abstract uint GetPlatformTime();
        public abstract string GetLanguage();
        public abstract string SanitizeUsername(string name, Player.Platform remotePlatform);
        public abstract Texture2D GetAvatar(PlayerId identity);
        public abstract void SendMessage(PlayerId identity, byte[] bytes, int numBytes, bool reliable = false);
        public abstract void TryEnterOnline(User user, Action<TryEnterOnlineResult> callback);
        public abstract void NotifyInRealtimeMultiplayer(User user);
        public abstract void ShowErrorAsync(User user, int errorCode);
        public abstract bool SupportsStoryModeLeaderboards();
        public abstract bool SupportsEditor();
        public abstract bool SupportsWorkshop();

        #endregion
    }
}

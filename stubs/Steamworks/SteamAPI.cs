// Stand-in for the Steamworks API's start-up and callback plumbing (SteamAPI, Callback<T>,
// CallResult<T>). No Steam client is reached: Init succeeds for this machine's user, and the
// callbacks and call results the other stand-ins raise are delivered from RunCallbacks, as
// Steam delivers them. Only the members the game calls are here.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        static readonly Queue<Action> _pending = new Queue<Action>();
        static ulong _lastCall;

        public static bool RestartAppIfNecessary(AppId_t unOwnAppID)
        {
            return false;
        }

        /// <summary>Succeeds; with a shared place the local user's name is recorded there for the others.</summary>
        public static bool Init()
        {
            string file = SteamFriends.UserFile(SteamUser.GetSteamID());
            if (file != null)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                System.IO.File.WriteAllText(file, SteamFriends.GetPersonaName());
            }
            return true;
        }

        public static void Shutdown()
        {
            lock (_pending)
                _pending.Clear();
        }

        /// <summary>Delivers what was raised so far; what is raised meanwhile waits for the next call.</summary>
        public static void RunCallbacks()
        {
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

        internal static void Enqueue(Action callback)
        {
            lock (_pending)
                _pending.Enqueue(callback);
        }

        /// <summary>Raises a callback for every live Callback&lt;T&gt; on the next RunCallbacks.</summary>
        internal static void Post<T>(T param)
        {
            Enqueue(() => Callback<T>.DispatchAll(param));
        }

        /// <summary>Starts an asynchronous call whose result reaches the CallResult set on it on the next RunCallbacks.</summary>
        internal static SteamAPICall_t Complete<T>(T result, bool ioFailure = false)
        {
            SteamAPICall_t call;
            lock (_pending)
                call = new SteamAPICall_t(++_lastCall);
            Enqueue(() => CallResult<T>.Deliver(call, result, ioFailure));
            return call;
        }
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value)
        {
            m_SteamAPICall = value;
        }

        public bool Equals(SteamAPICall_t other)
        {
            return m_SteamAPICall == other.m_SteamAPICall;
        }

        public override bool Equals(object obj)
        {
            return obj is SteamAPICall_t && Equals((SteamAPICall_t)obj);
        }

        public override int GetHashCode()
        {
            return m_SteamAPICall.GetHashCode();
        }
    }

    /// <summary>Calls its delegate for every T raised, for as long as the game keeps it referenced.</summary>
    public sealed class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        static readonly List<WeakReference<Callback<T>>> _live = new List<WeakReference<Callback<T>>>();
        readonly DispatchDelegate _func;

        public static Callback<T> Create(DispatchDelegate func)
        {
            return new Callback<T>(func);
        }

        public Callback(DispatchDelegate func, bool bGameServer = false)
        {
            _func = func;
            lock (_live)
                _live.Add(new WeakReference<Callback<T>>(this));
        }

        internal static void DispatchAll(T param)
        {
            var targets = new List<Callback<T>>();
            lock (_live)
            {
                _live.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (var w in _live)
                {
                    Callback<T> target;
                    if (w.TryGetTarget(out target))
                        targets.Add(target);
                }
            }
            foreach (Callback<T> target in targets)
                target._func?.Invoke(param);
        }
    }

    /// <summary>Waits for the result of one asynchronous call; a new Set replaces the call waited for.</summary>
    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        static readonly Dictionary<SteamAPICall_t, CallResult<T>> _waiting = new Dictionary<SteamAPICall_t, CallResult<T>>();
        APIDispatchDelegate _func;
        SteamAPICall_t? _call;

        public static CallResult<T> Create(APIDispatchDelegate func = null)
        {
            return new CallResult<T>(func);
        }

        public CallResult(APIDispatchDelegate func = null)
        {
            _func = func;
        }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null)
                _func = func;
            Cancel();
            _call = hAPICall;
            lock (_waiting)
                _waiting[hAPICall] = this;
        }

        public void Cancel()
        {
            if (_call.HasValue)
            {
                lock (_waiting)
                    _waiting.Remove(_call.Value);
                _call = null;
            }
        }

        internal static void Deliver(SteamAPICall_t call, T result, bool ioFailure)
        {
            CallResult<T> target;
            lock (_waiting)
            {
                if (!_waiting.TryGetValue(call, out target))
                    return;
                _waiting.Remove(call);
            }
            target._call = null;
            target._func?.Invoke(result, ioFailure);
        }
    }
}

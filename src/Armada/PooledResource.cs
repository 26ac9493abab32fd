/*
 * Keeps a reusable pool of PooledResourceItem objects in three collections: a queue of idle items,
 * a pending list and a live list. Create and CreatePending take an idle item or construct a new
 * one. CopyPendingToUsedAndClear moves pending items into the live list. Update and Cleanup call
 * Remove on live items whose RemoveFlag is set and return them to the idle queue. Each collection
 * has its own ReaderWriterLockSlim, tried with GameWrapper.LockTimeout, and a timeout is reported
 * through DebugTools.Fatal. Where two locks are held together, _UsedLock is always taken first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;

namespace Armada
{
    /// <summary>
    /// The new() constraint lets the pool build an item whenever the idle queue is empty.
    /// </summary>
    public class PooledResource<T> where T : PooledResourceItem, new()
    {
        /// <summary>
        /// Items from CreatePending wait here, unseen by Update, Cleanup and Draw, until
        /// CopyPendingToUsedAndClear moves them; the ForEach methods do visit them.
        /// </summary>
        protected List<T> Pending = new List<T>();
        /// <summary>
        /// Recycled items are handed out first-in, first-out.
        /// </summary>
        protected Queue<T> Unused = new Queue<T>();
        /// <summary>
        /// Order is not kept, because removal moves the last element into the freed slot.
        /// </summary>
        protected List<T> Used = new List<T>();
        /// <summary>
        /// Each lock guards the collection with the matching name.
        /// </summary>
        private readonly ReaderWriterLockSlim _PendingLock = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim _UnusedLock = new ReaderWriterLockSlim();
        private readonly ReaderWriterLockSlim _UsedLock = new ReaderWriterLockSlim();

        public T Create()
        {
            var obj = default(T);
            if (_UnusedLock.TryEnterWriteLock(GameWrapper.LockTimeout))
            {
                try
                {
                    if (Unused.Count > 0)
                    {
                        obj = Unused.Dequeue();
                    }
                    else
                    {
                        obj = new T();
                    }

                    // Only RemoveFlag is reset, so a reused item keeps any other state it had
                    // before.
                    obj.RemoveFlag = false;
                }
                finally
                {
                    _UnusedLock.ExitWriteLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Could not acquire _UnusedLock. PooledResource.Create()");
            }

            // The Unused lock is released before this one is taken, so Create never holds both at
            // once.
            if (_UsedLock.TryEnterWriteLock(GameWrapper.LockTimeout))
            {
                try
                {
                    Used.Add(obj);
                }
                finally
                {
                    _UsedLock.ExitWriteLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Could not acquire _UsedLock. PooledResource.Create()");
            }
            return obj;
        }

        public T CreatePending()
        {
            var obj = default(T);
            if (_UnusedLock.TryEnterWriteLock(GameWrapper.LockTimeout))
            {
                try
                {
                    if (Unused.Count > 0)
                    {
                        obj = Unused.Dequeue();
                    }
                    else
                    {
                        obj = new T();
                    }

                    obj.RemoveFlag = false;
                }
                finally
                {
                    _UnusedLock.ExitWriteLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Could not acquire _UnusedLock. PooledResource.CreatePending()");
            }

            // The item goes to Pending, so it stays out of any Update or Draw pass over Used until
            // the next CopyPendingToUsedAndClear.
            if (_PendingLock.TryEnterWriteLock(GameWrapper.LockTimeout))
            {
                try
                {
                    Pending.Add(obj);
                }
                finally
                {
                    _PendingLock.ExitWriteLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Could not acquire _PendingLock. PooledResource.CreatePending()");
            }
            return obj;
        }

        public void CopyPendingToUsedAndClear()
        {
            // When nothing is pending, no lock is taken at all.
            if (Pending.Count > 0)
            {
                if (_UsedLock.TryEnterWriteLock(GameWrapper.LockTimeout))
                {
                    try
                    {
                        if (_PendingLock.TryEnterWriteLock(GameWrapper.LockTimeout))
                        {
                            try
                            {
                                // Pending items are appended after the existing live items, in
                                // their creation order.
                                Used.AddRange(Pending);
                                Pending.Clear();
                            }
                            finally
                            {
                                _PendingLock.ExitWriteLock();
                            }
                        }
                        else
                        {
                            ArmadaDebug.DebugTools.Fatal("Could not acquire _PendingLock in location 1. PooledResource.CopyPendingToUsedAndClear()");
                        }
                    }
                    finally
                    {
                        _UsedLock.ExitWriteLock();
                    }
                }
                else
                {
                    ArmadaDebug.DebugTools.Fatal("Could not acquire _UsedLock. PooledResource.CopyPendingToUsedAndClear()");
                }
            }
        }

        public void Cleanup()
        {
            // An upgradeable read lets RemoveItemFromUsedList enter the write lock from this
            // thread for each removal, and only one thread can hold upgradeable mode, so Cleanup
            // and Update exclude each other.
            if (_UsedLock.TryEnterUpgradeableReadLock(GameWrapper.LockTimeout))
            {
                try
                {
                    for (var i = 0; i < Used.Count; i++)
                    {
                        var t = Used[i];
                        i = RemoveItemFromUsedList(i, t);
                    }
                }
                finally
                {
                    _UsedLock.ExitUpgradeableReadLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Could not acquire _UsedLock in location 1. PooledResource.Cleanup()");
            }
        }

        /// <summary>
        /// Recycles a flagged item with an unordered swap-remove and returns the index the caller's
        /// loop should continue from. For example, Used=[A,B,C] with A flagged at i=0 becomes [C,B]
        /// and returns -1. The loop's i++ then brings it back to 0 and checks C. If the item was
        /// last, say i=2, it becomes [A,B], returns 1, and the loop ends.
        /// </summary>
        private int RemoveItemFromUsedList(int i, T t)
        {
            if (t.RemoveFlag)
            {
                // Remove runs before any write lock is taken.
                t.Remove();
                if (_UsedLock.TryEnterWriteLock(GameWrapper.LockTimeout))
                {
                    try
                    {
                        if (_UnusedLock.TryEnterWriteLock(GameWrapper.LockTimeout))
                        {
                            try
                            {
                                Used[i] = Used[Used.Count - 1];
                                Used.RemoveAt(Used.Count - 1);
                                Unused.Enqueue(t);
                                // Stepping back makes the caller re-examine this slot, which now
                                // holds an element taken from the not yet visited tail.
                                i--;
                            }
                            finally
                            {
                                _UnusedLock.ExitWriteLock();
                            }
                        }
                        else
                        {
                            ArmadaDebug.DebugTools.Fatal("Could not acquire _UnusedLock in location 1. PooledResource.Cleanup()");
                        }
                    }
                    finally
                    {
                        _UsedLock.ExitWriteLock();
                    }
                }
                else
                {
                    ArmadaDebug.DebugTools.Fatal("Could not acquire _UsedLock in location 1. PooledResource.Cleanup()");
                }
            }

            return i;
        }

        /// <summary>
        /// Each item is updated exactly once per pass, since any element swapped into slot i comes
        /// from past i. An item that sets its own RemoveFlag during Update is recycled in the same
        /// pass.
        /// </summary>
        public void Update(ArmadaData.FInt dt)
        {
            if (_UsedLock.TryEnterUpgradeableReadLock(GameWrapper.LockTimeout))
            {
                try
                {
                    for (var i = 0; i < Used.Count; i++)
                    {
                        var t = Used[i];
                        t.Update(dt);
                        i = RemoveItemFromUsedList(i, t);
                    }
                }
                finally
                {
                    _UsedLock.ExitUpgradeableReadLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Could not acquire _UsedLock in location 1. PooledResource.Update()");
            }
        }

        public void Draw(int spriteBatch, Team cameraTeam, bool flip, List<Rectangle> screenRects, Dictionary<int, List<Rectangle>> teamScreenRects)
        {
            // If this read lock times out, nothing is drawn and Fatal is not called.
            if (_UsedLock.TryEnterReadLock(GameWrapper.LockTimeout))
            {
                try
                {
                    for (var i = 0; i < Used.Count; i++)
                    {
                        // Flagged items that have not been recycled yet stay in Used but are not
                        // drawn.
                        if (!Used[i].RemoveFlag)
                        {
                            Used[i].Draw(spriteBatch, cameraTeam, flip, screenRects, teamScreenRects);
                        }
                    }
                }
                finally
                {
                    _UsedLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// On success the read lock stays held, and the caller must call ExitReadLock on the
        /// returned lock. The list is the live Used list, so it may only be read while that lock is
        /// held. On timeout both results are null.
        /// </summary>
        public ReaderWriterLockSlim TryGetUsedAndReadLock(out List<T> used)
        {
            if (!_UsedLock.TryEnterReadLock(GameWrapper.LockTimeout))
            {
                ArmadaDebug.DebugTools.Fatal("Couldn't acquire _UsedLock. PooledResource.TryGetUsedAndReadLock()");
                used = null;
                return null;
            }
            used = Used;
            return _UsedLock;
        }

        /// <summary>
        /// Used is visited first and then Pending. Each is visited under its own read lock, and the
        /// two locks are never held together.
        /// </summary>
        public void ForEach_ReadOnly(Action<T> f)
        {
            if (_UsedLock.TryEnterReadLock(GameWrapper.LockTimeout))
            {
                try
                {
                    foreach (var t in Used)
                    {
                        // f runs while the read lock is held. Under the default no-recursion
                        // policy, any lock entry on the same lock from inside f on this thread
                        // throws LockRecursionException.
                        f(t);
                    }
                }
                finally
                {
                    _UsedLock.ExitReadLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Couldn't acquire _UsedLock. PooledResource.ForEach_ReadOnly");
            }
            if (_PendingLock.TryEnterReadLock(GameWrapper.LockTimeout))
            {
                try
                {
                    foreach (var t in Pending)
                    {
                        f(t);
                    }
                }
                finally
                {
                    _PendingLock.ExitReadLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Couldn't acquire _PendingLock. PooledResource.ForEach_ReadOnly");
            }
        }
        /// <summary>
        /// Takes the same read locks as ForEach_ReadOnly, so f can change fields on the items but
        /// cannot add items to or remove them from this pool.
        /// </summary>
        public void ForEach_Modify(Action<T> f)
        {
            if (_UsedLock.TryEnterReadLock(GameWrapper.LockTimeout))
            {
                try
                {
                    foreach (var t in Used)
                    {
                        f(t);
                    }
                }
                finally
                {
                    _UsedLock.ExitReadLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Couldn't acquire _UsedLock. PooledResource.ForEach_Modify");
            }
            if (_PendingLock.TryEnterReadLock(GameWrapper.LockTimeout))
            {
                try
                {
                    foreach (var t in Pending)
                    {
                        f(t);
                    }
                }
                finally
                {
                    _PendingLock.ExitReadLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Couldn't acquire _PendingLock. PooledResource.ForEach_Modify");
            }
        }

        /// <summary>
        /// Live items go back to the idle queue without Remove being called, and Pending is left as
        /// it is. Their RemoveFlag is reset later by Create.
        /// </summary>
        public void Clear()
        {
            if (_UsedLock.TryEnterWriteLock(GameWrapper.LockTimeout))
            {
                try
                {
                    if (_UnusedLock.TryEnterWriteLock(GameWrapper.LockTimeout))
                    {
                        try
                        {
                            // The order is kept, so the next Create gets back what was first in
                            // Used.
                            foreach (var t in Used)
                            {
                                Unused.Enqueue(t);
                            }
                            Used.Clear();
                        }
                        finally
                        {
                            _UnusedLock.ExitWriteLock();
                        }
                    }
                    else
                    {
                        ArmadaDebug.DebugTools.Fatal("Couldn't acquire _UnusedLock. PooledResource.Clear()");
                    }
                }
                finally
                {
                    _UsedLock.ExitWriteLock();
                }
            }
            else
            {
                ArmadaDebug.DebugTools.Fatal("Couldn't acquire _UsedLock in location 1. PooledResource.Clear()");
            }
        }
    }
}

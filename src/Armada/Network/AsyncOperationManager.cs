using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArmadaDebug;

namespace Armada.Network
{
    /// <summary>
    /// Runs queued work off the game thread, one operation at a time in the order added, and calls
    /// each completion on the game thread from Update.
    /// </summary>
    public class AsyncOperationManager
    {
        /// <summary>
        /// Work run as a task; Conclude reports its outcome to the completion callback.
        /// </summary>
        private class PendingOperation : AsyncTaskOperation
        {
            private readonly Action<GenericResult> _onComplete;

            public PendingOperation(Action work, Action<GenericResult> onComplete)
            {
                Task = new Task(work);
                _onComplete = onComplete;
            }

            public override bool Done
            {
                get { return Task.IsCompleted; }
            }

            public override void Conclude()
            {
                GenericResult result = new GenericResult
                {
                    Success = Task.Status == TaskStatus.RanToCompletion,
                    Failed = Task.Status != TaskStatus.RanToCompletion,
                    Ex = Task.Exception?.InnerException
                };
                if (result.Ex != null)
                {
                    DebugTools.Warn("AsyncOperationManager: operation failed: " + result.Ex);
                }
                _onComplete?.Invoke(result);
            }
        }

        private static AsyncOperationManager _instance;

        public static AsyncOperationManager Use
        {
            get { return _instance; }
        }

        public static void Init()
        {
            _instance = new AsyncOperationManager();
        }

        private readonly Queue<IAsyncOperation> _pending = new Queue<IAsyncOperation>();

        /// <summary>
        /// Queues work to run off the game thread; onComplete runs on the game thread, from the
        /// first Update after the work has finished, failed or not.
        /// </summary>
        public void AddPending(Action work, Action<GenericResult> onComplete)
        {
            lock (_pending)
            {
                _pending.Enqueue(new PendingOperation(work, onComplete));
            }
        }

        /// <summary>
        /// Starts the oldest operation if it has not started, and concludes it once it is done;
        /// the next one starts at the following Update.
        /// </summary>
        public void Update()
        {
            IAsyncOperation operation;
            lock (_pending)
            {
                if (_pending.Count == 0)
                {
                    return;
                }
                operation = _pending.Peek();
            }

            if (!operation.Started)
            {
                operation.Begin();
            }
            if (!operation.Done)
            {
                return;
            }

            lock (_pending)
            {
                _pending.Dequeue();
            }
            operation.Conclude();
        }
    }
}

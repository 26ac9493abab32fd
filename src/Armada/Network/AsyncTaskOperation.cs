/*
 * Wraps a stored Task as an IAsyncOperation: Begin marks it started and runs it, and subclasses
 * report completion through Done and finish up in Conclude.
 */
using System.Threading.Tasks;
using static ArmadaDebug.DebugTools;

namespace Armada.Network
{
    public abstract class AsyncTaskOperation : IAsyncOperation
    {
        public Task Task;
        public bool TaskStarted;

        bool IAsyncOperation.Started
        {
            get { return TaskStarted; }
        }

        void IAsyncOperation.Begin()
        {
            // Task must be assigned and not yet started before Begin, because Task.Start throws on
            // a task that is already running or finished.
            ArmadaDebug.DebugTools.Assert(TaskStarted == false, "AsyncTaskOperation.Begin called but TaskStarted already is true!");
            TaskStarted = true;
            Task.Start();
        }

        public abstract bool Done { get; }
        public abstract void Conclude();
    }
}

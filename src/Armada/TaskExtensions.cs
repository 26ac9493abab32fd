using System;
using System.Threading.Tasks;
using ArmadaDebug;

namespace Armada
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Executes Wait() but traps AggregateException and ObjectDisposedException without crashing
        /// </summary>
        public static bool WaitAndTrap(this Task task, string taskName)
        {
            // Returns true when Wait threw and the error was logged, and false when the task
            // completed. A faulted or cancelled task surfaces as an AggregateException, so both
            // return true.
            try
            {
                task.Wait();
            }
            catch (AggregateException aE)
            {
                DebugTools.Error($"WaitAndTrap({taskName})", aE, DebugTools.Categories.None);
                return true;
            }
            catch (ObjectDisposedException oDE)
            {
                DebugTools.Error($"WaitAndTrap({taskName})", oDE, DebugTools.Categories.None);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same as the non-generic overload; the task's Result is not returned.
        /// </summary>
        public static bool WaitAndTrap<T>(this Task<T> task, string taskName)
        {
            try
            {
                task.Wait();
            }
            catch (AggregateException aE)
            {
                DebugTools.Error($"WaitAndTrap({taskName})", aE, DebugTools.Categories.None);
                return true;
            }
            catch (ObjectDisposedException oDE)
            {
                DebugTools.Error($"WaitAndTrap({taskName})", oDE, DebugTools.Categories.None);
                return true;
            }

            return false;
        }
    }
}

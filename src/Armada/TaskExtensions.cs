/*
 * Waits for tasks and turns an AggregateException or ObjectDisposedException into a logged error
 * and a true return. When the wait happens on MonoGame's game thread, the task is polled every
 * millisecond and the graphics work queue is run between polls. The members needed for that are
 * found by reflection.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using ArmadaDebug;

namespace Armada
{
    public static class TaskExtensions
    {
        // MonoGame's OpenGL device makes textures only on the game's thread: a task that loads one
        // waits for that thread to run its queue, so the game thread runs the queue while it waits.
        private static readonly Type _graphicsThreading = typeof(Microsoft.Xna.Framework.Game).Assembly.GetType("Microsoft.Xna.Framework.Threading");
        /// <summary>
        /// The member lookups include non-public bindings, and the delegates are built once when
        /// the class is first used.
        /// </summary>
        private static readonly Func<bool> _onGraphicsThread = (Func<bool>)_graphicsThreading.GetMethod("IsOnUIThread", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).CreateDelegate(typeof(Func<bool>));
        private static readonly Action _runGraphicsQueue = (Action)_graphicsThreading.GetMethod("Run", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).CreateDelegate(typeof(Action));

        /// <summary>
        /// Off the game thread this is a plain blocking wait.
        /// </summary>
        private static void Wait(Task task)
        {
            if (!_onGraphicsThread())
            {
                task.Wait();
                return;
            }
            // Wait(1) returns false after 1 ms if the task has not finished, and throws
            // AggregateException if it faulted or was cancelled. A task needing ten queued texture
            // loads therefore finishes after about ten iterations.
            while (!task.Wait(1))
            {
                _runGraphicsQueue();
            }
        }

        /// <summary>
        /// Executes Wait() but traps AggregateException and ObjectDisposedException without crashing
        /// </summary>
        public static bool WaitAndTrap(this Task task, string taskName)
        {
            // The result is true when an exception was trapped and logged, and false when the wait
            // completed normally.
            try
            {
                Wait(task);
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

        public static bool WaitAndTrap<T>(this Task<T> task, string taskName)
        {
            try
            {
                // Result is not read here, so a caller that gets false reads task.Result
                // afterwards.
                Wait(task);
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

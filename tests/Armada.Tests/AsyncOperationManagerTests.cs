/*
 * Checks that work queued on AsyncOperationManager runs off the calling thread, while its
 * completion callback runs on the thread that calls Update. A thrown exception is reported as a
 * failed result, and queued operations finish in the order they were added. Each test first calls
 * Init, then pumps Update about every millisecond for up to ten seconds until the callbacks have
 * fired.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Armada.Network;
using Xunit;

namespace Armada.Tests
{
    public class AsyncOperationManagerTests
    {
        /// <summary>
        /// If no completion arrives within ten seconds, completionThread stays -1. The thread
        /// assert then fails before null is returned, so a hang shows up as a failure and not as a
        /// missing result.
        /// </summary>
        private static GenericResult? RunUntilComplete(Action work)
        {
            AsyncOperationManager.Init();
            GenericResult? result = null;
            int completionThread = -1;
            AsyncOperationManager.Use.AddPending(work, res => { result = res; completionThread = Environment.CurrentManagedThreadId; });

            var clock = Stopwatch.StartNew();
            while (result == null && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                AsyncOperationManager.Use.Update();
                Thread.Sleep(1);
            }
            Assert.Equal(Environment.CurrentManagedThreadId, completionThread);
            return result;
        }

        [Fact]
        public void PendingWorkCompletesOnUpdate()
        {
            int workThread = -1;
            GenericResult? result = RunUntilComplete(() => workThread = Environment.CurrentManagedThreadId);

            Assert.True(result.HasValue);
            Assert.True(result.Value.Success);
            Assert.False(result.Value.Failed);
            Assert.NotEqual(Environment.CurrentManagedThreadId, workThread);
        }

        [Fact]
        public void FailingWorkReportsFailedWithTheException()
        {
            GenericResult? result = RunUntilComplete(() => throw new InvalidOperationException("corrupt save"));

            Assert.True(result.HasValue);
            Assert.True(result.Value.Failed);
            Assert.IsType<InvalidOperationException>(result.Value.Ex);
        }

        [Fact]
        public void OperationsRunOneAtATimeInOrder()
        {
            AsyncOperationManager.Init();
            var order = new System.Collections.Generic.List<int>();
            // The first work sleeps 50 ms. If the second operation could start or complete before
            // the first ended, order would read 2, 1.
            AsyncOperationManager.Use.AddPending(() => Thread.Sleep(50), res => order.Add(1));
            AsyncOperationManager.Use.AddPending(() => { }, res => order.Add(2));

            var clock = Stopwatch.StartNew();
            while (order.Count < 2 && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                AsyncOperationManager.Use.Update();
                Thread.Sleep(1);
            }

            Assert.Equal(new[] { 1, 2 }, order);
        }
    }
}

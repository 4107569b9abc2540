/*
 * Checks the behaviour of WorkerThreadPool<string> through its public calls: running tasks on
 * named background workers, waitAll on busy and idle pools, noMoreJobs, Dispose and Abort. Each
 * test builds a pool whose delegate records what ran, feeds it tasks, then checks the outcome with
 * waits capped at Timeout. FinishesInTime runs a blocking call on its own thread so that a call
 * that never returns gives false. AssertWorkersExit reads the pool's private worker list to
 * confirm every worker ends.
 */
namespace TesterCore.Tests
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Xunit;

    public class WorkerThreadPoolTests
    {
        // Every wait is bounded, so a broken job fails the test instead of hanging the run.
        private const int Timeout = 5000;

        private static void AssertWorkersExit(WorkerThreadPool<string> pool)
        {
            // This depends on a private List<Thread> field named exactly "threads"; if it is
            // renamed, GetField returns null and this line throws.
            var threads = (List<Thread>)typeof(WorkerThreadPool<string>)
                .GetField("threads", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pool);
            threads.ForEach(thread => Assert.True(thread.Join(Timeout), thread.Name + " did not exit"));
        }

        private static bool FinishesInTime(ThreadStart work)
        {
            // A background thread means a call that never returns, abandoned after the Join
            // timeout, cannot keep the test process alive.
            var thread = new Thread(work) { IsBackground = true };
            thread.Start();
            return thread.Join(Timeout);
        }

        private static void EnqueueAll(WorkerThreadPool<string> pool, params string[] tasks)
        {
            foreach (string task in tasks)
                pool.EnqueueTask(task);
        }

        [Fact]
        public void RunsEachTaskOnceOnNamedBackgroundWorkers()
        {
            var ran = new ConcurrentQueue<string>();
            var workers = new ConcurrentDictionary<string, bool>();
            // The count of 4 matches the four enqueued tasks, so Wait succeeds only after every
            // task has signalled.
            var done = new CountdownEvent(4);
            var pool = new WorkerThreadPool<string>(2, task =>
            {
                workers[Thread.CurrentThread.Name] = Thread.CurrentThread.IsBackground;
                Thread.Sleep(50);
                ran.Enqueue(task);
                done.Signal();
            }, "Runner");

            EnqueueAll(pool, "a", "b", "c", "d");

            Assert.True(done.Wait(Timeout));
            Assert.Equal(new[] { "a", "b", "c", "d" }, ran.OrderBy(t => t));
            // The names must come from the "Runner 0" and "Runner 1" set, but there is no
            // requirement that both workers were used.
            Assert.Subset(new HashSet<string> { "Runner 0", "Runner 1" }, new HashSet<string>(workers.Keys));
            Assert.All(workers.Values, Assert.True);
        }

        [Fact]
        public void WaitAllWaitsForRunningTasksAndReturnsAtOnceWhenIdle()
        {
            // With nothing enqueued, waitAll must return within Timeout.
            Assert.True(FinishesInTime(new WorkerThreadPool<string>(2, task => { }).waitAll));

            int finished = 0;
            var pool = new WorkerThreadPool<string>(4, task =>
            {
                Thread.Sleep(200);
                Interlocked.Increment(ref finished);
            });
            EnqueueAll(pool, "a", "b");

            Assert.True(FinishesInTime(pool.waitAll));
            // A count of 2 shows that waitAll did not return before both 200 ms tasks finished.
            Assert.Equal(2, finished);
        }

        [Fact]
        public void NoMoreJobsRunsQueuedTasksThenWorkersExit()
        {
            var ran = new ConcurrentQueue<string>();
            var pool = new WorkerThreadPool<string>(2, task =>
            {
                Thread.Sleep(50);
                ran.Enqueue(task);
            });
            EnqueueAll(pool, "a", "b", "c", "d", "e");

            pool.noMoreJobs();

            Assert.True(FinishesInTime(pool.waitAll));
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, ran.OrderBy(t => t));
            AssertWorkersExit(pool);
        }

        [Fact]
        public void DisposeDropsQueuedTasksButFinishesTheRunningOne()
        {
            var started = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            var finished = new ConcurrentQueue<string>();
            var pool = new WorkerThreadPool<string>(1, task =>
            {
                started.Set();
                // The worker blocks here, so Dispose is called while "running" is still in
                // progress.
                release.Wait(Timeout);
                finished.Enqueue(task);
            });
            EnqueueAll(pool, "running", "queued", "queued too");
            Assert.True(started.Wait(Timeout));

            pool.Dispose();
            release.Set();

            AssertWorkersExit(pool);
            Assert.True(FinishesInTime(pool.waitAll));
            // Only the task in progress completes; the two queued tasks never run.
            Assert.Equal(new[] { "running" }, finished);
        }

        [Fact]
        public void AbortStopsWorkersInTheMiddleOfATask()
        {
            var started = new ManualResetEventSlim();
            var pool = new WorkerThreadPool<string>(2, task =>
            {
                started.Set();
                // This loop never ends by itself, so the worker can only exit if Abort interrupts
                // it.
                while (true)
                    Thread.Sleep(10);
            });
            pool.EnqueueTask("endless");
            Assert.True(started.Wait(Timeout));

            pool.Abort();

            AssertWorkersExit(pool);
        }
    }
}

/*
 * Checks the helpers on their own: timer tasks that run once or on an interval with no pumping
 * from the test, int-keyed event subscriptions, one-at-a-time execution, an atomic counter, and
 * fixed-size slots in one shared socket buffer. EventManager is static, so its test uses ids that
 * appear nowhere else here; each other test makes its own instance. The local WaitFor polls a
 * condition every 10 ms for up to ten seconds and fails if it never holds.
 */
namespace NetServer.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Protocol;
    using Xunit;

    /// <summary>
    /// TimerManager, EventManager, SingleExecute, ConcurrentInteger and BufferManager.
    /// </summary>
    public class UtilityTests
    {
        [Fact]
        public void TimerManagerRunsOnceAndIntervalTasks()
        {
            TimerManager timers = new TimerManager();
            try
            {
                int failures = 0, intervalRuns = 0;
                // A task that throws must keep being rescheduled; failures reaching 3 shows the
                // exception stops neither it nor the other tasks.
                timers.WriteIntervalTime(TimerManager.SecondsToTicks(0.1f), () =>
                {
                    Interlocked.Increment(ref failures);
                    throw new InvalidOperationException("a failing task");
                });
                int interval = timers.WriteIntervalTime(TimerManager.SecondsToTicks(0.1f), () => Interlocked.Increment(ref intervalRuns));
                DateTime written = DateTime.Now, ran = DateTime.MinValue;
                int onceRuns = 0;
                // This one-off task must run exactly once, no earlier than 0.3 s after it was
                // written, and afterwards GetTaskModel must return null for it.
                int once = timers.WriteScheduleTicks(TimerManager.SecondsToTicks(0.3f), () =>
                {
                    ran = DateTime.Now;
                    Interlocked.Increment(ref onceRuns);
                });
                Assert.NotNull(timers.GetTaskModel(once));
                WaitFor(() => onceRuns == 1 && intervalRuns >= 3 && failures >= 3);
                Assert.True(ran - written >= TimeSpan.FromSeconds(0.3));
                WaitFor(() => timers.GetTaskModel(once) == null);
                Assert.Equal(1, onceRuns);

                timers.RemoveTaskModel(interval);
                // Removing an id that was never handed out is expected to do nothing.
                timers.RemoveTaskModel(-1);
                int passes = 0;
                // A zero-delay task marks one full timer pass after the removal; the interval
                // count taken then must not grow across the next such pass.
                timers.WriteScheduleTicks(0L, () => passes++);
                WaitFor(() => passes == 1);
                int runsAfterRemove = intervalRuns;
                timers.WriteScheduleTicks(0L, () => passes++);
                WaitFor(() => passes == 2);
                Assert.Equal(runsAfterRemove, intervalRuns);
                Assert.Null(timers.GetTaskModel(interval));

                // Removed from another thread while its pass runs; with the pool empty, the next
                // task takes its object, and must still run.
                ServerPool.RemoveAll<TimeTaskModel>();
                bool laterRan = false;
                int removed = 0;
                removed = timers.WriteScheduleTicks(0L, () => Task.Run(() =>
                {
                    timers.RemoveTaskModel(removed);
                    timers.WriteScheduleTicks(1L, () => laterRan = true);
                }).Wait(TimeSpan.FromSeconds(1)));
                WaitFor(() => laterRan);
            }
            finally
            {
                timers.Close();
            }
            // At 10,000,000 ticks per second, 1.5 s is 15,000,000 ticks and 25,000,000 ticks is
            // 2.5 s; 250 ms is 0.25 s.
            Assert.Equal(15000000L, TimerManager.SecondsToTicks(1.5f));
            Assert.Equal(2.5f, TimerManager.TicksToSeconds(25000000L));
            Assert.Equal(0.25f, TimerManager.MillisecondToSeconds(250f));
        }

        [Fact]
        public void EventManagerFiresSubscribedHandlers()
        {
            List<string> calls = new List<string>();
            Action<object> first = arg => calls.Add("first " + arg);
            Action<object> second = arg => calls.Add("second " + arg);
            // Handlers run in subscription order and each Unsubscribe drops only that handler, so
            // fire 2 reaches only second and fire 3 reaches nobody.
            EventManager.Subscribe(9101, first);
            EventManager.Subscribe(9101, second);
            EventManager.Fire(9101, 1);
            EventManager.Unsubscribe(9101, first);
            EventManager.Fire(9101, 2);
            EventManager.Unsubscribe(9101, second);
            EventManager.Fire(9101, 3);
            Assert.Equal(new[] { "first 1", "second 1", "second 2" }, calls);

            // Remove drops a whole id and Clear drops every id, so neither fire adds a call and
            // the count stays at 3.
            EventManager.Subscribe(9102, first);
            EventManager.Remove(9102);
            EventManager.Fire(9102, 4);
            EventManager.Subscribe(9103, first);
            EventManager.Clear();
            EventManager.Fire(9103, 5);
            Assert.Equal(3, calls.Count);
        }

        [Fact]
        public void SingleExecuteRunsOneActionAtATime()
        {
            SingleExecute single = new SingleExecute();
            int inside = 0, most = 0, done = 0;
            // Four threads run 50 actions each: most must stay 1, and done, a plain non-atomic
            // increment, can only reach 200 if no two actions overlap.
            Thread[] threads = Enumerable.Range(0, 4).Select(i => new Thread(() =>
            {
                for (int n = 0; n < 50; n++)
                {
                    single.Execute(() =>
                    {
                        int now = Interlocked.Increment(ref inside);
                        most = Math.Max(most, now);
                        Thread.Sleep(1);
                        Interlocked.Decrement(ref inside);
                        done++;
                    });
                }
            })).ToArray();
            Array.ForEach(threads, thread => thread.Start());
            Array.ForEach(threads, thread => thread.Join());
            Assert.Equal(1, most);
            Assert.Equal(200, done);

            // A failing action is written to the console rather than thrown, and the same
            // SingleExecute still runs the next action.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                single.Execute(() => throw new InvalidOperationException("a failing action"));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("a failing action", log.ToString());
            bool ran = false;
            single.Execute(() => ran = true);
            Assert.True(ran);
        }

        [Fact]
        public void ConcurrentIntegerCountsAcrossThreads()
        {
            ConcurrentInteger counter = new ConcurrentInteger();
            // Three even threads add 10000 each and three odd threads subtract 5000 each: 30000
            // minus 15000 leaves 15000 only if every update is atomic.
            Thread[] threads = Enumerable.Range(0, 6).Select(i => new Thread(() =>
            {
                for (int n = 0; n < 10000; n++)
                {
                    if (i % 2 == 0)
                        counter.Add_Get();
                    else if (n < 5000)
                        counter.Reduce_Get();
                }
            })).ToArray();
            Array.ForEach(threads, thread => thread.Start());
            Array.ForEach(threads, thread => thread.Join());
            Assert.Equal(15000, counter.Value);
            counter.reset();
            Assert.Equal(0, counter.Value);
        }

        [Fact]
        public void BufferManagerHandsOutFixedSlots()
        {
            // 12 bytes in 4-byte slots give three slots, at offsets 0, 4 and 8, all in the one
            // shared array; a fourth request fails.
            BufferManager manager = new BufferManager(12, 4);
            SocketAsyncEventArgs[] args = Enumerable.Range(0, 4).Select(i => new SocketAsyncEventArgs()).ToArray();
            Assert.True(manager.SetBuffer(args[0]));
            Assert.True(manager.SetBuffer(args[1]));
            Assert.True(manager.SetBuffer(args[2]));
            Assert.Equal(new[] { 0, 4, 8 }, args.Take(3).Select(arg => arg.Offset));
            Assert.Same(manager.Buffer, args[2].Buffer);
            Assert.False(manager.SetBuffer(args[3]));

            // Freeing a slot detaches that args' buffer and makes its offset, 4, the next handed
            // out; with all three slots taken again, GetBufferOffset is expected to throw.
            manager.FreeBuffer(args[1]);
            Assert.Null(args[1].Buffer);
            Assert.True(manager.SetBuffer(args[3]));
            Assert.Equal(4, args[3].Offset);
            Assert.ThrowsAny<Exception>(() => manager.GetBufferOffset());

            // FreeAllBuffer releases the shared array itself.
            manager.FreeAllBuffer();
            Assert.Null(manager.Buffer);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Unlike the ServerPeer tests' WaitFor, this one pumps nothing, since TimerManager
            // runs its tasks by itself.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }
    }
}

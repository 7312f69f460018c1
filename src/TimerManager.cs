/*
 * Runs delayed and repeating actions on a 100 ms System.Timers tick. Write methods take a pooled
 * TimeTaskModel, fill it with a new id and a due time in DateTime ticks, and store it in
 * DictModels. Each pass of OnTimerElapsed runs every model whose due time has passed and queues
 * one-shot ids for removal, which returns them to the pool. The pass and RemoveTaskModel share the
 * DictModels lock, and Close tears down the tasks, the timer and the pool.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Timers;
using Protocol;
using System.Threading;

namespace NetServer
{
    public class TimerManager
    {
        /// <summary>
        /// Set by the constructor, so it holds the most recently created manager and is null until
        /// one exists.
        /// </summary>
        private static TimerManager instance;
        public static TimerManager _Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Keyed by task id; the dictionary object also serves as the lock for timer passes and
        /// removals.
        /// </summary>
        private ConcurrentDictionary<int, TimeTaskModel> DictModels = new ConcurrentDictionary<int, TimeTaskModel>();

        private System.Timers.Timer timer;
        /// <summary>
        /// Filled only during a pass, so removals happen after the loop over the values has
        /// finished.
        /// </summary>
        private Queue<int> removeQueue = new Queue<int>();
        ConcurrentInteger IdIndex = new ConcurrentInteger(0);

        public TimerManager()
        {
            // Prepares the pool that every Write method acquires from; Close removes it again with
            // RemoveAll.
            ServerPool.Add<TimeTaskModel>(20);
            instance = this;
            // The 100 ms period sets the resolution: a task runs on the first pass at or after its
            // due time, so up to about one period late.
            timer = new System.Timers.Timer(100);
            timer.Elapsed += OnTimerElapsed;
            timer.AutoReset = true;
            timer.Enabled = true;
            timer.Start();
        }

        public void Close()
        {
           // Models are cleared and disposed in place rather than released, and the pool is then
           // removed as a whole.
           removeQueue.Clear();
            foreach (var item in DictModels.Values)
            {
                item.Clear();
                item.Dispose();
            }
            DictModels.Clear();
            timer.Stop();
            timer.Close();
            ServerPool.RemoveAll<TimeTaskModel>();
        }

        void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping here and restarting at the end keeps passes from overlapping when a task
            // runs long; the next pass comes 100 ms after this one ends.
            timer.Stop();
            lock (DictModels)
            {
                // One reading of the clock serves the whole pass, so a task that becomes due
                // during the pass waits for the next one.
                long currTicks = DateTime.Now.Ticks;

                foreach (var task in DictModels.Values)
                {
                    // A repeating task that fell behind fires once per pass until it catches up: 5
                    // s overdue with a 1 s period, it runs on about five consecutive passes.
                    if (task.ExecutTime <= currTicks)
                    {
                        try
                        {
                            task.run();
                        }
                        catch (Exception ex)
                        {

                            // Logging instead of rethrowing lets the remaining tasks run; a
                            // failing one-shot is still queued for removal below.
                            Log.Error("定时器执行异常->" + ex);
                        }

                        if (task.TimeEventType == TimeEventType.Once)
                        {
                            removeQueue.Enqueue(task.Id);
                        }
                    }
                }
                  

                while (removeQueue.Count > 0)
                {
                    int timerId = removeQueue.Dequeue();
                    // RemoveTaskModel takes the DictModels lock again, which is reentrant on this
                    // thread.
                    RemoveTaskModel(timerId);
                }
            }

            
            timer.Start();
        }

        #region Write

        public int WriteScheduleTicks(long delayTicks, Action task)
        {
            // The id is both the dictionary key and the handle the caller passes to GetTaskModel
            // or RemoveTaskModel.
            int id = IdIndex.Add_Get();
            var model = ServerPool.Acquire<TimeTaskModel>().Fill(id, DateTime.Now.Ticks + delayTicks, task);
            DictModels.TryAdd(id, model);
            return id;
        }


        public int WriteScheduleTicks(int delaySeconds, Action task)
        {
            // The product is computed in long: 5 seconds gives 5 × 10,000,000 = 50,000,000 ticks.
            long delayTicks = delaySeconds * TimeSpan.TicksPerSecond;
            return WriteScheduleTicks(delayTicks, task);
        }


        /// <summary>
        /// startTicks is an absolute DateTime.Ticks value, not a delay; a start already passed
        /// fires on the next pass.
        /// </summary>
        public int WriteIntervalTime(long startTicks, long intervalTicks, Action task)
        {
            int id = IdIndex.Add_Get();
            var model =  ServerPool.Acquire<TimeTaskModel>().Fill(id, startTicks, intervalTicks, task);
            DictModels.TryAdd(id, model);
            return id;
        }

        public int WriteIntervalTime(long startTicks, int intervalSeconds, Action task)
        {
            int id = IdIndex.Add_Get();
            var model = ServerPool.Acquire<TimeTaskModel>().Fill(id, startTicks, intervalSeconds * TimeSpan.TicksPerSecond, task);
            DictModels.TryAdd(id, model);
            return id;
        }

        public int WriteIntervalTime(int intervalSeconds, Action task)
        {
            int id = IdIndex.Add_Get();
            // The first run is due at once, on the next pass, then every intervalSeconds after
            // that.
            var model = ServerPool.Acquire<TimeTaskModel>().Fill(id, DateTime.Now.Ticks, intervalSeconds * TimeSpan.TicksPerSecond, task);
            DictModels.TryAdd(id, model);
            return id;
        }

        /// <summary>
        /// An int argument picks the seconds overload above; only a long argument reaches this
        /// ticks version.
        /// </summary>
        public int WriteIntervalTime(long intervalTicks, Action task)
        {
            int id = IdIndex.Add_Get();
            var model = ServerPool.Acquire<TimeTaskModel>().Fill(id, DateTime.Now.Ticks, intervalTicks, task);
            DictModels.TryAdd(id, model);
            return id;
        }

        #endregion

        #region Manager



        /// <summary>
        /// Returns null for an unknown id, including a one-shot that has already run and been
        /// removed.
        /// </summary>
        public TimeTaskModel GetTaskModel(int timeId)
        {
            TimeTaskModel taskModel;
            DictModels.TryGetValue(timeId, out taskModel);
            return taskModel;
        }

        /// <summary>
        /// The removed object goes back to the pool, so any reference obtained earlier may later be
        /// refilled for another job; from another thread, it waits for a running pass to end.
        /// </summary>
        public void RemoveTaskModel(int id)
        {
            lock (DictModels)
            {
                TimeTaskModel taskModel;
                DictModels.TryRemove(id, out taskModel);
                ServerPool.Release(taskModel);
            }
        }


        #endregion

        #region Convert Time

        /// <summary>
        /// 将秒转成刻度
        /// </summary>
        /// <param name="seconds"></param>
        /// <returns></returns>
        public static long SecondsToTicks(float seconds)
        {
            // The fraction of a tick is truncated: 1.5 seconds gives 15,000,000.
            return (long)(seconds * TimeSpan.TicksPerSecond);
        }


        /// <summary>
        /// 将刻度转换成秒
        /// </summary>
        /// <param name="ticks"></param>
        /// <returns></returns>
        public static float TicksToSeconds(long ticks)
        {
            return (float)new TimeSpan(ticks).TotalSeconds;
        }

        /// <summary>
        /// 将毫秒转换成秒
        /// </summary>
        /// <param name="ms"></param>
        /// <returns></returns>
        public static float MillisecondToSeconds(float ms)
        {
            return ms / 1000.0f;
        }

        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <returns></returns>
        public static Int64 GetTimeStamp()
        {
            // The result is in 100-nanosecond ticks, not seconds, counted from the local clock
            // against the epoch value built here.
            TimeSpan ts = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return ts.Ticks;
        }
        #endregion
    }
}

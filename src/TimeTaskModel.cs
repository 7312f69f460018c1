/*
 * Holds one scheduled job for TimerManager: the action, the tick time at which it is due, and, for
 * repeating jobs, the period. Objects are pooled, so each Fill overwrites the fields for reuse and
 * Clear empties them on release. run moves a repeating job's due time forward by one period before
 * it invokes the action.
 */
using System;
using Protocol;

namespace NetServer
{
    /// <summary>
    /// None is set only by Clear, which marks an object that currently holds no job.
    /// </summary>
    public enum TimeEventType : byte
    {
        None,
        /// <summary>
        /// 一次性
        /// </summary>
        Once,
        /// <summary>
        /// 不停的
        /// </summary>
        Interval
    }

    public class TimeTaskModel : IReference, IDisposable
    {
        private Action execute;//任务

        public TimeEventType TimeEventType { get; private set; }
        public long ExecutTime { get; private set; }
        public int Id { get; private set; }
        public long IntervalTime { get; private set; }

        public TimeTaskModel()
        {
            Id = 0;
            execute = null;
            this.ExecutTime = 0;
            this.IntervalTime = 0;
            TimeEventType = TimeEventType.Once;
        }

        public TimeTaskModel Fill(int id, long time, Action execute)
        {
            this.Id = id;
            this.ExecutTime = time;
            this.execute = execute;
            this.IntervalTime = 0;
            this.TimeEventType = TimeEventType.Once;
            return this;
        }

        public TimeTaskModel Fill(int id, long time, long interval, Action execute)
        {
            this.Id = id;
            this.execute = execute;
            this.ExecutTime = time;
            this.IntervalTime = interval;
            this.TimeEventType = TimeEventType.Interval;
            return this;
        }

        public void run()
        {
            // Advancing before the call keeps the schedule moving even if the action throws; for
            // example, due 0 with period 10,000,000 becomes due 10,000,000.
            if (this.TimeEventType == TimeEventType.Interval) { ExecutTime += IntervalTime; }
            execute?.Invoke();
        }


        public void Clear()
        {
            this.Id = 0;
            this.execute = null;
            this.ExecutTime = 0;
            this.TimeEventType = TimeEventType.None;
        }

        public void Dispose()
        {
        }
    }
}

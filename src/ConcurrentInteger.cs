/*
 * Wraps an int whose increment, decrement and reset go through Interlocked, so concurrent changes
 * are not lost.
 */
namespace NetServer
{
    using System.Threading;
    /// <summary>
    /// 线程安全int类型
    /// </summary>
    public class ConcurrentInteger
    {
        private int value;
        public int Value
        {
            get { return this.value; }
        }

        public ConcurrentInteger() { }

        /// <summary>
        /// 线程同步构造函数
        /// </summary>
        /// <param name="value"></param>
        public ConcurrentInteger(int value)
        {
            // Sets the start value through Interlocked, like every other write.
            Interlocked.Exchange(ref this.value, value);
        }

        /// <summary>
        /// 线程安全自加函数
        /// </summary>
        /// <returns></returns>
        public int Add_Get()
        {
            // Returns the value after the increment, so concurrent callers each see a distinct
            // result.
            return Interlocked.Increment(ref this.value);
        }

        /// <summary>
        /// 线程安全自减函数
        /// </summary>
        /// <returns></returns>
        public int Reduce_Get()
        {
            // Returns the value after the decrement.
            return Interlocked.Decrement(ref this.value);
        }

        /// <summary>
        /// Sets the value back to 0 atomically.
        /// </summary>
        public void reset()
        {
            Interlocked.Exchange(ref this.value, 0);
        }
    }
}

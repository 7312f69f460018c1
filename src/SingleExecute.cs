/*
 * Runs each given action while holding both a lock and a Mutex, logging any exception it throws
 * instead of passing it on. The most recently constructed instance is reachable through _Instance.
 */
namespace NetServer
{
	using System;
	using System.Threading;
	using Protocol;

	public class SingleExecute
	{

		private static SingleExecute instance;

		public static SingleExecute _Instance
		{
			get { return instance; }
		}

		public Mutex mutex;

		public SingleExecute()
		{
			// Each new instance replaces the one _Instance returns.
			instance = this;
			mutex = new Mutex();
		}

		public void Execute(Action executeDelegate)
		{
			lock (this)
			{
				mutex.WaitOne();
				try
				{
					// A null action still takes and releases the mutex but runs nothing.
					if (executeDelegate != null)
					{
						executeDelegate.Invoke();
					}
				}
				catch (Exception e)
				{
					Log.Error($"单线程异常->{e}");
				}

				// Runs after the catch, so the mutex is released even when the action throws.
				mutex.ReleaseMutex();
			}

		}


	}
}

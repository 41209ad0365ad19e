using System.Threading;
using System;

namespace talvivia.utils
{
	/// <summary>
	/// Encapsulates the GC.WaitForPendingFinalizers and includes a timeout for the function.
	/// </summary>
	public class GCFinalizer
	{
		/// <summary>
		/// Returns false if the finalizers are still running when the timeout ends. The timer
		/// interrupts the calling thread only while the wait lasts; an interrupt that comes as the
		/// wait ends is taken here and does not reach later code.
		/// </summary>
		public static bool WaitForPendingFinalizers(int milliseconds)
		{
			// The thread the timer interrupts; cleared under its lock once the wait is over.
			Thread[] waiter = new Thread[] { Thread.CurrentThread };
			try 
			{
				using (Timer timer = new Timer(new TimerCallback(CallBack), waiter , milliseconds, Timeout.Infinite))
				{
					GC.WaitForPendingFinalizers();
				}
				lock (waiter) { waiter[0] = null; }
				Thread.Sleep(0);
			}
			catch (ThreadInterruptedException)
			{
				return false;
			}
			return true;
		}

		private static void CallBack(object o)
		{
			Thread[] waiter = o as Thread[];
			lock (waiter)
			{
				if (waiter[0] != null) waiter[0].Interrupt();
			}
		}
	}
}

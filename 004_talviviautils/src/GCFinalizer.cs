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
		/// interrupts the calling thread, so an interrupt that arrives after the wait has finished
		/// could reach later code.
		/// </summary>
		public static bool WaitForPendingFinalizers(int milliseconds)
		{
			try 
			{
				using (Timer timer = new Timer(new TimerCallback(CallBack), Thread.CurrentThread , milliseconds, Timeout.Infinite))
				{
					GC.WaitForPendingFinalizers();
				}
			}
			catch (ThreadInterruptedException)
			{
				return false;
			}
			return true;
		}

		private static void CallBack(object o)
		{
			Thread mainThread = o as Thread;
			mainThread.Interrupt();
		}
	}
}

namespace Ol2007Utils
{
    using System;
    using System.IO;

	/// <summary>
	/// Appends time-stamped lines to the start-up log, before delta's own logging is set up.
	/// </summary>
	public class BootstrapLog
	{
		private readonly string mPath;

		public BootstrapLog(string pPath)
		{
			mPath = pPath;
		}

		public void Log(string pMessage)
		{
			File.AppendAllText(mPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + pMessage + Environment.NewLine);
		}
	}
}

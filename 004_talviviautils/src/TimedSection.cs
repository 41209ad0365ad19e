/*
 * Measures wall-clock time from Start to disposal and logs it with the label and details.
 * Subclasses hook in through StartInternal, EndLog and DisposeInternal. Disposal logs first, then
 * calls EndLog, then DisposeInternal. Dispose is an explicit interface member, so callers reach it
 * through IDisposable.
 */
using System;

namespace talvivia.utils
{
	public class TimedSection : IDisposable
	{
		private string mLabel;
		private string[] mDetails;

		private DateTime mStartTime;

		public TimedSection (string label, params string[] details) : this(label, true, details) {}
		protected TimedSection (string label, bool start, params string[] details)
		{
			mLabel = label;
			if (details == null) details = new string[0];
			mDetails = details;

			if (start) Start();
		}
		
		public string Label
		{
			get { return mLabel; }
			set { mLabel = value; }
		}
		public string[] Details { get { return mDetails; } }
		public DateTime StartTime { get { return mStartTime; } }
		
		protected void Start()
		{
      StartInternal();
			// The clock starts after StartInternal, so time spent in that hook is not counted.
			mStartTime = DateTime.Now;
		}

    protected virtual void StartInternal()
    {
    }

		protected virtual void EndLog(TimeSpan duration) {}

		protected virtual void DisposeInternal() {}

		#region IDisposable Members

		void IDisposable.Dispose()
		{
			TimeSpan duration = (DateTime.Now - mStartTime);
			string s = string.Join(", ", mDetails);
			// Example: label L with details {"a", "b"} logs as "seconds, L, a, b".
			if (s.Length > 0) s = ", " + s;
			Logger.Instance.Timer(string.Format("{0}, {1}{2}", duration.TotalSeconds, mLabel, s));
			EndLog(duration);
			DisposeInternal();
		}

		#endregion
	}
}

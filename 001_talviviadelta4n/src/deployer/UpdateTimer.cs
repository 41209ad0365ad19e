using System;
using System.Timers;

namespace talvivia.delta4n.deployer
{
    public class UpdateTimer : IUpdateTrigger
    {
        public event EventHandler UpdateNow;

        /// <summary>
        /// 1000 * 60 * 5 = 300000 ms.
        /// </summary>
        public const int DEFAULT_POLLING_INTERVAL = 1000 * 60 * 5; // 5 minutes

        protected Timer     mTimer = null;
        protected log4net.ILog    mLog = null;

        public UpdateTimer (log4net.ILog pLog)
            : this(DEFAULT_POLLING_INTERVAL, pLog) { }

        protected int mInterval = DEFAULT_POLLING_INTERVAL;
        public UpdateTimer (int pTimerInterval, log4net.ILog pLog)
        {
            mInterval   = pTimerInterval;
            mLog        = pLog;
        }


        public void Start()
        {
            if (mTimer != null)
            {
                // Timer is already running.
                return;
            }

            mTimer = new Timer();
            mTimer.Interval = mInterval;
            mTimer.Elapsed += new ElapsedEventHandler(HandleTick);
            // The timer runs once per tick. HandleTick starts it again only after the handlers
            // finish, so a slow update never overlaps the next tick, and the gap between runs is
            // the interval plus the update time.
            mTimer.AutoReset = false;

            // The first update runs at once, on the thread that called Start, before any interval
            // has passed.
            HandleTick(null, null);
        }

        public void Stop()
        {
            if (mTimer == null)
            {
                if (mLog != null)
                {
                    mLog.Info("Timer not started; ignoring stop command.");
                }
                return;
            }

            lock(this)
            {
                // Another thread may have called Stop()
                // between the check immediately above and this line;
                // so we must check again.
                if (mTimer != null)
                {
                    mTimer.Stop();
                    mTimer.Dispose();
                    mTimer = null;
                }
            }
        }


        protected void HandleTick (System.Object pSender, ElapsedEventArgs pArgs)
        {
            try
            {
                OnTimerTicked();
            }
            finally
            {
                // Start again, even after a handler threw, only if Stop has not cleared mTimer
                // while the handlers were running; otherwise a stopped timer would come back to life.
                lock(this)
                {
                    // Another thread may have called Stop()
                    // between the check immediately above and this line;
                    // so we must check again.
                    if (mTimer != null)
                    {
                        mTimer.Start();
                    }
                }
            }
        }

        protected void OnTimerTicked()
        {
            EventHandler lHandler = this.UpdateNow;
            if (lHandler != null)
            {
                lHandler(this, System.EventArgs.Empty);
            }
        }
    }
}

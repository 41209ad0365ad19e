/*
 * Runs the base Transfer's parameterless Sync on a timer that exists only between Start and Stop.
 * The timer first fires one interval after Start and then every interval. Start and Stop lock on
 * the instance, so however often they are called, at most one timer is live.
 */
#region "Using Directives"

    using System.ComponentModel;

    using log4net;

#endregion

namespace talvivia.delta4n.transfer
{
    #region PollingTransfer Class

    /// <summary>
    /// A Transfer that repeats Sync() on a timer between Start and Stop.
    /// </summary>
    public class PollingTransfer : Transfer
    {
        #region Instance Variables

            /// <summary>
            /// Five minutes in milliseconds: 1000 × 60 × 5 = 300000.
            /// </summary>
            public const int DEFAULT_POLLING_INTERVAL = 1000 * 60 * 5;

            protected System.Threading.Timer mTimer;
            internal int mInterval = DEFAULT_POLLING_INTERVAL;

        #endregion

        #region Constructors

            public PollingTransfer(
            string pBaseDir,
            string pHostName,
            string pArchiveDir,
            string pProductionDir,
            string pTempDir,
            IConfig pConfig,
            ISynchronizeInvoke pSynchronizer,
            IIntegrity pIntegrity,
            ILog pLog)
                : base(pBaseDir, pHostName, pArchiveDir, pProductionDir, pTempDir, pConfig, pSynchronizer, pIntegrity, pLog)
            {
            }

        #endregion

        #region API

            public override void Start()
            {
                base.Start();
                lock (this)
                {
                    if (mTimer == null)
                    {
                        // Due time and period are both mInterval, so the first Sync waits a full
                        // interval. Callbacks run on pool threads, so a Sync that outlasts the
                        // interval can overlap the next one.
                        mTimer = new System.Threading.Timer(delegate(object pState) { Sync(); }, null, mInterval, mInterval);
                    }
                }
            }

            public override void Stop()
            {
                lock (this)
                {
                    if (mTimer != null)
                    {
                        mTimer.Dispose();
                        mTimer = null;
                    }
                }
                // Timer.Dispose does not wait for a callback in progress, so a Sync may still
                // finish after Stop returns.
                base.Stop();
            }

        #endregion
    }

    #endregion
}

/*
 * Runs one synchronisation pass: reads the server address from the configuration and gets the app
 * list, hands it to the Downloader, passes the downloaded apps to the Extractor, and gives the
 * extracted apps to the ManifestWriter. Each pass, whether it succeeds or fails, raises
 * SyncComplete through the ISynchronizeInvoke. The event carries the list reached and whether a
 * manifest was written. Errors are logged and returned as false instead of thrown. Start and Stop
 * only log here; PollingTransfer adds the scheduling on top.
 */
#region "Using Directives"

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using talvivia.schema.delta;

    using log4net;

#endregion

namespace talvivia.delta4n.transfer
{
    #region Transfer Class

    /// <summary>
    /// Implementation of ITransfer: fetches the app list from the RMS server, downloads the
    /// archives, extracts them into production and writes the host's server manifest.
    /// </summary>
    public class Transfer : ITransfer
    {
        #region Instance Variables

            protected IConfig mConfig;
            protected ISynchronizeInvoke mSynchronizer;
            protected ILog mLog;

            /// <summary>
            /// The three workers share the directories given to the constructor, and each pass
            /// feeds one worker's output to the next.
            /// </summary>
            internal Downloader mDownloader;
            internal Extractor mExtractor;
            internal ManifestWriter mManifestWriter;

            public event EventHandler<SyncCompleteEventArgs> SyncComplete;

        #endregion

        #region Constructors

            public Transfer(
            string pBaseDir,
            string pHostName,
            string pArchiveDir,
            string pProductionDir,
            string pTempDir,
            IConfig pConfig,
            ISynchronizeInvoke pSynchronizer,
            IIntegrity pIntegrity,
            ILog pLog)
            {
                mConfig = pConfig;
                mSynchronizer = pSynchronizer;
                mLog = pLog;

                mDownloader = new Downloader(pBaseDir, pHostName, pArchiveDir, pTempDir, pIntegrity, pLog);
                mExtractor = new Extractor(pArchiveDir, pProductionDir, pTempDir, pIntegrity, pLog);
                mManifestWriter = new ManifestWriter(pBaseDir, pHostName, Common.RMS_SERVER_NAME, pLog);
            }

        #endregion

        #region API

            public virtual void Start()
            {
                if (mLog != null)
                {
                    mLog.Info("Delta Transfer started.");
                }
            }

            public virtual void Stop()
            {
                if (mLog != null)
                {
                    mLog.Info("Delta Transfer stopped.");
                }
            }

            public bool Sync()
            {
                try
                {
                    bool _wrote;
                    // A failure in GetServerAddress or GetList lands in the catch below; failures
                    // in the later stages are caught inside Sync(list, out).
                    Sync(mDownloader.GetList(GetServerAddress()), out _wrote);
                    // Returns whether a manifest was written, not the success flag of Sync(list,
                    // out), so a successful pass that wrote nothing also gives false.
                    return _wrote;
                }
                catch (Exception e)
                {
                    OnSyncComplete(new List<TSSDeltaApp>(0), false, e);
                    // HandleError returns the false passed to it, so errors and passes that wrote
                    // no manifest look the same to the caller.
                    return HandleError(e, mLog, "Failed to get the application list", false);
                }
            }

            public bool Sync(List<TSSDeltaApp> pAppList)
            {
                bool _wrote;
                // Unlike Sync(), this returns whether the pass succeeded and drops the manifest
                // flag.
                return Sync(pAppList, out _wrote);
            }

            /// <summary>
            /// Sync(List) that also tells whether a new manifest was written.
            /// </summary>
            protected bool Sync(List<TSSDeltaApp> pAppList, out bool pWroteManifest)
            {
                pWroteManifest = false;
                try
                {
                    // Each stage works on exactly the list the previous stage returned, so an app
                    // missing from one stage's result never reaches the later ones.
                    List<TSSDeltaApp> _archives = mDownloader.Sync(pAppList, GetServerAddress());
                    List<TSSDeltaApp> _production = mExtractor.Sync(_archives);
                    pWroteManifest = mManifestWriter.Sync(_production);
                    // On success the event is raised only after the manifest step, so handlers see
                    // the production list of a finished pass.
                    OnSyncComplete(_production, pWroteManifest, null);
                    return true;
                }
                catch (Exception e)
                {
                    // On failure the handlers get the input list, not what any stage produced.
                    OnSyncComplete(pAppList, false, e);
                    return HandleError(e, mLog, "Failed to sync the applications", false);
                }
            }

            /// <summary>
            /// Logs the message with the error, when there is a log, and returns the given result.
            /// </summary>
            public static bool HandleError(Exception pError, ILog pLog, string pMessage, bool pResult)
            {
                if (pLog != null)
                {
                    pLog.Error(pMessage, pError);
                }
                return pResult;
            }

        #endregion

        #region Helpers

            /// <summary>
            /// The server address from the configuration; when it is empty, the user is asked
            /// through the configuration's ConfigUI.
            /// </summary>
            protected string GetServerAddress()
            {
                mConfig.Refresh();
                // ConfigUI is consulted only when the address is empty. A true result from Query
                // leads to a second Refresh, so a newly entered address is read.
                if (String.IsNullOrEmpty(mConfig.ServerAddress) && mConfig.ConfigUI != null && mConfig.ConfigUI.Query())
                {
                    mConfig.Refresh();
                }
                if (String.IsNullOrEmpty(mConfig.ServerAddress))
                {
                    // The callers' catch blocks turn this into a logged error, a SyncComplete
                    // carrying the exception, and a false result.
                    throw new Exception("No RMS server address is configured.");
                }
                return mConfig.ServerAddress;
            }

            protected void OnSyncComplete(List<TSSDeltaApp> pList, bool pWroteManifest, Exception pError)
            {
                // Copying the delegate to a local means a handler removed on another thread
                // between the null check and the call cannot cause a null dereference.
                EventHandler<SyncCompleteEventArgs> _handler = this.SyncComplete;
                if (_handler != null)
                {
                    Common.DoInvoke(mSynchronizer, _handler, this, new SyncCompleteEventArgs(pList, pWroteManifest, pError));
                }
            }

        #endregion
    }

    #endregion
}

/*
 * Raises UpdateNow when files matching a filter in a directory are created, changed or deleted.
 * Start builds the FileSystemWatcher only if none exists; Stop pauses, disposes it and clears the
 * reference so a later Start builds a new one. Watcher events arrive on worker threads, and a lock
 * taken with TryEnter lets one handler wait three seconds and raise UpdateNow while any event
 * arriving meanwhile is dropped.
 */
using System;
using System.IO;
using System.Threading;

namespace talvivia.delta4n.deployer
{
    public class ManifestWatcher : IUpdateTrigger
    {
        public event EventHandler UpdateNow;

        /// <summary>
        /// Taken with TryEnter only, so it marks one event being handled rather than making others
        /// wait.
        /// </summary>
        protected readonly object mUpdateLock = new object();

        protected FileSystemWatcher mWatcher = null;
        protected log4net.ILog      mLog = null;
        /// <summary>
        /// Set by Stop before the watcher is disabled, so events already delivered return without
        /// raising UpdateNow.
        /// </summary>
        protected bool              mbPauseUpdate = false;

        protected string mDirPath = null;
        protected string mFilter = null;
        public ManifestWatcher(string pDirPath, string pFilter, log4net.ILog pLog)
        {
            mDirPath    = pDirPath;
            mFilter     = pFilter;
            mLog        = pLog;
        }

        /// <summary>
        /// Repeat calls while a watcher exists only clear the pause flag.
        /// </summary>
        public void Start()
        {
            mbPauseUpdate = false;
            if (mWatcher == null)
            {
                mWatcher = new FileSystemWatcher(mDirPath, mFilter);
                // FileName covers creation, deletion and renaming; LastWrite covers edits to a
                // file's content.
                mWatcher.NotifyFilter     =
                      NotifyFilters.FileName
                    | NotifyFilters.LastWrite
                    | NotifyFilters.CreationTime;

                mWatcher.Created += new FileSystemEventHandler(HandleFileSystemEvent);
                mWatcher.Changed += new FileSystemEventHandler(HandleFileSystemEvent);
                mWatcher.Deleted += new FileSystemEventHandler(HandleFileSystemEvent);
                mWatcher.Error   += new ErrorEventHandler(HandleError);
                
                mWatcher.EnableRaisingEvents = true;
            }
        }

        public void Stop()
        {
            if (mWatcher == null)
            {
                if (mLog != null)
                {
                    mLog.Info("Watcher not started; ignoring stop command.");
                }
                return;
            }

            if (mWatcher != null)
            {
                mbPauseUpdate = true;
                mWatcher.EnableRaisingEvents = false;
                mWatcher.Dispose();
                mWatcher = null;
            }
        }

        /// <summary>
        /// Watcher errors are only logged; watching is not restarted here.
        /// </summary>
        protected void HandleError (System.Object pSender, ErrorEventArgs pArgs)
        {
            if (mLog != null)
            {
                string msgPrefix = "FileSystemWatcher caused an error";
                Exception e = pArgs.GetException();
                if (e != null)
                {
                    mLog.Error(msgPrefix + ": " + e.Message);
                }
                else
                {
                    mLog.Error(msgPrefix);
                }
            }
        }

        /// <summary>
        /// Example: saving a manifest can raise two Changed events. The first takes the lock,
        /// sleeps three seconds and raises UpdateNow; the second finds the lock held and returns.
        /// Subscribers run inside this call, so the lock stays held until they finish.
        /// </summary>
        protected void HandleFileSystemEvent (System.Object pSender, FileSystemEventArgs pArgs)
        {
            if (mbPauseUpdate) return;

            if (Monitor.TryEnter(mUpdateLock))
            {
                try
                {
                    /*
                     * Hack to work around the fact that we cannot second-guess the timing of
                     * FileSystemWatcher notifications.  On Windows 7 these can arrive well
                     * in advance of the file events themselves.
                     */
                    Thread.Sleep(3000);
                    // pArgs is not passed on; subscribers get EventArgs.Empty and must rescan the
                    // directory themselves.
                    OnManifestChanged(pArgs);
                }
                finally
                {
                    Monitor.Exit(mUpdateLock);
                }
            }
        }

        protected void OnManifestChanged(FileSystemEventArgs pArgs)
        {
            EventHandler lHandler = this.UpdateNow;
            if (lHandler != null)
            {
                lHandler (this, System.EventArgs.Empty);
            }
        }
    }
}

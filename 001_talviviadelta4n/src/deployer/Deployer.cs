/*
 * Keeps a set of deployed applications, each paired with a Python engine, in step with the
 * manifest files in a home directory. Each trigger's UpdateNow goes to HandleTrigger and then
 * StartUpdate, where an interlocked busy flag lets one update run at a time and drops any request
 * that arrives meanwhile. An update reads and merges the manifests, cleans the production
 * directory on the first pass after Start, and has the updater rebuild the map under the map lock
 * before UpdateComplete is raised. Stop halts the triggers, marks any pending update cancelled and
 * destroys the engines. A separate category/app-ID data store is also exposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using talvivia.delta4n.factory;
using talvivia.delta4n.utils;
using talvivia.schema.delta;

namespace talvivia.delta4n.deployer
{
    /// <summary>
    /// Implementation of IDeployer.
    /// </summary>
    public class Deployer : IDeployer
    {
        /// <summary>
        /// Used with SearchOption.TopDirectoryOnly, so only files directly in the home directory
        /// match, such as "manifest_core.xml"; files in subdirectories are ignored.
        /// </summary>
        public static readonly string MANIFEST_FILE_PATTERN = "manifest_*.xml";

        /// <summary>
        /// Maps app.ID to IAppAndEngine.
        /// </summary>
        protected Dictionary<string, IAppAndEngine> mMap = null;

        protected readonly string       mBaseDir;
        protected readonly string       mName;
        /// <summary>
        /// Derived from the base directory and the deployer name; manifests are searched here and
        /// the production base directory is resolved from it.
        /// </summary>
        protected readonly string       mHomeDir;

        /// <summary>
        /// Given the old map, the new list, the factory, the name and the blacklist, it returns the
        /// map that replaces mMap.
        /// </summary>
        protected readonly IUpdater                 mUpdater = null;
        protected readonly IPythonEngineFactory     mFactory = null;
        /// <summary>
        /// A private copy of the caller's list, so the triggers started and stopped are fixed at
        /// construction.
        /// </summary>
        protected readonly List<IUpdateTrigger>     mTriggers = null;
        protected readonly IConfig                  mConfig = null;
        protected readonly log4net.ILog             mLog = null;

        /// <summary>
        /// Guards Start and Stop against being called twice in a row; each throws on the wrong
        /// state.
        /// </summary>
        protected bool              mRunning = false;
        /// <summary>
        /// Acts as a queue length of one.
        /// </summary>
        protected int               mBusy = 0;
        /// <summary>
        /// Set by Stop and cleared by StartUpdate once it wins the busy flag;
        /// CompileApplicationList reads it once, at the end, to decide whether the result is
        /// discarded.
        /// </summary>
        protected bool              mCancelled = false;

        /// <summary>
        /// Held while the updater replaces the map and while Shutdown destroys the engines, so the
        /// two never work on the map at once.
        /// </summary>
        protected readonly object   mMapLock = new object();
        /// <summary>
        /// Passed to the updater on each run and emptied on Stop; GetBlackList hands out copies
        /// only.
        /// </summary>
        protected readonly List<TSSDeltaApp>    mBlackList = new List<TSSDeltaApp>();
        /// <summary>
        /// True from Start until an update gets the map lock. It decides whether the production
        /// directory is cleaned and whether the map contents are logged at Info (first pass) or at
        /// Debug (later passes).
        /// </summary>
        protected bool  mFirstTime = true;
        /// <summary>
        /// Two-level store keyed by category, then app ID; cleared on Start, and Stop warns if
        /// anything is still in it.
        /// </summary>
        protected readonly MapOfMaps<string, string, object>
                                    mData = new MapOfMaps<string, string, object>();

        /// <summary>
        /// Raised only by updates that acquired the map lock, on the thread that ran the update;
        /// after a failed update the list is empty and the error is set.
        /// </summary>
        public event EventHandler<UpdateCompleteEventArgs> UpdateComplete;

        /// <summary>
        /// HandleTrigger is subscribed here, but triggers begin firing only when Start calls their
        /// own Start. Only pTriggers is checked for null.
        /// </summary>
        public Deployer(string                  pName,
                        string                  pBaseDirectory,
                        IList<IUpdateTrigger>   pTriggers,
                        IUpdater                pUpdater,
                        IPythonEngineFactory    pFactory,
                        IConfig                 pConfig,
                        log4net.ILog            pLog)
        {
            mMap = new Dictionary<string, IAppAndEngine>();

            mName       = pName;
            mBaseDir    = pBaseDirectory;
            mHomeDir    = Common.GetHomeDirectory(pBaseDirectory, pName);
            mUpdater    = pUpdater;
            mFactory    = pFactory;
            mConfig     = pConfig;
            mLog        = pLog;

            if (pTriggers == null) { throw new ArgumentNullException("pTriggers"); }
            mTriggers = new List<IUpdateTrigger>(pTriggers);

            foreach (IUpdateTrigger trigger in mTriggers)
            {
                trigger.UpdateNow += new EventHandler(HandleTrigger);
            }
        }

        public string Name                { get { return mName; } }
        public string BaseDirectory       { get { return mBaseDir; } }
        public string HomeDirectory       { get { return mHomeDir; } }
        /// <summary>
        /// True while an update holds the busy flag, from StartUpdate winning it until
        /// CompileApplicationListComplete resets it.
        /// </summary>
        internal bool IsBusy              { get { return mBusy == 1; } }


        /// <summary>
        /// Resets the first-time flag so the next update cleans the production directory, clears
        /// the shared data, then starts each trigger. A trigger may fire inside its own Start, so
        /// an update can run before this method returns.
        /// </summary>
        public void Start()
        {
            if (mRunning)
            {
                throw new Exception("Deployer has already been started.");
            }

            if (mLog != null) { mLog.Info("Starting Delta Deployer..."); }

            mFirstTime = true;

            mData.Clear();

            foreach (IUpdateTrigger trigger in mTriggers)
            {
                trigger.Start();
            }

            if (mLog != null)
            {
                mLog.InfoFormat("Delta Deployer started.");
            }

            // Set last, so a trigger whose Start throws leaves the deployer not running.
            mRunning = true;
        }

        public void Stop()
        {
            if (mRunning == false)
            {
                throw new Exception("Deployer is not running");
            }

            if (mLog != null) { mLog.Info("Stopping Delta Deployer..."); }

            // Triggers are stopped first so no new update is requested while the engines are being
            // destroyed; those that are IDisposable are also disposed.
            foreach (IUpdateTrigger trigger in mTriggers)
            {
                trigger.Stop();
                if (trigger is IDisposable)
                {
                    (trigger as IDisposable).Dispose();
                }
            }

            // Cancel before Shutdown, so an update that has not reached the map yet discards its
            // result; Shutdown waits for one already updating the map.
            mCancelled = true;
            // Destroys every engine in the map and empties it, waiting for an update that
            // currently holds the map lock.
            Shutdown();
            // Cleared after the engines are gone, so the next Start begins with an empty
            // blacklist.
            mBlackList.Clear();
            mConfig.Dispose();

            // Items still present were added with AddData and never removed with RemoveData.
            if (mLog != null && mData.ItemsCount > 0)
            {
                mLog.Warn("Shared resource map is not empty.");
            }

            if (mLog != null)
            {
                mLog.Info("Delta Deployer stopped.");
                mLog.Info("*** END ***");
            }

            mRunning = false;
        }

        public List<IAppAndEngine> GetDeltaApplications ()
        {
            return Common.ToList(mMap);
        }

        public List<TSSDeltaApp> GetBlackList ()
        {
            // A copy, so callers cannot change the list the updater works on.
            return new List<TSSDeltaApp>(mBlackList);
        }

        public void AddData(string pDataCategory, string pAppID, object pItem)
        {
            mData.Add(pDataCategory, pAppID, pItem);
        }

        public void RemoveData(string pDataCategory, string pAppID)
        {
            mData.Remove(pDataCategory, pAppID);
        }

        public Dictionary<string, object> GetAllData(string pDataCategory)
        {
            return mData.GetMap(pDataCategory);
        }

        public object GetData(string pDataCategory, string pAppID)
        {
             return mData.Get(pDataCategory, pAppID);
        }
        
        public Form CreateConsole(TSSDeltaApp pApp)
        {
            IAppAndEngine ae;
            // Returns null when the app's ID is not in the current map, for example when it is
            // blacklisted or was never deployed.
            if (!mMap.TryGetValue(pApp.ID, out ae))
            {
                return null;
            }

            return Common.CreateConsole(ae.Engine);
        }

        /// <summary>
        /// Runs the whole update on the calling thread. CompareExchange sets mBusy from 0 to 1 and
        /// returns the old value, so only the caller that sees 0 proceeds. Example: the timer and
        /// the watcher fire together; one sees 0 and updates, the other sees 1 and its request is
        /// dropped, not queued.
        /// </summary>
        internal void StartUpdate()
        {
            if (mLog != null) { mLog.Debug("Is worker thread busy?"); }

            int iCurr = Interlocked.CompareExchange(ref mBusy, 1, 0);

            if (iCurr == 0)
            {
                if (mLog != null) { mLog.Debug("Not busy; got worker thread"); }

                // Cleared here so a cancellation left over from an earlier Stop does not suppress
                // this update.
                mCancelled = false;
                CompileApplicationList();
            }
            else
            {
                if (mLog != null) { mLog.Debug("Worker thread was busy: skipping update"); }
            }
        }

        /// <summary>
        /// Every outcome, an exception included, passes through CompileApplicationListComplete in
        /// the finally block, which is the only place mBusy is released.
        /// </summary>
        protected void CompileApplicationList ()
        {
            Exception error = null;
            List<TSSDeltaApp> result = null;

            try
            {
                if (mLog != null)
                {
                    mLog.Debug("Compiling application list in a background thread");
                }

               result = CompileApplicationList(mHomeDir, mLog);

                /*
                 * Clean prod dir: remove unused dirs
                 */
                if (mFirstTime)
                {
                    if (mLog != null)
                    {
                        mLog.Debug("Cleaning Production directory");
                    }

                    // A failure here is caught like a compile failure. Because the error is
                    // checked first in the completion step, the already compiled list is then
                    // discarded and the map is not updated.
                    CleanProductionDir(result, mHomeDir, mLog);
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            finally
            {
                 // mCancelled is read at this moment; a Stop that sets it after this point does
                 // not discard the result.
                 CompileApplicationListComplete(result, error, mCancelled);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: error, then cancellation, then a null result.
        /// UpdateInternal runs only when all three pass, and mBusy is reset whichever way the
        /// method exits.
        /// </summary>
        protected void CompileApplicationListComplete (
            List<TSSDeltaApp> result, Exception error, bool cancelled)
        {
            try
            {
                if (mLog != null)
                {
                    mLog.Debug("Running compile application list completion task");
                }

                if (error != null)
                {
                    if (mLog != null)
                    {
                        mLog.Error("Failed to compile application list", error);
                    }
                    return;
                }

                if (cancelled == true)
                {
                    if (mLog != null)
                    {
                        mLog.Debug("Cancelling update: deployer is shutting down");
                    }
                    return;
                }

                if (result == null)
                {
                    if (mLog != null)
                    {
                        mLog.Error("Failed to compile application list: list is null");
                    }
                    return;
                }

                UpdateInternal(result);
            }
            finally
            {
                // Releases the busy flag so the next trigger can start an update.
                Interlocked.Exchange(ref mBusy, 0);
            }
        }

        /// <summary>
        /// TryEnter has no timeout: if Shutdown holds the map lock, the update is abandoned,
        /// mFirstTime stays set and UpdateComplete is not raised.
        /// </summary>
        protected void UpdateInternal(List<TSSDeltaApp>pList)
        {
            if (mLog != null) { mLog.Debug("Acquiring lock on application map to do update"); }

            if (Monitor.TryEnter(mMapLock) == true)
            {
                List<TSSDeltaApp> newAppList = null;
                Exception error  = null;
                try
                {
                    if (mLog != null) { mLog.Debug("Lock on application map acquired"); }

                    // The returned map replaces mMap only if Do returns normally; if it throws,
                    // the previous map stays in place.
                    mMap = mUpdater.Do(mMap, pList, mFactory, mName, mBlackList);
                    newAppList = Common.ToAppList(mMap); 

                    if (mLog != null)
                    {
                        // The first pass after Start is logged at Info and later passes at Debug.
                        LogMapContents(mLog, mMap, !mFirstTime);
                        mLog.Debug("Update complete");
                    }
                }
                catch (Exception e)
                {
                    if (mLog != null)
                    {
                        mLog.Error("Update failed", e);
                    }
                    error = e;
                }
                finally
                {
                    // The lock is released before UpdateComplete is raised, so handlers never run
                    // while holding it.
                    Monitor.Exit(mMapLock);

                    if (mLog != null) { mLog.Debug("Lock on application map released"); }

                    // Cleared even when the update failed, so the production directory is cleaned
                    // at most once per Start.
                    if (mFirstTime) mFirstTime = false;
                }

                // On failure newAppList is still null and error is set; OnUpdateComplete turns the
                // null into an empty list.
                OnUpdateComplete(newAppList, error);
            }
            else
            {
                if (mLog != null) { mLog.Debug("Failed to acquire lock on mMap"); }
            }
        }

        protected void OnUpdateComplete (List<TSSDeltaApp> pList, Exception pError)
        {
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from causing a NullReferenceException.
            EventHandler<UpdateCompleteEventArgs> lHandler = this.UpdateComplete;
            if (lHandler!=null)
            {
                if (pList == null)
                    pList = new List<TSSDeltaApp>(0);

                try
                {
                    lHandler(this,
                             new UpdateCompleteEventArgs(pList, pError));
                }
                catch(Exception e)
                {
                    // Handler exceptions are logged and swallowed, so they do not reach
                    // CompileApplicationListComplete.
                    if (mLog != null) { mLog.Error(e); }
                }
            }
        }

        protected void Shutdown()
        {
            if (mLog != null) { mLog.Info("Shutting down delta applications."); }

            // Waits for an update in flight to release the map, so its engines are shut down too.
            // That update may Invoke onto this thread, so messages are pumped meanwhile.
            while (!Monitor.TryEnter(mMapLock, 100))
            {
                Application.DoEvents();
            }
            try
            {
                // Engines are destroyed in the order Common.Sort returns; a failed Destroy is
                // counted and the loop carries on.
                List<IAppAndEngine> aeList = Common.Sort(mMap.Values, true);

                int destroySuccess = 0, destroyFail = 0;
                int initialSize = mMap.Count;
                foreach (IAppAndEngine ae in aeList)
                {
                    if (mFactory.Destroy(ae, mName))
                    {
                        destroySuccess++;
                    }
                    else
                    {
                        destroyFail++;
                    }
                }

                // The map is emptied even when some engines failed to destroy.
                mMap.Clear();
                if (mLog != null)
                {
                    mLog.InfoFormat(
                        "{0} delta application(s) shutdown: success={1} fail={2}",
                        initialSize, destroySuccess, destroyFail);
                }
            }
            finally
            {
                Monitor.Exit(mMapLock);
            }
        }

        /// <summary>
        /// Runs on whichever thread the trigger raises its event on; pSender is dereferenced when
        /// debug logging is on.
        /// </summary>
        protected void HandleTrigger (object pSender, EventArgs pArgs)
        {
            if (mLog != null)
            {
                mLog.Debug("Handling trigger event from " + pSender.GetType().Name);
            }
            StartUpdate();
        }

        /// <summary>
        /// Reads each manifest in the order GetManifests returns them, merges them with
        /// Common.Union, logs the duplicates found for each file, then sorts by ID. With no
        /// manifests it returns an empty list, not null.
        /// </summary>
        internal static List<TSSDeltaApp> CompileApplicationList (
            string pHomeDir, log4net.ILog pLog)
        {
            if (pLog != null) { pLog.Debug("Compiling application list."); }

            string[] manifestFiles = GetManifests(pHomeDir);

            if (pLog != null && pLog.IsDebugEnabled)
            {
                string msg = Common.PrintContents("Found manifests", manifestFiles);
                pLog.Debug(msg);
            }

            List<TSSDeltaApp> masterList = new List<TSSDeltaApp>();
            foreach (string manifestFile in manifestFiles)
            {
                List<TSSDeltaApp> list = Common.Read(manifestFile);
                // Union returns the merged list and reports through the out parameter the entries
                // already present; the duplicates are only logged.
                masterList = Common.Union(masterList, list,
                                          out List<TSSDeltaApp> duplicates);

                if (duplicates.Count > 0)
                {
                    LogDuplicateWarning(duplicates, pLog);
                }
            }

            masterList = Common.Sort(masterList, SortBy.ID);

            if (pLog != null) { pLog.Debug("Compiled application list."); }

            return masterList;
        }

        internal static void LogDuplicateWarning(
            List<TSSDeltaApp> duplicates, log4net.ILog pLog)
        {
            if (pLog != null)
            {
                string msg = Common.PrintContents(
                    "Duplicate(s) found while merging manifest files", duplicates);
                pLog.Warn(msg);
            }
        }

        /// <summary>
        /// Lower-cases each file name and drops its directory, e.g. "C:\home\Manifest_A.xml"
        /// becomes "manifest_a.xml"; an empty input gives an empty array.
        /// </summary>
        internal static string[] GetKeys(string[] pFilePaths)
        {
            string[] results = new string[pFilePaths.Length];

            for (int i = 0; i < results.Length; i++)
            {
                results[i] = GetKey(pFilePaths[i]);
            }

            return results;
        }

        internal static string GetKey(string pFilePath)
        {
            return Path.GetFileName(pFilePath).ToLower();
        }

        internal static string[] GetManifests(string pDir)
        {
            // Throws if the directory does not exist; in an update that exception lands in
            // CompileApplicationList's catch and the update is skipped.
            string[] fileNames = Directory.GetFiles(
                    pDir, MANIFEST_FILE_PATTERN, SearchOption.TopDirectoryOnly);

            string[] results = new string[fileNames.Length];

            for (int i = 0; i < fileNames.Length; i++)
            {
                results[i] = Path.Combine(pDir, fileNames[i]);
            }

            return results;
        }

        /// <summary>
        /// Does nothing without a logger; pLogAsDebug picks Debug, otherwise Info.
        /// </summary>
        internal static void LogMapContents(log4net.ILog pLog,
            Dictionary<string, IAppAndEngine> pMap, bool pLogAsDebug)
        {
            if (pLog == null) return;

            List<TSSDeltaApp> aList = Common.ToAppList(pMap);
            string msg = Common.PrintContents("Current Application List", aList);
            if (pLogAsDebug)
            {
                pLog.Debug(msg);
            }
            else
            { 
                pLog.Info(msg);
            }
        }

        /// <summary>
        /// Directories go first because UnusedSignatureFiles keeps a .sig only while a directory of
        /// the same name exists. Example: "appA" and "appA.sig" with appA absent from the list; the
        /// directory is deleted, then appA.sig has no directory and is deleted too.
        /// </summary>
        internal static void CleanProductionDir(
            List<TSSDeltaApp> pList, string pHomeDir, log4net.ILog pLog)
        {
            DeleteProdDirs(UnusedProductionDirs(pList, pHomeDir), pHomeDir, pLog);
            DeleteSigFiles(UnusedSignatureFiles(pList, pHomeDir), pHomeDir, pLog);
        }

        /// <summary>
        /// Each directory is handled on its own; a failure is logged and the loop moves on to the
        /// next.
        /// </summary>
        internal static void DeleteProdDirs (List<string> pDirnames, string pHomeDir, log4net.ILog pLog)
        {
            string lProdBase = Common.GetProductionBaseDirectory(pHomeDir);
            foreach (string prodDir in pDirnames)
            {
                string lPath = Path.Combine(lProdBase, prodDir);

                try
                {
                    if (Directory.Exists(lPath))
                    {
                        Directory.Delete(lPath, true);
                    }

                    // Logs a deletion also when the directory was already absent, since only its
                    // absence afterwards is checked.
                    if (!Directory.Exists(lPath))
                    {
                        if (pLog != null) { pLog.Info("Deleted unused production directory: " + lPath); }
                    }
                }
                catch(Exception e)
                {
                    if (pLog != null) { pLog.ErrorFormat("Failed to delete unused production directory: {0}: {1}", lPath, e.Message); }
                }
            }
        }

        /// <summary>
        /// Like DeleteProdDirs, a failure on one file is logged and the rest are still tried.
        /// </summary>
        internal static void DeleteSigFiles(List<string> pSigFiles, string pHomeDir, log4net.ILog pLog)
        {
            string lProdBase = Common.GetProductionBaseDirectory(pHomeDir);
            foreach (string sigFile in pSigFiles)
            {
                string lPath = Path.Combine(lProdBase, sigFile);

                try
                {
                    if (File.Exists(lPath))
                    {
                        File.Delete(lPath);
                    }

                    if (!File.Exists(lPath))
                    {
                        if (pLog != null) { pLog.Info("Deleted unused signature file: " + lPath); }
                    }
                }
                catch(Exception e)
                {
                    if (pLog != null) { pLog.ErrorFormat("Failed to delete unused signature files: {0}: {1}", lPath, e.Message); }
                }
            }
        }


        /// <summary>
        /// Returns the names in the production base that no app in the list maps to. List.Contains
        /// compares case-sensitively, so "AppA" on disk against "appa" in the reference counts as
        /// unused.
        /// </summary>
        internal static List<string> UnusedProductionDirs (List<TSSDeltaApp> pList, string pHomeDir)
        {
            List<string> aCurrent = GetProductionDirNameList(pHomeDir);
            List<string> aReference = GetReferenceProductionDirNameList(pList);

            List<string> newList = new List<string>(aCurrent.Count);
            foreach (string dir in aCurrent)
            {
                if (!aReference.Contains(dir))
                {
                    newList.Add(dir);
                }
            }

            return newList;
        }

        /// <summary>
        /// A signature file counts as unused when no directory with its name minus the extension
        /// sits beside it, e.g. "appA.sig" is kept only while "appA" exists. Full paths are
        /// returned.
        /// </summary>
        internal static List<string> UnusedSignatureFiles (List<TSSDeltaApp> pList, string pHomeDir)
        {
            string baseProd = Common.GetProductionBaseDirectory(pHomeDir, true);
            string[] aSigFiles = Directory.GetFiles(baseProd, "*.sig", SearchOption.TopDirectoryOnly);
            List<string> newList = new List<string>(aSigFiles.Length);

            foreach (string sigFile in aSigFiles)
            {
                string dirName = Path.GetFileNameWithoutExtension(sigFile);
                if (!Directory.Exists ( Path.Combine ( baseProd, dirName )))
                {
                    newList.Add(sigFile);
                }
            }

            return newList;
        }

        /// <summary>
        /// One entry per app, in list order, taken from Common.GetProductionDirectoryName.
        /// </summary>
        internal static List<string> GetReferenceProductionDirNameList (List<TSSDeltaApp> pList)
        {
            List<string> returnVal = new List<string>(pList.Count);
            foreach (TSSDeltaApp a in pList)
            {
                string dirName = Common.GetProductionDirectoryName(a);
                returnVal.Add(dirName);
            }

            return returnVal;
        }

        /// <summary>
        /// Returns the bare directory names, without paths, of the top level of the production
        /// base.
        /// </summary>
        internal static List<string> GetProductionDirNameList (string pHomeDir)
        {
            string[] dirsArray = Directory.GetDirectories(Common.GetProductionBaseDirectory(pHomeDir, true));
            List<string> returnVal = new List<string>(dirsArray.Length);

            foreach (string dir in dirsArray)
            {
                string name = Path.GetFileName(dir);
                returnVal.Add(name);
            }

            return returnVal;
        }
    }
}

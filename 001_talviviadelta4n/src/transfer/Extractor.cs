#region "Using Directives"

    using System;
    using System.Collections.Generic;
    using System.IO;

    using talvivia.schema.delta;

    using log4net;

    using ICSharpCode.SharpZipLib.Zip;

    using talvivia.delta4n.utils;

#endregion

namespace talvivia.delta4n.transfer
{
    #region Extractor Class

    /// <summary>
    /// Class that handles the extraction of the applications from a list of delta archives.
    /// </summary>
    internal class Extractor
    {
        #region Instance Variables

            protected string mArchiveDir;
            protected string mProductionDir;
            protected string mTempDir;
            private IIntegrity mIntegrity;
            protected ILog mLog;

        #endregion

        #region Constructors

            /// <summary>
            /// Stores settings only. No directory is touched until Sync, Refresh or DeleteAll runs.
            /// </summary>
            public Extractor(string pArchiveDir, string pProductionDir, string pTempDir, IIntegrity pIntegrity, ILog pLog)
            {
                mArchiveDir = pArchiveDir;
                mProductionDir = pProductionDir;
                mTempDir = pTempDir;

                mIntegrity = pIntegrity;
                mLog = pLog;
            }

        #endregion

        #region API

            /// <summary>
            /// Sync local production directory with local archive directory. First determine
            /// which applications are already extracted in the production directory. Second,
            /// determine which archives need to be extracted. Third, extract the archives
            /// as necessary to bring the production directory into sync with the 
            /// archive directory.
            /// 
            /// From the archive list a new list is calculated whose path
            /// fields are populated to the production location.
            /// </summary>
            public List<TSSDeltaApp> Sync(List<TSSDeltaApp> pApps)
            {
                // Fill the production path for each archive
                if (mLog != null)
                {
                    mLog.Debug("Populating path fields.");
                }
                // Production paths are filled before the scan so that GetExtractList can compare
                // each app's directory name with what is on disk.
                List<TSSDeltaApp> _with_paths = FillProductionPaths(pApps,mProductionDir);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents = Common.PrintContents("Applicaiton List", _with_paths);
                    mLog.Debug(_contents);
                }

                // Find what we already have
                if (mLog != null)
                {
                    mLog.Debug("Scanning the file system for applications already extracted.");
                }
                // Only directory names are collected, not versions. Any existing directory counts
                // as extracted, whatever it contains.
                List<string> _haves = Scan(mProductionDir);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents = Common.PrintContents("Directory List", _haves);
                    mLog.Debug(_contents);
                }
            
                // Calculate extracts necessary
                if (mLog != null)
                {
                    mLog.Debug("Calculating list of archives to be extracted.");
                }
                // Apps whose production directory already exists are skipped, so a newer archive
                // for an existing directory is not extracted here. Refresh clears the directory
                // first to force that.
                List<TSSDeltaApp> _extracts = GetExtractList(_with_paths,_haves);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents = Common.PrintContents("Extract List", _extracts);
                    mLog.Debug(_contents);
                }

                // Perform extracts as necessary
                if (mLog != null)
                {
                    mLog.Debug("Extracting archives.");
                }
                // Failures are logged per archive and skipped. The returned list feeds only the
                // debug output below.
                List<TSSDeltaApp> _success = Extract(_extracts,mArchiveDir,mTempDir,mIntegrity,mLog);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents = Common.PrintContents("Success List", _success);
                    mLog.Debug(_contents);

                    // Calculate the failiures purely for error logging (not part of algorithm)
                    List<TSSDeltaApp> _failures = Common.Subtract(_extracts, _success);
                    _contents = Common.PrintContents("Fail List", _failures);
                    mLog.Debug(_contents);
                }

                // Returns every app with its production path, including any whose extraction
                // failed, so success cannot be read from this list.
                return _with_paths;
            }

            /// <summary>
            /// Refresh the production directory. First deletes all applications
            /// in the production directory and then calls sync to rebuild.
            /// </summary>
            public List<TSSDeltaApp> Refresh(List<TSSDeltaApp> pApps)
            {
                // Attempt to delete all applications
                if (mLog != null)
                {
                    mLog.Info("Refreshing production directory.");
                }
                // Deletion failures are logged, not thrown, so Sync still runs. Any directory that
                // survived counts as present and is not extracted again.
                DeleteAll();

                // Rebuild
                return Sync(pApps);
            }

            /// <summary>
            /// Deletes all of the sub-directories in the production directory.
            /// Will not fail.
            /// </summary>
            /// <returns>
            /// Reports the number of sub-directories successfully deleted. This means
            /// this value may be less than the actual number that exist if
            /// there were permission errors or other issues with the file system.
            /// </returns>
            public int DeleteAll()
            {
                if (mLog != null)
                {
                    mLog.Debug("Deleting all sub-directories of production directory.");
                }
                int _deletes = DeleteAll(mProductionDir, mLog);
                if (mLog != null)
                {
                    mLog.DebugFormat("Deleted {0} sub-directories.", _deletes);
                }
                return _deletes;
            }

        #endregion

        #region Test

            /// <summary>
            /// Returns 0 when the directory is missing. Only subdirectories are counted; loose
            /// files are deleted too but never add to the result. For example, two subdirectories
            /// with one locked plus three files returns 1.
            /// </summary>
            internal static int DeleteAll(string pProductionDir, ILog pLog)
            {
                if (Directory.Exists(pProductionDir) == false)
                {
                    return 0;
                }

                string[] _dirs = Directory.GetDirectories(pProductionDir);
                int _deletes = 0;

                foreach (string _dir in _dirs)
                {
                    try
                    {
                        // The delete is recursive. A locked or read-only file makes it throw, and
                        // the directory may be left partly emptied.
                        Directory.Delete(_dir, true);
                        _deletes++;
                        if (pLog != null)
                        {
                            pLog.DebugFormat("Deleted: {0}", _dir);
                        }
                    }
                    catch (Exception e)
                    {
                        if (pLog != null)
                        {
                            pLog.ErrorFormat("Failed to delete '{0}': {1}",_dir,e.Message);
                        }
                    }
                }

                // Also delete any loose files
                string[] _files = Directory.GetFiles(pProductionDir);
                foreach (string _file in _files)
                {
                    try
                    {
                        File.Delete(_file);
                    }
                    catch (Exception e)
                    {
                        if (pLog != null)
                        {
                            pLog.ErrorFormat("Failed to delete '{0}': {1}", _file, e.Message);
                        }
                    }
                }

                return _deletes;
            }

            internal static List<TSSDeltaApp> Extract(List<TSSDeltaApp> pApps, string pArchiveDir, string pTempDir, IIntegrity pIntegrity, ILog pLog)
            {
                List<TSSDeltaApp> _result = new List<TSSDeltaApp>(pApps.Count);

                if (pApps.Count < 1)
                {
                    if (pLog != null)
                    {
                        pLog.Debug("Nothing to extract.");
                    }
                    return _result;
                }

                // for all archives that need extracting
                foreach (TSSDeltaApp _app in pApps)
                {
                    try
                    {
                        // Extract to _temp directory first
                        Extract(_app, pArchiveDir, pTempDir, pIntegrity);

                        // record the success
                        _result.Add(_app);

                        if (pLog != null)
                        {
                            pLog.InfoFormat("Extracted {0} ({1}) to {2}.", _app.Name, _app.ID, _app.Path);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed app stays out of the returned list, and Sync subtracts that
                        // list from the extract list to log failures.
                        string _message = String.Format("Failed to extract {0} ({1}) to {2}", _app.Name, _app.ID, _app.Path);
                        Transfer.HandleError(e, pLog, _message, false);  // don't return false since we can carry on
                    }
                }

                return _result;
            }

            /// <summary>
            /// Extract the specified delta as following:
            /// (1) Build ensure that the _temp directory exists and build the _temp file path
            /// (2) Verify the integrity of the archive using the hash file hash file name
            /// (3) Extract the contents of the archive (unencrypted) to the _temp path
            /// (4) Move the contents of the _temp directory to it's final destination and rename it
            /// (5) Save the signature for the directory
            /// </summary>
            internal static void Extract(TSSDeltaApp pApp, string pArchiveDir, string pTempDir, IIntegrity pIntegrity)
            {
                // build the _temp path
                string _production_directory_name = Common.GetProductionDirectoryName(pApp);
                // The temp folder has the same name as the production directory, so the final Move
                // only changes the parent.
                string _temp_path = Path.Combine(pTempDir, _production_directory_name);

                // ensure that the parent of the production path exists
                Common.EnsureDir(Path.GetDirectoryName(pApp.Path));
               
                // delete _temp contents
                if (Directory.Exists(_temp_path))
                {
                    // Wiping and recreating the temp folder keeps leftovers from an earlier failed
                    // extraction out of this one.
                    Directory.Delete(_temp_path, true);
                }
                Directory.CreateDirectory(_temp_path);

                // Check archive signature
                Common.CheckArchiveIntegrity(pApp, pArchiveDir, pIntegrity);

                // unzip the archive into the _temp folder
                Common.EasyUnzip(Common.GetArchiveFilePath(pArchiveDir, pApp), _temp_path);

                // delete any existing content at the destination folder
                string _move_target = pApp.Path;
                // Reached only after the integrity check and the unzip succeeded, so a corrupt or
                // mismatching archive leaves the existing production copy in place.
                if (Directory.Exists(_move_target))
                {
                    // Directory.Move fails when the destination exists, hence the delete. Between
                    // this delete and the move the app is absent from production.
                    Directory.Delete(_move_target, true);
                }

                // move the temp folder to it's destination
                Directory.Move(_temp_path, _move_target);

                    // Save directory signature
                    string _signature_file = Common.GetSignatureFile(_move_target);
                    // Written after the move, so the signature describes the directory at its
                    // final location.
                    Integrity._SaveDirectorySignature(_move_target, _signature_file);
            }

            /// <summary>
            /// Selects all items in the target list that are not found in the
            /// already have list. Note that this algorithm presumes that the target
            /// list's production paths have been filled.
            /// </summary>
            /// <remarks>
            /// This algorithm does not check the version of the _app when testing
            /// membership. This is because in updated configuraitons the same directory
            /// is used so different versions of the same application have the same
            /// production path.
            /// </remarks>
            internal static List<TSSDeltaApp> GetExtractList(List<TSSDeltaApp> pList, List<string> pAlreadyHaves)
            {
                // Membership uses List<string>.Contains, a case-sensitive ordinal comparison. A
                // directory that differs only in letter case is treated as missing and extracted
                // again.
                List<TSSDeltaApp> _result = new List<TSSDeltaApp>(pList.Count);
                foreach (TSSDeltaApp _app in pList)
                {
                    string _dir_name = Path.GetFileName(_app.Path);
                    if (pAlreadyHaves.Contains(_dir_name) == false)
                    {
                        _result.Add(_app);
                    }
                }
                return _result;
            }
        
            /// <remarks>
            /// The production path must not end with a "\" since then then
            /// the Configuration.load_configurations will fail to work properly.
            /// </remarks>
            internal static List<TSSDeltaApp> FillProductionPaths(List<TSSDeltaApp> pList, string pProductionDir)
            {
                // The input items are not modified here. Each output item is built from the
                // input's name, ID and version plus the production path.
                List<TSSDeltaApp> _result = new List<TSSDeltaApp>(pList.Count);

                foreach (TSSDeltaApp _app in pList)
                {
                    string _production_path = Common.GetProductionDirectory(pProductionDir, _app);
                    TSSDeltaApp _production = Common.CreateDeltaApplication(_app.Name, _app.ID, _production_path, _app.Version);
                    _result.Add(_production);
                }

                return _result;
            }

            /// <summary>
            /// Single-item form of the list overload, with the same rule for the production path.
            /// </summary>
            internal static TSSDeltaApp FillProductionPaths(TSSDeltaApp pApp, string pProductionDir)
            {
                string _production_path = Common.GetProductionDirectory(pProductionDir, pApp);
                return Common.CreateDeltaApplication(pApp.Name, pApp.ID, _production_path, pApp.Version);
            }
 
            /// <returns>
            /// Returns an ordered list of directories on the file system under the
            /// production directory. Since only directories are present, the only the
            /// "Name" field is populated (with the directory name found on the file system).
            /// If production directory does not exist then an empty list is returned.
            /// </returns>
            /// <remarks>
            /// This method is not intended to be public because it scans the production
            /// directory only. In contrast the client and read-only installs
            /// both have an archive directory that has content with more elements (name,
            /// uid, version) available.
            /// </remarks>
            internal static List<string> Scan(string pProductionDir)
            {
                // A missing production directory means nothing is extracted yet, so every app goes
                // to the extract list.
                if (Directory.Exists(pProductionDir) == false)
                {
                    return new List<string>(0);
                }

                string[] _dirs = Directory.GetDirectories(pProductionDir);
                List<string> _list = new List<string>(_dirs.Length);

                // foreach production directory
                foreach (string _dir in _dirs)
                {
                    // Bare names, not full paths, to match Path.GetFileName(_app.Path) in
                    // GetExtractList.
                    string _dir_name = Path.GetFileName(_dir);
                    _list.Add(_dir_name);
                }

                return _list;
            }

        #endregion
    }

    #endregion
}

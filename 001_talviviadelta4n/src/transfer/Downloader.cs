/*
 * Keeps a local archive directory in step with a delta server reached over HTTPS or plain HTTP.
 * GetList fetches the server's XML list of delta apps and records which scheme answered, in static
 * state shared by every instance. Download builds its per-app URIs from that recorded pattern, so
 * GetList should run before Sync. Sync scans the archive directory for what is already on disk and
 * compares it by ID with the server list. It then deletes stale or changed archive directories and
 * downloads missing or changed ones through a temp directory, logging and skipping failures for
 * each item.
 */
#region "Using Directives"

    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    using talvivia.schema.delta;

    using log4net;

    using talvivia.delta4n.utils;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;

#endregion

namespace talvivia.delta4n.transfer
{
    #region Downloader Class

    internal class Downloader
    {
        #region Instance Variables

            protected string mBaseDir;
            protected string mName;
            protected string mArchiveDir;
            protected string mTempDir;
            /// <summary>
            /// Used after each download to write the archive's signature file.
            /// </summary>
            private IIntegrity mIntegrity;
            protected ILog mLog;

        #endregion

        #region Constructors

            /// <summary>
            /// Plain HTTP fallback on fixed port 8080; {0} receives the server address passed to
            /// GetList or Download.
            /// </summary>
            public static readonly string URI_PATTERN_NO_SSL = "http://{0}:8080/tweb/deltaManifest";

            public static readonly string URI_PATTERN_SSL = "https://{0}:443/tweb/deltaManifest";

            /// <summary>
            /// Static and mutable: it is shared by all instances and overwritten by each successful
            /// GetList call. It holds the HTTPS pattern until a list query has run.
            /// </summary>
            private static string SUCCESSFUL_URI_PATTERN = URI_PATTERN_SSL;

            /// <summary>
            /// The pattern used for archive downloads. It reflects whichever scheme last answered a
            /// list query, not a per-server choice, so servers queried one after another share one
            /// setting.
            /// </summary>
            public static string URI_PATTERN
            {
                get
                {
                    return SUCCESSFUL_URI_PATTERN;
                }
            }

            /// <summary>
            /// The archive and temp directories need not exist yet. Scan treats a missing archive
            /// directory as empty, and Download creates the directories it writes into.
            /// </summary>
            public Downloader(
            string pBaseDir,
            string pName,
            string pArchiveDir,
            string pTempDir,
            IIntegrity pIntegrity,
            ILog pLog)
            {
                mBaseDir = pBaseDir;
                mName = pName;
                mArchiveDir = pArchiveDir;
                mTempDir = pTempDir;

                mIntegrity = pIntegrity;
                mLog = pLog;

                // Assigns the process-wide certificate callback, so it governs every HTTPS request
                // in the application domain, not just this class's. Each new Downloader assigns it
                // again.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidateRemoteCertificate;
            }

        #endregion

        #region API

            /// <summary>
            /// Query the server for the list of deltas available for download.
            /// </summary>
            public List<TSSDeltaApp> GetList(string pServerIP)
            {
                if (mLog != null)
                {
                    mLog.Debug("Querying the server for the list of delta archives.");
                }
                return GetList(pServerIP, mName);
            }

            /// <summary>
            /// Sync local archive directory with remote server. First, find what delta archives 
            /// are already present in the local archive directory. Second, determine if the 
            /// remote server has been updated since the last download. Third, download (or re-download)
            /// any new (or modified) delta archives as necessary to bring the local archive directory into 
            /// sync with the remote server.
            /// </summary>
            public List<TSSDeltaApp> Sync(List<TSSDeltaApp> pAppList, string pServerIP)
            {
                // Scan for previously downloaded delta archives.
                if (mLog != null)
                {
                    mLog.Debug("Scanning the file system for previously downloaded delta archives.");
                }
                // Apps built by Scan carry an ID, a name and a decoded version, but a null path.
                List<TSSDeltaApp> _already_haves = Scan(mArchiveDir,mLog);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents = Common.PrintContents("Local List", _already_haves);
                    mLog.Debug(_contents);
                }

                // Calculate downloads necessary
                if (mLog != null)
                {
                    mLog.Debug("Calculating list of delta archives to download.");
                }
                // An app that Common.Equals finds different from its local copy lands in both this
                // list and the remove list, so it is deleted and then fetched again.
                List<TSSDeltaApp> _downloads = GetDownloadList(pAppList,_already_haves);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents = Common.PrintContents("Download List", _downloads);
                    mLog.Debug(_contents);
                }

                // Calculate removals
                if (mLog != null)
                {
                    mLog.Debug("Calculating list of delta archives to delete.");
                }
                List<TSSDeltaApp> _removes = GetRemoveList(pAppList,_already_haves);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents = Common.PrintContents("Remove List", _removes);
                    mLog.Debug(_contents);
                }

                // Perform removals
                if (mLog != null)
                {
                    mLog.Debug("Removing obsoleted delta archives.");
                }
                // Removals run before downloads. Download also deletes an existing target
                // directory itself, so a failed removal here does not block the replacement.
                Remove(_removes,mArchiveDir,mLog);

                // Perform downloads
                if (mLog != null)
                {
                    mLog.Debug("Downloading delta archives.");
                }
                // _success feeds only the debug log; download failures do not change what Sync
                // returns.
                List<TSSDeltaApp> _success = Download(pServerIP,_downloads,mArchiveDir,mTempDir,this.mIntegrity,mLog);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents = Common.PrintContents("Successfully downloaded", _success);
                    mLog.Debug(_contents);
                }

                // Returns the caller's list unchanged, whatever was actually removed or
                // downloaded.
                return pAppList;
            }

        #endregion

        #region Test 

            /// <summary>
            /// Tries HTTPS first. Any WebException there, including a certificate refused by
            /// ValidateRemoteCertificate or a timeout, falls back to HTTP. A WebException from the
            /// HTTP attempt, or a non-web exception from either attempt, propagates, and
            /// SUCCESSFUL_URI_PATTERN then keeps its previous value.
            /// </summary>
            internal static List<TSSDeltaApp> GetList(string pServerIP, string pName)
            {
                HttpWebRequest _request_nossl = GetDeltaAppListWebRequest(URI_PATTERN_NO_SSL, pServerIP, pName);
                HttpWebRequest _request_ssl = GetDeltaAppListWebRequest(URI_PATTERN_SSL, pServerIP, pName);

                TSSDeltaAppList _list = null;

                // first try ssl, then no ssl; the archives are then fetched the way that answered
                bool success = false;
                try
                {
                    _list = GetDeltaAppList(_request_ssl);
                    success = true;
                }
                catch (WebException) {
                    // Nothing catches this call: if the fallback also fails, the exception leaves
                    // the method before the pattern is updated below.
                    _list = GetDeltaAppList(_request_nossl);
                }

                if (success)
                {
                    SUCCESSFUL_URI_PATTERN = URI_PATTERN_SSL;
                }
                else
                {
                    SUCCESSFUL_URI_PATTERN = URI_PATTERN_NO_SSL;
                }
                
                // A response that deserializes to null yields an empty list rather than null.
                if (_list == null)
                {
                    return new List<TSSDeltaApp>(0);
                }
                else
                {
                    return Common.ToList(_list);
                }
            }

            internal static HttpWebRequest GetDeltaAppListWebRequest(string pURIPattern, string pServerIP, string pName)
            {
                // The server address fills {0}, and the name is appended as given as the name
                // query parameter.
                HttpWebRequest _result = (HttpWebRequest)WebRequest.Create(String.Format(pURIPattern, pServerIP) + "?name=" + pName);
                _result.Method = "GET";
                _result.KeepAlive = false;
                // 20000 ms, so each of the two list attempts waits at most 20 seconds for a
                // response.
                _result.Timeout = 20000;
                // A null proxy sends the request straight to the server, bypassing any system
                // proxy settings.
                _result.Proxy = null;
                
                return _result;
            }

            internal static TSSDeltaAppList GetDeltaAppList(HttpWebRequest pRequest)
            {
                TSSDeltaAppList _result = null;

                // The nested using blocks dispose the response, stream and reader even if
                // deserialization throws. An HTTP error status surfaces as a WebException from
                // GetResponse.
                using (WebResponse _response = pRequest.GetResponse())
                {
                    using (Stream _stream = _response.GetResponseStream())
                    {
                        using (XmlTextReader _reader = new XmlTextReader(_stream))
                        {
                            _reader.Normalization = false; // normalization fails for very very large xml files
                            XmlSerializer _serializer = new XmlSerializer(typeof(TSSDeltaAppList));
                            // XmlSerializer throws InvalidOperationException when the XML does not
                            // match TSSDeltaAppList. That is not a WebException, so GetList does
                            // not fall back to HTTP on it.
                            _result = (TSSDeltaAppList)_serializer.Deserialize(_reader);
                        }
                    }
                }

                return _result;
            }

            #region POST 
                /// <returns>
                /// Returns an ordered list of delta archives on the file system under the
                /// archive directory. If the directory does not exist then
                /// an empty list is returned.
                /// </returns>
                internal static List<TSSDeltaApp> Scan(string pArchiveDir, ILog pLog)
                {
                    // A missing archive directory counts as having nothing downloaded, so the
                    // first Sync downloads every listed app.
                    if (!Directory.Exists(pArchiveDir))
                    {
                        return new List<TSSDeltaApp>(0);
                    }

                    string[] _dirs = Directory.GetDirectories(pArchiveDir);
                    List<TSSDeltaApp> _list = new List<TSSDeltaApp>(_dirs.Length);

                    // foreach archive directory
                    foreach (string _dir in _dirs)
                    {
                        // compose the archive paths
                        string _app_dir = Path.Combine(pArchiveDir, _dir);
                        // Only top-level .tml files count. A directory with none, or with several,
                        // is skipped without logging.
                        string[] _files = Directory.GetFiles(_app_dir, "*.tml", SearchOption.TopDirectoryOnly);

                        // if one archive exists
                        if (_files.Length == 1)
                        {
                            string _archive_file = _files[0];
                            string _archive_file_path = Path.Combine(_app_dir, _archive_file);
                            try
                            {
                                // The subdirectory name becomes the app ID and the archive file
                                // name becomes the app name. For example, directory abc holding
                                // tool.tml gives ID abc and name tool.tml.
                                string _id = Path.GetFileName(_dir);
                                string _name = Path.GetFileName(_archive_file);
                                // Reads back the version that Download wrote into the file with
                                // Common.EncodeVersion; this is the only source of the local
                                // version.
                                string _version = Common.DecodeVersion(_archive_file_path);

                                TSSDeltaApp _add = Common.CreateDeltaApplication(_name, _id, null, _version);
                                _list.Add(_add);
                            }
                            catch (System.Exception e)
                            {
                                if (pLog != null)
                                {
                                    // An archive that fails to parse is logged and left out of the
                                    // list, so Sync treats it as missing and places it on the
                                    // download list.
                                    pLog.ErrorFormat("Parsing {0} failed: {1}", _archive_file_path, e.Message);
                                }
                            }
                        }
                    }
                    return _list;
                }
            #endregion
            #region LIST ONLY
                /// <returns>
                /// Returns a list of the elements in the target list that are either not
                /// found or are different in the "already have" list.
                /// </returns>
                internal static List<TSSDeltaApp> GetDownloadList(List<TSSDeltaApp> pTargetList, List<TSSDeltaApp> pAlreadyHaves)
                {
                    // Matching is by ID only, and Common.Equals decides whether a match is still
                    // current. Example: server has A v2 and B v1; local has A v1 and C v3.
                    // Downloads are B, plus A if Equals finds the two A entries different.
                    List<TSSDeltaApp> _result = new List<TSSDeltaApp>(pTargetList.Count);
                    foreach (TSSDeltaApp _target in pTargetList)
                    {
                        TSSDeltaApp _current = Common.Find(pAlreadyHaves, _target.ID);
                        if (   (_current == null)
                            || (Common.Equals(_target, _current) == false))
                        {
                            _result.Add(_target);
                        }
                    }
                    return _result;
                }

                /// <returns>
                /// Returns a list of the elements in the already have list that are either not
                /// found or are different in the target list.
                /// </returns>
                internal static List<TSSDeltaApp> GetRemoveList(List<TSSDeltaApp> pTargetList, List<TSSDeltaApp> pAlreadyHaves)
                {
                    // The mirror of GetDownloadList from the local side. With the same example, C,
                    // which the server no longer lists, is removed, and so is A if unequal. B is
                    // not, since it was never local.
                    List<TSSDeltaApp> _result = new List<TSSDeltaApp>(pAlreadyHaves.Count);
                    foreach (TSSDeltaApp _current in pAlreadyHaves)
                    {
                        TSSDeltaApp _target = Common.Find(pTargetList, _current.ID);
                        if (   (_target == null)
                            || (Common.Equals(_current, _target) == false))
                        {
                            _result.Add(_current);
                        }
                    }
                    return _result;
                }
            #endregion
            #region POST
                /// <summary>
                /// Attempt to remove a list of delta archives. Any failures to remove a delta archive only 
                /// cause a log error and continue to the next delta archive. Therefore this method does not 
                /// signal an error.
                /// </summary>
                internal static void Remove(List<TSSDeltaApp> pList, string pArchiveDir, ILog pLog)
                {
                    // An empty list only logs and returns.
                    if (pList.Count < 1)
                    {
                        if (pLog != null)
                        {
                            pLog.Debug("Nothing to be removed.");
                        }
                        return;
                    }

                    foreach (TSSDeltaApp _app in pList)
                    {
                        try
                        {
                            // Deletes the app's ID-named directory recursively. An exception for
                            // one app is logged, and the loop moves on to the next.
                            Remove(_app.ID, pArchiveDir);
                            if (pLog != null)
                            {
                                pLog.InfoFormat("Removed: {0} ver. {1}.", _app.Name,_app.Version);
                            }
                        }
                        catch (Exception e)
                        {
                            if (pLog != null)
                            {
                                // The failure message names the app by ID, while the success
                                // message uses its name.
                                pLog.ErrorFormat("Failed to remove {0} ver. {1}: {2}",_app.ID,_app.Version,e);
                            }
                            // Continue on to the next
                        }
                    }
                }
            #endregion

            #region LIST ONLY

                /// <summary>
                /// Remove the archive directory for the specified delta.
                /// </summary>
                internal static void Remove(string pID, string pArchiveDir)
                {
                    // Recursive delete of the ID directory under pArchiveDir. It throws if that
                    // directory does not exist, which the list overload logs as a failure.
                    Directory.Delete(Path.Combine(pArchiveDir, pID),true);
                }

                /// <summary>
                /// Downloads the specified delta archives and returns a list of the delta archives that
                /// were downloaded.
                /// </summary>
                /// <remarks>
                /// A failure to download an archive is logged and the next archive is attempted.
                /// </remarks>
                internal static List<TSSDeltaApp> Download(string pServerIP, List<TSSDeltaApp> pApps, string pArchiveDir, string pTempDir, IIntegrity pIntegrity, ILog pLog)
                {
                    // Collects only the apps whose download finished without an exception;
                    // subtracting it from pApps gives the failures.
                    List<TSSDeltaApp> _result = new List<TSSDeltaApp>(pApps.Count);

                    if (pApps.Count < 1)
                    {
                        if (pLog != null)
                        {
                            pLog.Debug("Nothing to download.");
                        }
                        return _result;
                    }

                    foreach (TSSDeltaApp _app in pApps)
                    {
                        try
                        {
                            // download the archive and manifest
                            Download(pServerIP, _app, pArchiveDir, pTempDir, pIntegrity, pLog);

                            // record the success
                            _result.Add(_app);

                            if (pLog != null)
                            {
                                pLog.InfoFormat("Downloaded {0} ({1}).", _app.Name, _app.ID);
                            }
                        }
                        catch (Exception e)
                        {
                            string _message = String.Format("Failed to download {0} ({1})", _app.Name, _app.ID);
                            // The error is handed to Transfer.HandleError instead of being
                            // rethrown, and the loop continues with the next app.
                            Transfer.HandleError(e, pLog, _message, false);
                        }
                    }

                    return _result;
                }

                internal static string GetDownloadURI(string pURIPattern, string pServerIP, TSSDeltaApp pApp)
                {
                    // The app's ID is appended as the id query parameter to the pattern formatted
                    // with the server address.
                    return string.Format(pURIPattern, pServerIP) + "?id=" + pApp.ID;
                }

                /// <summary>
                /// Downloads the specified archive to the temp directory, encodes its version,
                /// saves its signature and then moves it into the archive directory,
                /// replacing any existing copy.
                /// </summary>
                internal static void Download(string pServerIP, TSSDeltaApp pApp, string pArchiveDir, string pTempDir, IIntegrity pIntegrity, ILog pLog)
                {
                    // Uses the scheme recorded by the latest GetList; before any GetList call this
                    // is HTTPS.
                    string _uri = GetDownloadURI(URI_PATTERN, pServerIP, pApp);

                    if ((pLog != null) && (pLog.IsDebugEnabled == true))
                    {
                        pLog.Debug("Attempting download using URI: " + _uri);
                    }

                    HttpWebRequest _request = (HttpWebRequest)WebRequest.Create(_uri);

                    _request.Method = "GET";
                    _request.KeepAlive = false;
                    // No Timeout is set here, unlike the list request, so HttpWebRequest's default
                    // timeout applies to the archive download.
                    _request.Proxy = null;

                    string _temp_file_path = Common.GetArchiveFilePath(pTempDir, pApp);

                    // Creates the temp file's directory first, since FileStream does not create
                    // missing directories.
                    EnsureParentDir(_temp_file_path);

                    using (WebResponse _response = _request.GetResponse())
                    {
                        using (Stream _stream = _response.GetResponseStream())
                        {
                            // FileMode.Create truncates any earlier temp file, so a repeated
                            // download starts from an empty file.
                            using (FileStream _out = new FileStream(_temp_file_path, FileMode.Create, FileAccess.Write))
                            {
                                // Copies in 1028-byte chunks. A Read returning 0 marks the end of
                                // the response, and a shorter read writes only the bytes received.
                                int _buf_len = 1028;
                                byte[] _buf = new byte[_buf_len];
                                int _len = 0;

                                while ((_len = _stream.Read(_buf, 0, _buf_len)) > 0)
                                {
                                    _out.Write(_buf, 0, _len);
                                }
                            }
                        }
                    }

                    // encode the version to the file stream
                    Common.EncodeVersion(_temp_file_path, pApp.Version);

                    // save the signature
                    string _archive_signature_path = Common.GetArchiveSignaturePath(pTempDir, pApp);
                    // The signature is computed after EncodeVersion has changed the file, so it
                    // covers the file as stored, version included.
                    pIntegrity.SaveFileSignature(_temp_file_path, _archive_signature_path);

                    // The move below relocates this whole directory, not just the archive file, so
                    // everything in it goes to the archive location.
                    string _source_dir = Path.GetDirectoryName(_temp_file_path);
                    string _target_dir = Common.GetArchiveFilePath(pArchiveDir, pApp);
                    // The target is the directory that holds this app's archive file under
                    // pArchiveDir.
                    _target_dir = Path.GetDirectoryName(_target_dir);

                    // move files to destination
                    Common.EnsureDir(pArchiveDir);

                    // Directory.Move throws if the destination already exists, so any earlier copy
                    // is deleted first. Between this delete and the move, the app has no local
                    // archive.
                    if (Directory.Exists(_target_dir))
                    {
                        Directory.Delete(_target_dir, true);
                    }

                    Directory.Move(_source_dir, _target_dir);
                }

            #endregion


        #endregion

        #region Common
    
            internal static void EnsureParentDir(string pFilePath)
            {
                // Creates the directory that will contain pFilePath.
                Common.EnsureDir(Path.GetDirectoryName(pFilePath));
            }

        #endregion

        #region SSL Client

            private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                // Accepts a certificate only when no chain, name or availability error was
                // reported. A refused certificate makes the HTTPS request fail with a
                // WebException, and GetList answers that by switching to HTTP.
                return sslPolicyErrors == SslPolicyErrors.None;
            }

        #endregion
    }

    #endregion
}

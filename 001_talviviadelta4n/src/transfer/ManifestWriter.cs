#region "Using Directives"

    using System;
    using System.Collections.Generic;

    using talvivia.schema.delta;

    using log4net;

#endregion

namespace talvivia.delta4n.transfer
{
    #region ManifestWriter Class

    /// <summary>
    /// Class that handles the synccronization between a list of delta application
    /// archives and the manifest file.
    /// </summary>
    internal class ManifestWriter
    {
        #region Instance Variables

            protected string mBaseDir;
            protected string mHostName;
            protected string mSourceName;
            protected ILog mLog;

        #endregion

        #region Constructors

            /// <summary>
            /// The manifest path is derived from the base directory, host name and source name on
            /// each Sync. Changing any of them targets a different file.
            /// </summary>
            public ManifestWriter(string pBaseDir, string pHostName, string pSourceName, ILog pLog)
            {
                mBaseDir = pBaseDir;
                mHostName = pHostName;
                mSourceName = pSourceName;

                mLog = pLog;
            }

        #endregion

        #region API

            /// <summary>
            /// Write the contents of a list of deltas to the local manifest file
            /// but only if the contents of the manifest file are different.
            /// </summary>
            /// <param name="pList">
            /// List of delta archives to write to the manifest.
            /// </param>
            /// <returns>
            /// Returns true if a new manifest was written and false if no new manifest
            /// was written (i.e no error).
            /// </returns>
            public bool Sync(List<TSSDeltaApp> pList)
            {
                string _manifest = Common.GetManifestFilePath(mBaseDir, mHostName, mSourceName);

                // Query the current contents of the manifest file.
                if (mLog != null)
                {
                    mLog.Debug("Loading: " + _manifest);
                }
                List<TSSDeltaApp> _contents = Common.Read(_manifest);
                if ((mLog != null) && (mLog.IsDebugEnabled == true))
                {
                    string _contents_print = Common.PrintContents("Manifest List", _contents);
                    mLog.Debug(_contents_print);
                }

                // Build the new result
                bool result = false;
                
                // Comparing first avoids rewriting an unchanged manifest. Only a difference
                // reported by Common.Equals triggers a write.
                if (Common.Equals(pList,_contents) == false)
                {
                    if (mLog != null)
                    {
                        mLog.Debug("Found difference between application list and manifest.");
                    }

                    // An empty list still goes through Common.Write below, like any other list.
                    if (pList.Count < 1)
                    {
                        if (mLog != null)
                        {
                            mLog.Debug("Empty application list; deleting manifest file.");
                        }
                    }
                    Common.Write(_manifest, pList);
                    result = true;
                }
                else
                {
                    if (mLog != null)
                    {
                        mLog.Debug("Application list and manifest are identical.");
                    }
                }

                // True means a write happened. False means the manifest already matched, not that
                // something failed.
                return result;
            }

        #endregion
    }

    #endregion
}

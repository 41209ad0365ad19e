/*
 * Prepares an add-in folder for the Outlook bitness on the machine. It tracks first run with a
 * marker file, copies SQL CE and VC runtime files from an x86 or x64 subfolder, deletes two old
 * manifest files, and on 32-bit Outlook marks TSCoreServices.exe as 32-bit with CorFlags.exe. Each
 * step catches its own exceptions and reports them through the injected logger instead of
 * throwing.
 */
using System.IO;
using System.Diagnostics;
using System;
using Microsoft.Win32;

namespace talvivia.utils
{
    public class X86X64Utils
    {
        private string mAppPath;
        private string mMarkFile;
        private const string CORFLAGS = "CorFlags.exe";
        private const string TSCORESERVICES = "TSCoreServices.exe";
        private ILogger mLogger;

        /// <summary>
        /// RemoveOldManifestFile replaces these two names with full paths under the application
        /// folder.
        /// </summary>
        private string tsCoreManifestFile = "TSCoreServices.exe.manifest";
        private string frontendManifestFile = "Native.frontend.manifest";

        /// <summary>
        /// Each name is copied from the architecture subfolder to the application folder under the
        /// same name.
        /// </summary>
        private string[] files = new string[] { 
                "sqlceca40.dll",
                "sqlcecompact40.dll",
                "sqlceer40EN.dll",
                "sqlceme40.dll",
                "sqlceqp40.dll",
                "sqlcese40.dll",
                "msvcr90.dll",
                "Microsoft.VC90.CRT.manifest" };

        public X86X64Utils(string pMarkFile, string pAppPath, ILogger pLogger)
        {
            mAppPath = pAppPath;
            mMarkFile = pMarkFile;
            mLogger = pLogger;
        }

        /// <summary>
        /// True while the marker file is absent; setting false writes an empty marker, and setting
        /// true deletes it.
        /// </summary>
        public bool IsFirstTimeRunning
        {
            get { return !File.Exists(mMarkFile); }
            set
            {
                if (value == false)
                {
                    File.WriteAllText(mMarkFile, string.Empty);
                }
                else
                {
                    File.Delete(mMarkFile);
                }
            }
        }

        /// <summary>
        /// OSUtils.IsOutlookx64 picks the subfolder, for example mAppPath\x64\msvcr90.dll is copied
        /// to mAppPath\msvcr90.dll with overwrite.
        /// </summary>
        public void CopySQLCEDllsToApplicationFolder()
        {
            string files_path = string.Empty;

            if (OSUtils.IsOutlookx64())
            {
                mLogger.Log("x64 is detected.");
                files_path = Path.Combine(mAppPath, "x64");
            }
            else
            {
                mLogger.Log("x86 is defected.");
                files_path = Path.Combine(mAppPath, "x86");
            }


             string src_file = string.Empty;
             string dest_file = string.Empty;
             string err_file = string.Empty;

             // One try wraps the whole loop, so the first failed copy ends it and the files after
             // it in the list are left uncopied.
             try
             {
                 foreach (string s in files)
                 {
                     // Recorded before the copy so the catch block can name the file that failed.
                     err_file = s;
                     src_file = Path.Combine(files_path, s);
                     dest_file = Path.Combine(mAppPath, s);

                     mLogger.Log("Copy file from \"{0}\" to \"{1}\" and overwrite it if existing.", src_file, dest_file);
                     File.Copy(src_file, dest_file, true);
                 }
             }
             catch (Exception ex)
             {
                 mLogger.LogError("Copy file \"{0}\" failed." + Environment.NewLine + "{1}", err_file, ex.ToString());
             }       
        }

        public void RemoveOldManifestFile()
        {
            tsCoreManifestFile = Path.Combine(mAppPath, tsCoreManifestFile);
            frontendManifestFile = Path.Combine(mAppPath, frontendManifestFile);
            // Starts on the first file so an error in its check or delete is reported under that
            // name.
            string err_file = tsCoreManifestFile;
            
            try
            {
                if (File.Exists(tsCoreManifestFile))
                {
                    mLogger.Log("Old tscoreservice.exe manifest file is existing, delete it.");
                    File.Delete(tsCoreManifestFile);
                }

                err_file = frontendManifestFile;
                if (File.Exists(frontendManifestFile))
                {
                    mLogger.Log("Old frontend.dll manifest file is existing, delete it.");
                    File.Delete(frontendManifestFile);
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError("Delete old manifest file failed. It's {0}" + Environment.NewLine + "{1}",
                    err_file, ex.ToString());
            }
        }

        /// <summary>
        /// CorFlags only runs when Outlook is not 64-bit and no TSCoreServices process exists.
        /// </summary>
        public void ConvertTSCoreFromAnyCPUToX86()
        {
            try
            {
                // The quotes keep a path with spaces together as one argument on the command line.
                String corflagsPath = "\"" + System.IO.Path.Combine(mAppPath, CORFLAGS) + "\"";
                mLogger.Log("CorFlags.exe path is {0}", corflagsPath);

                String tscoreservicesPath = "\"" + System.IO.Path.Combine(mAppPath, TSCORESERVICES) + "\"";
                mLogger.Log("TSCoreServices.exe path is {0}", tscoreservicesPath);

                if (!OSUtils.IsOutlookx64() && !TSCoreIsRunning())
                {
                    ProcessStartInfo procStartInfos = new ProcessStartInfo();
                    procStartInfos.FileName = corflagsPath;
                    procStartInfos.WindowStyle = ProcessWindowStyle.Hidden;
                    procStartInfos.Arguments = " /32BIT+ " + tscoreservicesPath;
                    procStartInfos.RedirectStandardError = true;
                    procStartInfos.RedirectStandardOutput = true;
                    // Turning off shell execute is needed for redirected output, and it lets the
                    // quoted path run directly.
                    procStartInfos.UseShellExecute = false;

                    Process proc = Process.Start(procStartInfos);
                    // Blocks until CorFlags exits so its exit code and error text can be read.
                    proc.WaitForExit();

                    // Only exit codes above zero count as failure; zero or negative codes are
                    // logged as success.
                    if (proc.ExitCode > 0)
                    {
                        mLogger.LogError("Failed to convert TSCoreservices.exe to run as 32-bit: " + Environment.NewLine + proc.StandardError.ReadToEnd());
                    }
                    else
                    {
                        mLogger.Log("Successfully converted TSCoreservices.exe to run as 32-bit: ");
                    }
                    proc.Close();
                }
                else
                {
                    mLogger.Log("Office is 64 bit or Lanlabex is running. Not run CorFlags.exe");
                }
            }
            catch (Exception ex)
            {
                mLogger.LogError("Failed to run CoreFlags.exe /32BIT TsCoreServcie.exe" + Environment.NewLine
                    + ex.ToString());
            }
        }

        private bool TSCoreIsRunning()
        {
            // Process names omit the extension, so the lookup uses "TSCoreServices".
            Process[] runningProcess = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(TSCORESERVICES));

            return runningProcess.Length != 0;
        }
    }
}

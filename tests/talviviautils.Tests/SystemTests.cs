/*
 * Covers system-facing helpers against real resources: a local HttpListener for the server URL
 * probe, per-user and machine registry keys for Outlook bitness and the IE version, and a TestDir
 * laid out as an install folder for the x86/x64 file switch. Registry changes are removed in
 * finally blocks. RecordingLogger captures what X86X64Utils logs, so its failures can be asserted.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace talvivia.utils.Tests
{
    /// <summary>
    /// Appends each call to a string as its own line and prefixes errors with ERROR; Enabled is
    /// stored but never read.
    /// </summary>
    public class RecordingLogger : ILogger
    {
        public string Text = "";
        public bool Enabled { get; set; }
        public void Log(string pString) { Text += pString + "\n"; }
        public void Log(string pFormat, params object[] args) { Log(string.Format(pFormat, args)); }
        public void LogError(string pString) { Log("ERROR " + pString); }
        public void LogError(string pFormat, params object[] args) { LogError(string.Format(pFormat, args)); }
    }

    public class SystemTests
    {
        [Fact]
        public void ServerConfigFallsBackFromHttpsToHttp()
        {
            // Only plain HTTP is served, on port 8080, and the thread answers a single request
            // with 200.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8080/");
            listener.Start();
            var server = new Thread(() =>
            {
                var context = listener.GetContext();
                context.Response.StatusCode = 200;
                context.Response.Close();
            });
            server.Start();
            try
            {
                // With HTTPS unanswered, the plain HTTP address is returned, and the join proves
                // the probe reached the listener.
                Assert.Equal("http://127.0.0.1:8080/tweb/deltaManifest", ServerHTTPConfig.GetExactURL("127.0.0.1", "tweb/deltaManifest"));
                Assert.True(server.Join(5000));
            }
            finally
            {
                listener.Close();
            }
            // With the listener closed nothing answers, and the HTTPS address on port 443 comes
            // back.
            Assert.Equal("https://127.0.0.1:443/tweb", ServerHTTPConfig.GetExactURL("127.0.0.1", "tweb"));
        }

        [Fact]
        public void X86FilesAreCopiedForThirtyTwoBitOutlook()
        {
            using (var dir = new TestDir())
            using (var curVer = Registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer"))
            using (var office = OSUtils.GetRegistryKey("").CreateSubKey(@"SOFTWARE\Microsoft\Office\16.0\Outlook"))
            {
                try
                {
                    // CurVer names version 16 as current, so IsOutlookx64 reads Bitness from the
                    // Office 16.0 key.
                    curVer.SetValue(null, "Outlook.Application.16");
                    office.SetValue("Bitness", "x86");
                    // Each file is created in both x86 and x64 with its folder name as content, so
                    // a copied file shows which set was taken.
                    foreach (string name in new[] { "sqlceca40.dll", "sqlcecompact40.dll", "sqlceer40EN.dll", "sqlceme40.dll", "sqlceqp40.dll", "sqlcese40.dll", "msvcr90.dll", "Microsoft.VC90.CRT.manifest" })
                    {
                        dir.File(Path.Combine("x86", name), "x86");
                        dir.File(Path.Combine("x64", name), "x64");
                    }
                    dir.File("TSCoreServices.exe.manifest", "old");
                    var log = new RecordingLogger();
                    // The mark file does not exist, so the run counts as the first.
                    var utils = new X86X64Utils(Path.Combine(dir.Path, "first.mark"), dir.Path, log);

                    Assert.False(OSUtils.IsOutlookx64());
                    Assert.True(utils.IsFirstTimeRunning);
                    utils.CopySQLCEDllsToApplicationFolder();
                    utils.RemoveOldManifestFile();
                    // No TSCoreServices executable exists in the folder, so this step fails, and
                    // the failure is logged rather than thrown.
                    utils.ConvertTSCoreFromAnyCPUToX86();
                    utils.IsFirstTimeRunning = false;

                    Assert.Equal("x86", File.ReadAllText(Path.Combine(dir.Path, "msvcr90.dll")));
                    Assert.False(File.Exists(Path.Combine(dir.Path, "TSCoreServices.exe.manifest")));
                    Assert.Contains("ERROR Failed to", log.Text);
                    Assert.False(utils.IsFirstTimeRunning);

                    office.SetValue("Bitness", "x64");
                    Assert.True(OSUtils.IsOutlookx64());
                    // Only the 16.0 key was written, so asking about OutlookVersion.Outlook2013
                    // gives false.
                    Assert.True(OSUtils.IsOutlookx64(OutlookVersion.Outlook2013) == false);
                }
                finally
                {
                    Registry.ClassesRoot.DeleteSubKeyTree("Outlook.Application");
                    OSUtils.GetRegistryKey("").DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office\16.0");
                }
            }
        }

        [Fact]
        public void OsVersionSupportAndFolders()
        {
            Assert.Equal(3, OSUtils.GetMinimumServicePack(OSVersion.WindowsXP));
            Assert.Equal(-1, OSUtils.GetMinimumServicePack(OSVersion.Windows2000));
            Assert.DoesNotContain(OSVersion.Windows98, OSUtils.GetAllSupportedOSVersions().Keys);
            Assert.Equal("Windows 7", OSUtils.GetOSDisplayName(OSVersion.Windows7));
            Assert.Equal(Environment.Is64BitProcess, OSUtils.Is64BitOS || OSUtils.Is32BitApp == false);
            // The common folder helpers must match the framework's special-folder paths.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), OSUtils.GetCommonDesktopDir());
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), OSUtils.GetCommonStartMenuDir());
        }

        [Fact]
        public void IeVersionIsTheMajorPartOfSvcVersion()
        {
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
                {
                    key.SetValue("Version", "9.11.9600");
                    key.SetValue("svcVersion", "11.0.9600");
                }
                // svcVersion wins over Version, and only the part before the first dot is
                // returned.
                Assert.Equal("11", IEUtil.InstalledIEVersion);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Internet Explorer");
            }
        }
    }
}

/*
 * Runs the Outlook add-in installer actions against the registry. For Outlook 2007 or 2010,
 * RegisterAction writes the add-in's registration and keeps a Count and a DELETE subtree under a
 * per-add-in key below USER_SETTINGS. GetOutlookVersion picks the Outlook major version, and
 * CaspolAction runs a setup step that refuses while an OUTLOOK process runs. The constructor
 * ensures USER_SETTINGS exists, and Dispose deletes the test add-in key and the 2010 Addins key in
 * both registry views, so each test starts from the same state. Install, Uninstall and Rollback
 * read their settings from the InstallContext parameters that WithContext fills.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using talvivia.Ol2007Utils;
using Xunit;

namespace talvivia.Ol2007Utils.Tests
{
    public class RegisterActionTests : IDisposable
    {
        const string ADDIN = "Ol2007HostTest";

        /// <summary>
        /// Sets the parameters the actions read: target folder, add-in name, host application, and
        /// the Outlook version as a year string such as "2007".
        /// </summary>
        static T WithContext<T>(T pInstaller, string pVersion) where T : Installer
        {
            pInstaller.Context = new InstallContext();
            pInstaller.Context.Parameters["TargDir"] = "/opt/ol2007host";
            pInstaller.Context.Parameters["addinName"] = ADDIN;
            pInstaller.Context.Parameters["application"] = "Outlook";
            pInstaller.Context.Parameters["outlookversion"] = pVersion;
            return pInstaller;
        }

        static RegistryKey AddInKey()
        {
            return Registry.LocalMachine.OpenSubKey(RegisterAction.USER_SETTINGS + "\\" + ADDIN);
        }

        public RegisterActionTests()
        {
            Registry.LocalMachine.CreateSubKey(RegisterAction.USER_SETTINGS).Close();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(RegisterAction.USER_SETTINGS + "\\" + ADDIN, false);
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                {
                    // The 2010 key is written to both the 64-bit and 32-bit views, so both have to
                    // be removed.
                    root.DeleteSubKeyTree(RegisterAction.REGISTRY_2010, false);
                }
            }
        }

        [Fact]
        public void Install2007CountsTheAddInAndUninstallWritesDelete()
        {
            // Count goes up by one with each Install, Uninstall and Rollback: 1, 2, 3, 4.
            WithContext(new RegisterAction(), "2007").Install(new Hashtable());
            using (RegistryKey key = AddInKey())
            {
                Assert.Equal(1, key.GetValue("Count"));
            }

            WithContext(new RegisterAction(), "2007").Uninstall(new Hashtable());
            using (RegistryKey key = AddInKey())
            {
                Assert.Equal(2, key.GetValue("Count"));
                // Uninstall records a DELETE subtree that mirrors the Outlook Addins key; Install
                // removes it again and Rollback puts it back.
                Assert.NotNull(key.OpenSubKey(@"DELETE\Software\Microsoft\Office\Outlook\Addins\" + ADDIN));
            }

            WithContext(new RegisterAction(), "2007").Install(new Hashtable());
            using (RegistryKey key = AddInKey())
            {
                Assert.Equal(3, key.GetValue("Count"));
                Assert.Null(key.OpenSubKey("DELETE"));
            }

            WithContext(new RegisterAction(), "2007").Rollback(new Hashtable());
            using (RegistryKey key = AddInKey())
            {
                Assert.Equal(4, key.GetValue("Count"));
                Assert.NotNull(key.OpenSubKey("DELETE"));
            }
        }

        [Fact]
        public void Install2010WritesTheAddinsKeyInBothViews()
        {
            WithContext(new RegisterAction(), "2010").Install(new Hashtable());
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey key = root.OpenSubKey(RegisterAction.REGISTRY_2010))
                {
                    Assert.Equal(3, key.GetValue("LoadBehavior"));
                    Assert.Equal("file:///" + Path.Combine("/opt/ol2007host", "Ol2007Host.vsto") + "|vstolocal", key.GetValue("Manifest"));
                }
            }

            WithContext(new RegisterAction(), "2010").Uninstall(new Hashtable());
            using (RegistryKey key = AddInKey())
            {
                // After the 2010 install and uninstall, the add-in's Count reads 1.
                Assert.Equal(1, key.GetValue("Count"));
            }
        }

        [Fact]
        public void InstallFailsWithoutUserSettingsOrParameters()
        {
            // Without USER_SETTINGS, Install throws; a missing addinName parameter throws as well.
            Registry.LocalMachine.DeleteSubKeyTree(RegisterAction.USER_SETTINGS);
            var ex = Assert.Throws<Exception>(() => WithContext(new RegisterAction(), "2007").Install(new Hashtable()));
            Assert.Contains("User Settings key does not exist", ex.Message);

            var action = WithContext(new RegisterAction(), "2007");
            action.Context.Parameters.Remove("addinName");
            Assert.Throws<Exception>(() => action.Install(new Hashtable()));
        }

        [Fact]
        public void OutlookVersionFromParameterCurVerOrNumberedKeys()
        {
            string rootPath = @"Software\tvtest-" + Guid.NewGuid().ToString("N");
            using (RegistryKey root = Registry.CurrentUser.CreateSubKey(rootPath))
            {
                try
                {
                    var noParameter = new StringDictionary();
                    var log = new StringWriter();
                    // A "2013" parameter maps to 15, an unknown year throws, and with no parameter
                    // and no keys the lookup throws.
                    Assert.Equal(15, RegisterAction.GetOutlookVersion(root, new StringDictionary { { "outlookversion", "2013" } }, 100, log));
                    Assert.Throws<Exception>(() => RegisterAction.GetOutlookVersion(root, new StringDictionary { { "outlookversion", "2016" } }, 100, log));
                    Assert.Throws<Exception>(() => RegisterAction.GetOutlookVersion(root, noParameter, 100, log));

                    root.CreateSubKey("Outlook.Application.12").Close();
                    root.CreateSubKey("Outlook.Application.14").Close();
                    // With only numbered keys, the highest number wins (14 over 12) and the
                    // fallback is logged.
                    Assert.Equal(14, RegisterAction.GetOutlookVersion(root, noParameter, 100, log));
                    Assert.Contains("continuing with numbered subkey", log.ToString());

                    using (RegistryKey curVer = root.CreateSubKey(@"Outlook.Application\CurVer"))
                    {
                        curVer.SetValue("", "Outlook.Application.16");
                    }
                    // The CurVer default value, Outlook.Application.16, is read ahead of the
                    // numbered keys, giving 16.
                    Assert.Equal(16, RegisterAction.GetOutlookVersion(root, noParameter, 100, log));
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKeyTree(rootPath);
                }
            }
        }

        [Fact]
        public void CaspolRefusesWhileOutlookRunsAndCompletesOtherwise()
        {
            string registryLog = Path.Combine(Path.GetTempPath(), "Ol2007Host_install_registry_log.txt");
            File.Delete(registryLog);
            Registry.LocalMachine.DeleteSubKeyTree(RegisterAction.USER_SETTINGS);

            // With USER_SETTINGS missing, CaspolAction recreates it and logs the creation; its
            // caspol step logs an exception without failing Install.
            WithContext(new CaspolAction(), "2007").Install(new Hashtable());
            Assert.Contains("Created: HKLM", File.ReadAllText(registryLog));
            Assert.Contains("Exception:", File.ReadAllText(Path.Combine(Path.GetTempPath(), "Ol2007Host_install_caspol_log.txt")));
            // Close would fail on null if the key had not been recreated.
            Registry.LocalMachine.OpenSubKey(RegisterAction.USER_SETTINGS).Close();

            string outlook = Path.Combine(Path.GetTempPath(), "OUTLOOK");
            // A copy of sleep named OUTLOOK, run for 30 seconds, gives a process by that name; the
            // 300 ms pause lets it start before Install checks.
            File.Copy("/bin/sleep", outlook, true);
            using (Process running = Process.Start(outlook, "30"))
            {
                try
                {
                    System.Threading.Thread.Sleep(300);
                    var ex = Assert.Throws<InstallException>(() => WithContext(new CaspolAction(), "2007").Install(new Hashtable()));
                    Assert.Contains("close OUTLOOK", ex.Message);
                }
                finally
                {
                    running.Kill();
                }
            }
        }
    }
}

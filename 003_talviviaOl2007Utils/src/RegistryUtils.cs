using System;
using System.IO;
using Microsoft.Win32;

using talvivia.Ol2007Utils;

namespace talvivia.InstallerUtils {
  /// <summary>
  /// Registry dependencies of the add-in registration.
  /// </summary>
  public class RegistryUtils {

    /// <summary>Makes sure the Office User Settings key that RegisterAction opens exists.</summary>
    /// <param name="pLogFileName">The log file name in the temp folder.</param>
    public static void EnsureRegistryValues(string pLogFileName) {
      using (StreamWriter log = File.AppendText(Path.Combine(Path.GetTempPath(), pLogFileName))) {
        log.WriteLine("=========================");
        log.WriteLine("Date: " + DateTime.Now);
        log.WriteLine("Task: ensure registry values");
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegisterAction.USER_SETTINGS)) {
          if (key != null) {
            log.WriteLine("Found: HKLM\\" + RegisterAction.USER_SETTINGS);
            log.WriteLine("End.");
            return;
          }
        }
        using (Registry.LocalMachine.CreateSubKey(RegisterAction.USER_SETTINGS)) {
          log.WriteLine("Created: HKLM\\" + RegisterAction.USER_SETTINGS);
        }
        log.WriteLine("End.");
      }
    }
  }
}

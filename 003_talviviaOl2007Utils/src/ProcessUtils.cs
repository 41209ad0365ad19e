using System;
using System.Collections.Specialized;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;

namespace talvivia.InstallerUtils {
  /// <summary>
  /// Process checks for the installer custom actions.
  /// </summary>
  public class ProcessUtils {

    /// <summary>Stops the install while a process of the given name is running.</summary>
    /// <param name="pProcessName">The process name, without extension.</param>
    /// <param name="pParameters">The custom action's context parameters, written to the log.</param>
    /// <param name="pLogFileName">The log file name in the temp folder.</param>
    public static void CheckProcess(string pProcessName, StringDictionary pParameters, string pLogFileName) {
      using (StreamWriter log = File.AppendText(Path.Combine(Path.GetTempPath(), pLogFileName))) {
        log.WriteLine("=========================");
        log.WriteLine("Date: " + DateTime.Now);
        log.WriteLine("Task: check process " + pProcessName);
        foreach (string key in pParameters.Keys) {
          log.WriteLine("Parameter: " + key + "=" + pParameters[key]);
        }
        Process[] running = Process.GetProcessesByName(pProcessName);
        if (running.Length > 0) {
          log.WriteLine("Error: " + pProcessName + " is running.");
          throw new InstallException(String.Format("{0} is running. Please close {0} first, then run the installation again.", pProcessName));
        }
        log.WriteLine(pProcessName + " is not running.");
        log.WriteLine("End.");
      }
    }
  }
}

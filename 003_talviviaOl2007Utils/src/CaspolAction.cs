using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using talvivia.InstallerUtils;

namespace talvivia.Ol2007Utils {
  /// <summary>
  /// Install custom action that checks for a running Outlook, sets the caspol
  /// policy and ensures the registry values.
  /// </summary>
  [RunInstaller(true)]
  public class CaspolAction : Installer {

    /// <see cref="Installer.Install(IDictionary)"/>
    public override void Install(IDictionary stateSaver) {
      base.Install(stateSaver);
      // Check the process
      ProcessUtils.CheckProcess("OUTLOOK", Context.Parameters, "Ol2007Host_install_check_log.txt");
      // Set Caspol
      RunCaspol();
      // Registry dependency checks.
      RegistryUtils.EnsureRegistryValues("Ol2007Host_install_registry_log.txt");
    }

    /// <summary>Execution custom action to set security permission for our managed code.</summary>
    public void RunCaspol() {
      using (StreamWriter log = File.AppendText(Path.Combine(Path.GetTempPath(), "Ol2007Host_install_caspol_log.txt"))) {
        log.WriteLine("=========================");
        log.WriteLine("Date: " + DateTime.Now);
        // Failures are only written to the log, so a failed caspol run never aborts the install.
        try {
          int rval = SetCASPol(GetTargetDir(), "FullTrust");
          if (rval == 0) {
            log.WriteLine("Caspol execution successful.");
          } else {
            log.WriteLine("Error: caspol.exe execution failed with return code: " + rval);
          }
        }
        catch (Exception e) {
          log.WriteLine("Exception: " + e.ToString());
        }
        log.WriteLine("End.");
      }
    }

    /// <summary>Obtain the install target directory.</summary>
    /// <returns>The value of the target directory property.</returns>
    public string GetTargetDir() {
      string targDirKey = "TargDir";
      if (!Context.Parameters.ContainsKey(targDirKey)) {
        throw new Exception(String.Format("parameter '{0}' is required but not provided to custom action {1}.", targDirKey, GetType().Name));
      }
      return Context.Parameters[targDirKey];
    }

    /// <summary>Run the caspol executable to set the PolicyLevel for managed code execution for our directory.</summary>
    /// <param name="pTargetDir">The install target directory.</param>
    /// <param name="pPolicy">The policy to apply.</param>
    /// <returns>The return value of the caspol execution.</returns>
    public static int SetCASPol(string pTargetDir, string pPolicy) {
      // Quotes are stripped because the path is wrapped in quotes below; an embedded quote would
      // otherwise split the argument.
      string targetDir = pTargetDir == null ? null : pTargetDir.Replace("\"", string.Empty);
      ProcessStartInfo psi = new ProcessStartInfo() {
        WorkingDirectory = RuntimeEnvironment.GetRuntimeDirectory(),
        UseShellExecute = true,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden,
        FileName = "caspol.exe",
        Arguments = String.Format("-m -q -ag 1 -url \"{0}\\*\" {1}", targetDir, pPolicy)
      };
      using (Process exeProcess = Process.Start(psi)) {
        // Waits at most 20 seconds; on timeout -1 is returned and the process may still be
        // running.
        if (exeProcess.WaitForExit(20000)) {
          return exeProcess.ExitCode;
        }
        return -1;
      }
    }

  }
}

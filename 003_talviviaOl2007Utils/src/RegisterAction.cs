using System;
using System.Collections;
using System.IO;

using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32; 

namespace talvivia.Ol2007Utils
{
	/// <summary>
	/// Installer custom action that registers and unregisters the Outlook add-in.
	/// </summary>
  [RunInstaller(true)]
	public class RegisterAction : Installer
	{
    /// <summary>
    /// Upper bound for the downward scan of numbered Outlook.Application keys.
    /// </summary>
    public static int MAX_OUTLOOK_VERSION = 100;
    /// <summary>
    /// Zero means unknown; every detected version is positive.
    /// </summary>
    public static int OUTLOOK_VERSION_UNDEFINED = 0;
    public static readonly string USER_SETTINGS = @"Software\Microsoft\Office\12.0\User Settings";
    public static readonly string REGISTRY_2010 = @"Software\Microsoft\Office\Outlook\Addins\Ol2007Host";
    public static readonly string LOG_FILE_PATH =  Path.Combine(Path.GetTempPath(), "Ol2007Host_install_register_log.txt");

    /// <summary>
    /// Installation action.
    /// </summary>
    /// <param name="pStateSaver">The state saver dictionary.</param>
    public override void Install(IDictionary pStateSaver)
    {
      base.Install(pStateSaver);
      // The log is appended, so repeated runs collect in one temp file, each set apart by a
      // header.
      using (StreamWriter log = File.AppendText(LOG_FILE_PATH)) {
        // Process custom action 
        try {
          WriteHeader(log, "Install");
          string addInName = GetParameter(this.Context.Parameters, "addinName");
          string installPath = GetTargetDir();
          int ver = GetOutlookVersion(Registry.ClassesRoot, Context.Parameters, MAX_OUTLOOK_VERSION, log);
          log.WriteLine("Registering: " + addInName + " at " + installPath + " for Outlook Version: " + ver);
          Register(addInName, installPath, ver);
          WriteFooter(log);
        }
        catch (Exception e) {
          WriteError(log,e);
          // Unlike Rollback and Uninstall, install errors are rethrown so the installer fails and
          // rolls back.
          throw;
        }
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

    /// <summary>
    /// Rollback custom action.
    /// </summary>
    /// <param name="pSavedState">Hash map of parameters saved from the install action.</param>
    public override void Rollback(IDictionary pSavedState)  {
      using (StreamWriter log = File.AppendText(LOG_FILE_PATH)) {
        // Extract the parameters from the install context
        string appName = null;
        string addInName = null;
        int ver = OUTLOOK_VERSION_UNDEFINED;
        try {
          WriteHeader(log, "Rollback");
          appName = GetParameter(this.Context.Parameters, "application");
          addInName = GetParameter(this.Context.Parameters, "addinName");
          log.WriteLine(String.Format("Unregistering: {0} from {1}", addInName, appName));
        }
        catch (Exception err) {
          WriteError(log, err);
          // Without application or add-in names nothing can be unregistered, so the rollback stops
          // after logging; base.Rollback is still called.
          return;
        }

        // Obtain the outlook version
        try {
          ver = GetOutlookVersion(Registry.ClassesRoot, Context.Parameters, MAX_OUTLOOK_VERSION, log);
        }
        catch (Exception err) {
          WriteError(log,err);
          // When the version cannot be found, 14 is assumed so that Unregister also deletes the
          // key written for versions above 12.
          ver = 14;
        }
        // Carry out the rollback
        try {
          // Errors are logged and swallowed so a registry failure does not stop the rollback.
          Unregister(appName, addInName, ver);
          WriteFooter(log);
        }
        catch (Exception err) {
          WriteError(log, err);
        }
      }
      base.Rollback(pSavedState);
    }

    /// <summary>
    /// Uninstall custom action.
    /// </summary>
    /// <param name="pSavedState">Hash map of parameters saved from the install action.</param>
    public override void Uninstall(IDictionary pSavedState)
    {
      using (StreamWriter log = File.AppendText(LOG_FILE_PATH)) {
        // Extract the parameters from the install context

        string appName = null;
        string addInName = null;
        int ver = OUTLOOK_VERSION_UNDEFINED;
        try {
          WriteHeader(log, "Uninstall");
          appName = GetParameter(this.Context.Parameters, "application");
          addInName = GetParameter(this.Context.Parameters, "addinName");
          log.WriteLine(String.Format("Unregistering: {0} from {1}", addInName, appName));
        }
        catch (Exception err) {
          WriteError(log, err);
          // Without application or add-in names nothing can be unregistered, so the uninstall
          // stops after logging; base.Uninstall is still called.
          return;
        }

        // Obtain the outlook version
        try {
          ver = GetOutlookVersion(Registry.ClassesRoot, Context.Parameters, MAX_OUTLOOK_VERSION, log);
        }
        catch (Exception err) {
          WriteError(log, err);
          // When the version cannot be found, 14 is assumed so that Unregister also deletes the
          // key written for versions above 12.
          ver = 14;
        }
        // Carry out the uninstallation
        try {
          // Errors are logged and swallowed so that uninstall still completes.
          Unregister(appName, addInName, ver);
          WriteFooter(log);
        }
        catch (Exception err) {
          WriteError(log, err);
        }
      }
      base.Uninstall(pSavedState);
    }

    /// <summary>Get the specified parameter from the installer collections of context parameters.  If the parameter is not found in a required key, throw an exception.</summary>
    /// <param name="pParameters">the context parameter collection</param>
    /// <param name="pKey">the key for the parameter we want</param>
    /// <returns>the value of the parameter requested, possibly null</returns>
    internal static string GetParameter(System.Collections.Specialized.StringDictionary pParameters, string pKey) {
      return GetParameter(pParameters, pKey, true);
    }

    /// <summary>Get the specified parameter from the installer collections of context parameters.  If the parameter is not found in a required key, throw an exception.</summary>
    /// <param name="pParameters">the context parameter collection</param>
    /// <param name="pKey">the key for the parameter we want</param>
    /// <param name="pRequiredKey">true if the key is required to exist</param>
    /// <returns>the value of the parameter requested, possibly null</returns>
    internal static string GetParameter(System.Collections.Specialized.StringDictionary pParameters, string  pKey, bool pRequiredKey) {
      // When the key is not required, a missing parameter returns null instead of throwing.
      if (pRequiredKey && !pParameters.ContainsKey(pKey)) {
        throw new Exception(String.Format("parameter '{0}' is required but not provided to custom action {1}.", pKey, typeof(RegisterAction).Name));
      }
      return pParameters[pKey];
    }

    /// <summary>Write the log header for the custom action</summary>
    /// <param name="pLog">the log stream to which to write the output</param>
    /// <param name="pTaskName">the name of the custom action to record in the log</param>
    internal static void WriteHeader(StreamWriter pLog, string pTaskName) {
      pLog.WriteLine("=========================");
      pLog.WriteLine("Date: " + DateTime.Now);
      pLog.WriteLine("Task: " + pTaskName);
      pLog.WriteLine("-------------------------");
    }

    /// <summary>Write the log footer for the custom action</summary>
    /// <param name="pLog">the log stream to which to write the output</param>
    internal static void WriteFooter(StreamWriter pLog) {
      pLog.WriteLine("End.");
    }

    /// <summary>Log the error</summary>
    /// <param name="pLog">the log stream to which to write the output</param>
    /// <param name="pE">the Exception that is to be output</param>
    internal static void WriteError(StreamWriter pLog, Exception pE) {
      pLog.WriteLine("ERROR: " + pE.ToString());
    }

    /// <summary>Register the add-in in the registry.</summary>
    /// <param name="pAddInName">the name for this add-in</param>
    /// <param name="pInstallPath">the directory the add-in is installed to</param>
    /// <param name="pOutlookVersion">the installed Outlook version</param>
    internal static void Register(string pAddInName, string pInstallPath, int pOutlookVersion) {
      // Versions above 12 get a direct Outlook add-in key; version 12 and below use a User
      // Settings instruction counter instead.
      if (pOutlookVersion > 12) {
        // The same values are written to both the 64-bit and the 32-bit registry views, so either
        // bitness of Outlook finds the add-in.
        using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
          using (RegistryKey addInKey = key.CreateSubKey(REGISTRY_2010, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
            addInKey.SetValue("CommandLineSafe", 1, RegistryValueKind.DWord);
            addInKey.SetValue("Description", "Contoso Outlook Plugin Host", RegistryValueKind.String);
            addInKey.SetValue("FriendlyName", "Ol2007Host", RegistryValueKind.String);
            // LoadBehavior 3 asks Outlook to load the add-in at startup.
            addInKey.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            // The manifest value is a file URL to the installed .vsto with the "|vstolocal" suffix
            // appended.
            addInKey.SetValue("Manifest", "file:///" + Path.Combine(pInstallPath, "Ol2007Host.vsto") + "|vstolocal");
          }
        }
        using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
          using (RegistryKey addInKey = key.CreateSubKey(REGISTRY_2010, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
            addInKey.SetValue("CommandLineSafe", 1, RegistryValueKind.DWord);
            addInKey.SetValue("Description", "Contoso Outlook Plugin Host", RegistryValueKind.String);
            addInKey.SetValue("FriendlyName", "Ol2007Host", RegistryValueKind.String);
            addInKey.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            addInKey.SetValue("Manifest", "file:///" + Path.Combine(pInstallPath, "Ol2007Host.vsto") + "|vstolocal");
          }
        }
      } else {
        RegistryKey rootKey = null;
        RegistryKey key = null;
        try {
          // Get the root key for all of the office user settings
          rootKey = Registry.LocalMachine.OpenSubKey(USER_SETTINGS, true);
          if (rootKey == null) {
            throw new Exception("Internal error: Office User Settings key does not exist");
          }

          //get add in key if it exists
          key = rootKey.OpenSubKey(pAddInName, true);

          // if it doesn't exist, create it
          if (key == null) {
            // No CREATE subkey is written here; only the Count value is set on the add-in key.
            key = rootKey.CreateSubKey(pAddInName);
          } else { 
            // if it does exist, clean out old instructions, stale values shouldn't hurt Outlook, but to be clean
            try {
              // Removes a pending DELETE instruction from an earlier uninstall so it no longer
              // applies after reinstalling.
              key.DeleteSubKeyTree("DELETE");
            }
            catch (ArgumentException) {
              // do nothing -- throws when subtree does not exist
            }
            
          }

          // Increment our counter
          IncrementCounter(key);
        }
        finally {
          if (key != null) {
            key.Close();
          }
          if (rootKey != null) {
            rootKey.Close();
          }
        }
      }
    }

    /// <summary>Unregister the add-in from its application paths.</summary>
    /// <param name="pAppName">the name of the Office application such as "word" or "excel"</param>
    /// <param name="addInName">the name for this add-in</param>
    /// <param name="pOutlookVersion">the installed Outlook version</param>
    internal static void Unregister(string pAppName, string addInName, int pOutlookVersion) {
       // Main Registry Key
      RegistryKey key = null;
      // Add-In Key
      RegistryKey addInKey = null;
      // Sub Key
      RegistryKey subKey = null;
      try {
        // The threshold is 13, not 12 as in Register, so version 13 reaches only the User Settings
        // path.
        if (pOutlookVersion > 13) {
          // For the 2010 addin: Delete the parent and the subkeys from both registry views, as
          // Register writes both. Where the two views are one, the second finds nothing to delete.
          foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }) {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) {
              root.DeleteSubKey(REGISTRY_2010, false);
            }
          }
        }
        // Get the root key for all of the office user settings
        key = Registry.LocalMachine.OpenSubKey(USER_SETTINGS, true);
        if (key == null) {
          throw new Exception("Internal error: Office User Settings key does not exist");
        }

        // Check if the addin already exists
        addInKey = key.OpenSubKey(addInName, true);

        // If the addin doesn't exist, then create it
        if (addInKey == null) {
          addInKey = key.CreateSubKey(addInName);
        }
        else 
        {
          // Add-in key exists, so clean out any previous create instructions
          try {
            // Removes a pending CREATE instruction so it cannot undo this removal.
            addInKey.DeleteSubKeyTree("CREATE");
          }
          catch (ArgumentException) {
            // Do Nothing -- throws when create key doesn't exist
          }
        }
        
        // Adding in the empty delete key
        string subKeyName = "DELETE\\" + GetApplicationPath(pAppName) + "\\" + addInName;
        
        // Add as a subKey and close it
        subKey = addInKey.CreateSubKey(subKeyName);
        
        // Increment the counter
        IncrementCounter(addInKey);
      }
      finally {
        if (subKey != null) {
          subKey.Close();
        }
        if (addInKey != null) {
          addInKey.Close();
        }
        if (key != null) {
          key.Close();
        }
      }
    }

    /// <summary>Increments and sets the count that specifies the number of times we want to 
    /// register/unregister a particular add-in when the application starts</summary>
    /// <param name="pInstructionKey">a key indicating the add-in to promote</param>
    internal static void IncrementCounter(RegistryKey pInstructionKey) {
      // A missing Count starts at 1; at Int32.MaxValue it goes back to 1 instead of overflowing.
      int cur = 1;
      object countObj = pInstructionKey.GetValue("Count");
      if (countObj != null) {
        // The cast assumes Count is stored as a DWORD; a value of another type throws
        // InvalidCastException.
        if ((int)countObj != Int32.MaxValue) {
          cur = (int)countObj + 1;
        }
      }
      pInstructionKey.SetValue("Count", cur);
    }

    /// <summary>Determines the application path for our add ins.</summary>
    /// <param name="pAppName">the name of the Office application such as "word" or "excel"</param>
    /// <returns>the application path</returns>
    internal static string GetApplicationPath(string pAppName) {
      // The name comparison ignores case; unknown names throw.
      switch (pAppName.ToLower()) {
        case "excel":
          return @"Software\Microsoft\Office\Excel\Addins\";
        case "infopath":
          return @"Software\Microsoft\Office\InfoPath\Addins\";
        case "outlook":
          return @"Software\Microsoft\Office\Outlook\Addins\";
        case "powerpoint":
          return @"Software\Microsoft\Office\PowerPoint\Addins\";
        case "word":
          return @"Software\Microsoft\Office\Word\Addins\";
        case "visio":
          return @"Software\Microsoft\Visio\Addins\";
        case "project":
          return @"Software\Microsoft\Office\MS Project\Addins\";
        default:
          throw new Exception(pAppName + " is not a supported application", null);
      }
    }

    /// <summary>Determine the Outlook Version from the specified resources (inc. registry).</summary>
    /// <param name="pRoot">the root key used for the registry search</param>
    /// <param name="pParameters">the context parameter collection</param>
    /// <param name="pMaxVersion">max version to check in the registry values</param>
    /// <param name="pLog">the Log for install and uninstall</param>
    public static int GetOutlookVersion(RegistryKey pRoot, System.Collections.Specialized.StringDictionary pParameters, int pMaxVersion, TextWriter pLog) {
      int ver = GetOutlookVersionFromParameter(pParameters);
      // An outlookversion parameter overrides registry detection.
      if (ver > OUTLOOK_VERSION_UNDEFINED) {
        return ver;
      }
      return GetOutlookVersionFromRegistry(pRoot, pMaxVersion, pLog);
    }

    /// <summary>Determine the Outlook version from the registry.  Meant to be accessed through the GetOutlookVersion method, but internally available for tests if necessary. </summary>
    /// <param name="pRoot">the root key that we want to use for the search, so that unit tests my use a stubbed root node for testing</param>
    /// <param name="pMaxNumber">the largest numbered entry to check in the Outlook.Application registry subtree</param>
    /// <param name="pLog">the Log for install and uninstall</param>
    internal static int GetOutlookVersionFromRegistry(RegistryKey pRoot, int pMaxNumber, TextWriter pLog) {
      int val = OUTLOOK_VERSION_UNDEFINED;
      try {
        val = TryCurVer(pRoot);
        if (val > OUTLOOK_VERSION_UNDEFINED) {
          // CurVer is tried first; any failure, including a non-numeric suffix, is logged and the
          // numbered scan follows.
          return val;
        }
      }
      catch (Exception e) {
        pLog.WriteLine("ERROR: " + e);
      }
      pLog.WriteLine("INFO: version detection via CurVer subkey failed; continuing with numbered subkey");
      // The scan runs downward, so the highest installed Outlook.Application.N key wins; for
      // example, with .12 and .14 present, 14 is returned.
      for (int i = pMaxNumber; i > OUTLOOK_VERSION_UNDEFINED; i--) {
        val = TryNumberedSubKey(pRoot, i);
        if (val > OUTLOOK_VERSION_UNDEFINED) {
          return val;
        }
      }
      throw new Exception("Failed to determine installed Outlook version; please specify Outlook version via command-line option to msiexec.");
    }

    /// <summary>Uses the CurVer node of the Outlook.Application key to determine the installed version</summary>
    /// <param name="pRootKey">the root key that we want to use for the search, so that unit tests my use a stubbed root node for testing</param>
    /// <returns>the installed version; throws if the value could not be determined</returns>
    internal static int TryCurVer(RegistryKey pRootKey) {
      string keyPath = @"Outlook.Application\CurVer";
      using (RegistryKey subKey = pRootKey.OpenSubKey(keyPath)) {
        if (subKey == null) {
          throw new Exception("Unable to open subkey: " + keyPath );
        }
        string val = subKey.GetValue("") as string;
        if (val == null) {
          throw new Exception("Expected default value was not defined: expected 'Outlook.Application.XX'" );
        }
        // Takes the text after the last dot; for example, "Outlook.Application.14" gives 14.
        return Convert.ToInt32(val.Substring(val.LastIndexOf('.')+1));

      }
    }

    /// <summary>Determines if the provided key exists to determine the installed version of Outlook</summary>
    /// <param name="pRootKey">the root key that we want to use for the search, so that unit tests my use a stubbed root node for testing</param>
    /// <param name="pNum">the giveth version number</param>
    /// <returns>the pNum value if the node is defined, OUTLOOK_VERSION_UNDEFINED otherwise</returns>
    internal static int TryNumberedSubKey(RegistryKey pRootKey, int pNum) {
      string keyPath = string.Format(@"Outlook.Application.{0}", pNum);
      using (RegistryKey subKey = pRootKey.OpenSubKey(keyPath)) {
        if (subKey == null) {
          return OUTLOOK_VERSION_UNDEFINED;
        }
        return pNum;
      }
    }

    /// <summary>
    /// Maps the outlookversion parameter: 2007 to 12, 2010 to 14, 2013 to 15; missing or empty
    /// gives 0, and any other value throws.
    /// </summary>
    internal static int GetOutlookVersionFromParameter(System.Collections.Specialized.StringDictionary pParameters) {
      string _otlVer = GetParameter(pParameters, "outlookversion", false);
      if (_otlVer == null || _otlVer.Length < 1) {
        return OUTLOOK_VERSION_UNDEFINED;
      }
      if ("2007".Equals(_otlVer)) {
        // Versions 12 indicates Outlook 2007 and the use of MSI.
        return 12;
      }
      if ("2010".Equals(_otlVer)) {
        // Version 14 indicates Outlook 2010 and the use ClickOnce.
        return 14;
      }
      if ("2013".Equals(_otlVer)) {
        // Version 15 indicates Outlook 2013 the use ClickOnce.
        return 15;
      }
      throw new Exception("Unexpected parameter (expected '2007', '2010' or '2013'): " + _otlVer );
    }

	}
}

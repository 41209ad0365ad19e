using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

using log4net;

namespace talvivia.delta4n.env
{
  /// <summary>
  /// Selects how GetBasePath reacts when no base path is found: RMSClient throws, Others yields a
  /// null base path.
  /// </summary>
  public enum PathContext
  {
    RMSClient,
    Others
  }

  public enum SpecialPath
  {
    BasePath,
    Application,
    SystemConf,
    UserConf
  }
  
  /// <summary>
  /// Get special application paths.
  /// </summary>
  public class TPath
  {
    /// <summary>
    /// Filled once in the constructor; every SpecialPath key is always present, though BasePath,
    /// Application and SystemConf may be null.
    /// </summary>
    protected Dictionary<SpecialPath, string> mPaths;

    public TPath(PathContext pPathContext, ILog pLog)
    {
      this.mPaths = CreatePaths(pPathContext, pLog);
    }

    public string Get(SpecialPath pSpecialPath)
    {
      // Throws KeyNotFoundException only for an enum value outside the four added in CreatePaths.
      return this.mPaths[pSpecialPath];
    }
    
    /// <summary>
    /// Order matters: Application is derived from BasePath and SystemConf from Application, while
    /// UserConf is resolved independently and throws if no source exists.
    /// </summary>
    internal static Dictionary<SpecialPath, string> CreatePaths(PathContext pPathContext, ILog pLog)
    {
      Dictionary<SpecialPath, string> paths = new Dictionary<SpecialPath, string>();

      string parentPath = GetBasePath(pPathContext, pLog);
      paths.Add(SpecialPath.BasePath, parentPath);
      
      string curPath = GetAppPath(parentPath);
      paths.Add(SpecialPath.Application, curPath);

      curPath = GetSystemConfPath(curPath);
      paths.Add(SpecialPath.SystemConf, curPath);

      curPath = GetUserConfPath(pLog);
      paths.Add(SpecialPath.UserConf, curPath);

      return paths;
    }
    
    internal static string GetAppPath(string pBasePath)
    {
      // Null propagates so the Others context can leave the derived paths null instead of failing.
      if (pBasePath == null)
        return null;

      // For example, a base of C:\Suite gives C:\Suite\System\Application.
      return Path.Combine(pBasePath, @"System\Application");
    }

    internal static string GetSystemConfPath(string pAppPath)
    {
      if (pAppPath == null)
        return null;
      
      return Path.Combine(pAppPath, "Conf");
    }

    internal static string ScrubPath(string pPath)
    {
      // Came accross basePath with / in it and
      // have to re-write it for windows.
      if (pPath == null)
        return null;
      
      // Variables are expanded before slashes are rewritten, so forward slashes inside a
      // variable's value are also converted.
      pPath = SubstituteEnvVars(pPath);
      pPath = pPath.Replace("/", "\\");

      return pPath;
    }

    internal static string GetUserConfPath(ILog pLog)
    {
      return Path.Combine(GetUserBasePath(pLog), "Conf");
    }

    /// <summary>
    /// Lookup order is the registry UserDirectory value, then LANLABEX_DELTA, then LANLABEX_HOME plus
    /// System; the first non-null source wins, and if none is found this throws.
    /// </summary>
    internal static string GetUserBasePath(ILog pLog)
    {
      // Try user key from registry
      string path = GetBasePathFromRegistry("UserDirectory", pLog);
      if (path != null)
      {
        path = ScrubPath(path);
        if (pLog != null && pLog.IsDebugEnabled)
          pLog.Debug("Got user base path from registry: " + path);
        return path;
      }
      else
      {
        if (pLog != null && pLog.IsDebugEnabled)
          pLog.Debug("Failed to get user base path from registry.");
      }

      // Try the LANLABEX_DELTA env var
      path = GetBasePathFromEnvVar("LANLABEX_DELTA", pLog);
      if (path != null)
      {
        path = ScrubPath(path);
        if (pLog != null && pLog.IsDebugEnabled)
          pLog.Debug("Got user base path from LANLABEX_DELTA: " + path);
        return path;
      }
      else
      {
        if (pLog != null && pLog.IsDebugEnabled)
          pLog.Debug("Failed to get user base path LANLABEX_DELTA.");
      }
      
      // Try the LANLABEX_HOME env var
      path = GetBasePathFromEnvVar("LANLABEX_HOME", pLog);
      if (path != null)
      {
        path = ScrubPath(path);
        // Only the LANLABEX_HOME fallback gets System appended, because that variable points at the
        // suite root rather than the user folder.
        path = Path.Combine(path, "System");
        if (pLog != null && pLog.IsDebugEnabled)
          pLog.Debug("Got user base path from LANLABEX_HOME: " + path);
        return path;
      }
      
      string msg = "Failed to determine user base path.";
      if (pLog != null)
        pLog.Error(msg);
      throw new Exception(msg);
    }

    internal static string GetBasePath(PathContext pPathContext, ILog pLog)
    {
      // Here the environment variable takes precedence over the registry, the reverse of the order
      // used for the user base path.
      string path = GetBasePathFromEnvVar("LANLABEX_HOME", pLog);
      
      if (path == null)
        path = GetBasePathFromRegistry("BaseDirectory", pLog);
      
      if (path == null)
      {
        string msg = "Failed to determine application base path.";
        switch (pPathContext)
        {
          case PathContext.RMSClient:
            if (pLog != null)
              pLog.Error(msg);
            throw new Exception(msg);
          
          case PathContext.Others:
            if (pLog != null)
              pLog.Info(msg);
            return null;
        }
      }

      return ScrubPath(path);
    }

    internal static string GetBasePathFromEnvVar(string pEnvVar, ILog pLog)
    {
      try
      {
        // Only the per-user environment is read, so a variable set only at machine or process
        // level is not seen here.
        return Environment.GetEnvironmentVariable(pEnvVar, EnvironmentVariableTarget.User);
      }
      catch (NotSupportedException e)
      {
        if (pLog != null)
          pLog.Error("Unsupported operating system.", e);
        return null;
      }
      catch (System.Security.SecurityException e)
      {
        if (pLog != null)
          pLog.ErrorFormat("Failed to read env var: {0}: {1}", pEnvVar, e.Message);
        return null;
      }
    }

    internal static string GetBasePathFromRegistry(string pValueName, ILog pLog)
    {
      try
      {
        // Opened read-only under HKLM; a missing key is logged at Info level and treated as absent
        // rather than as an error.
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\TalviVia\\Research Suite", false))
        {
          if (key == null)
          {
            if (pLog != null)
              pLog.InfoFormat("Registry key does not exist: HKLM\\{0}\\{1}", "Software\\TalviVia\\Research Suite", pValueName);
            return null;
          }
          // A missing value yields null, and a value that is not a string throws
          // InvalidCastException, which is not caught here.
          return (string)key.GetValue(pValueName);
        }
      }
      catch (System.Security.SecurityException e)
      {
        if (pLog != null)
          pLog.ErrorFormat("Failed to read registry: HKLM\\{0}\\{1}: {2}", "Software\\TalviVia\\Research Suite", pValueName, e.Message);
        return null;
      }
    }

    /// <summary>
    /// Expand environment variables in a given string.  Environment variables
    /// can be included in a string using the percent (%) symbol to indicate
    /// the beginning and end of an environment variable.  For example, the
    /// following string contains a reference to the LANLABEX_HOME environment
    /// variable:
    ///  
    ///  %LANLABEX_HOME%\System\Resources\Form\alertForm.html
    /// 
    /// The given string is parsed to look for any pattern that resembles an
    /// environment variable, then the names of those variables are looked
    /// up in the environment catalog.  If an environment variable is found
    /// in the catalog, then the reference is replaced with the VALUE of the
    /// environment variable.
    /// 
    /// Note that environment variable names are not case-sensitive in this
    /// implementation.
    /// </summary>
    internal static string SubstituteEnvVars(string pSource)
    {
      // Strings cannot be null, but can they be empty?
      if (pSource == null) return null;
      // An empty input comes back empty without building the regex.
      if (pSource.Length < 1) return string.Empty;

      char[] charrPercentSign = new char[] {'%'};

      // create the environment variable pattern
      Regex reEnvPattern = new Regex("%[^%]+%");      

      // look for environment variables in the given file path string
      MatchCollection matchColEnvVar = reEnvPattern.Matches(pSource);

      // if no patterns matched, return the source, nothing to replace
      if (matchColEnvVar == null) return pSource;

      // hold the source string in the work var
      string strWorkingString = pSource;

      // get env var dictionary
      IDictionary<string, string> envHash = CreateEnvVarDict();

      // go through all the environment variables matched
      foreach (Match match in matchColEnvVar)
      {
        // get the current match value
        string strEnvVarFound = match.Value;

        // trim the match of the environment variable indicator character
        // and convert it to uppercase.
        string strEnvVarTrimmedAndUpper = strEnvVarFound.Trim(charrPercentSign).ToUpper();
        
        // get the environment variable contents
        string strEnvVarContents;
        // An unknown variable leaves its %NAME% reference in the result unchanged.
        envHash.TryGetValue(strEnvVarTrimmedAndUpper, out strEnvVarContents);
        
        // replace the field in the working string with the environment
        // variable contents, do not actually break the original because
        //we may replace the same variables multiple times
        if (strEnvVarContents != null)
          strWorkingString = strWorkingString.Replace(strEnvVarFound, strEnvVarContents);
      }

      return strWorkingString;
    }

    /// <summary>
    /// Keys are upper-cased so that lookup in SubstituteEnvVars ignores case; if two variables
    /// differ only by case, the one enumerated last wins.
    /// </summary>
    internal static IDictionary<string, string> CreateEnvVarDict()
    {
      IDictionary<string, string> vars = new Dictionary<string, string>();
      foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        vars[(string)entry.Key] = (string)entry.Value;
      var ensureVars = new Dictionary<string, string>();
      // MYDOCUMENTS and LOCALAPPDATA are supplied as fallbacks, so paths can use them even when
      // the process environment lacks them.
      ensureVars["MYDOCUMENTS"] = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      ensureVars["LOCALAPPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      EnsureEnvVarsIgnoreCase(vars, ensureVars);

      var result = new Dictionary<string, string>(vars.Count);
      foreach(string key in vars.Keys)
      {
        result[key.ToUpper()] = vars[key];
      }
      
      return result;
    }
    
    /// <summary>
    /// Adds each entry of ensureEnvVars to envVars unless envVars already holds a key equal to it
    /// ignoring case; existing values are never overwritten.
    /// </summary>
    internal static void EnsureEnvVarsIgnoreCase(IDictionary<string, string> envVars, IDictionary<string, string> ensureEnvVars)
    {
      // Works on a copy so that entries can be removed while the keys of ensureEnvVars are being
      // enumerated.
      var filteredVars = new Dictionary<string, string>(ensureEnvVars);
      foreach (string anEnvVar in ensureEnvVars.Keys)
      {
        foreach(string anActualEnvVar in envVars.Keys)
        {
          // higher priority for existing vars
          if (anActualEnvVar.ToLower() == anEnvVar.ToLower())
            filteredVars.Remove(anEnvVar);
        }
      }

      foreach (string aFilteredVar in filteredVars.Keys)
      {
        envVars[aFilteredVar] = filteredVars[aFilteredVar];
      }
    }
  }
}

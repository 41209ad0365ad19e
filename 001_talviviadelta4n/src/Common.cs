using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml;
using Microsoft.Win32;
using talvivia.delta4n.factory;
using talvivia.delta4n.gui;
using talvivia.delta4n.utils;
using talvivia.schema.delta;
using talvivia.utils;
using IronPython.Hosting;
using System.Text.RegularExpressions;

namespace talvivia.delta4n {

  /// <summary>
  /// Common utility functions for Delta 4.
  /// </summary>
  public class Common {

    /// <summary>
    /// The key of the base directory.
    /// </summary>
    public static readonly String KEY_BASE_DIR = "base_dir";

    /// <summary>
    /// The key of the home directory.
    /// </summary>
    public static readonly String KEY_HOME_DIR = "home_dir";

    /// <summary>
    /// The key of the archive directory.
    /// </summary>
    public static readonly String KEY_ARCH_DIR = "arch_dir";

    /// <summary>
    /// The key of the production directory.
    /// </summary>
    public static readonly String KEY_PROD_DIR = "prod_dir";

    /// <summary>
    /// The key of the temporary directory.
    /// </summary>
    public static readonly String KEY_TEMP_DIR = "temp_dir";

    /// <summary>
    /// The key of the host name.
    /// </summary>
    public static readonly String KEY_HOST_NAME = "host_name";

    /// <summary>
    /// The RMS client name.
    /// </summary>
    public static readonly String RMS_CLIENT_NAME = "client";

    /// <summary>
    /// The RMS server name.
    /// </summary>
    public static readonly String RMS_SERVER_NAME = "server";

    /// <summary>
    /// The log4net configuration file.
    /// </summary>
    public static readonly String LOG4NET_CONFIG_FILE_NAME =
      "delta-log4net.xml";

    /// <summary>
    /// The host log's appender name.
    /// </summary>
    public static readonly String HOST_LOG_APPENDER_NAME = "DeltaHostAppender";

    /// <summary>
    /// The host log's file name.
    /// </summary>
    public static readonly String HOST_LOG_FILE_NAME = "host.log";

    /// <summary>
    /// The guest log's appender name.
    /// </summary>
    public static readonly String GUEST_LOG_APPENDER_NAME = "DeltaGuestAppender";

    /// <summary>
    /// The guest log's file name.
    /// </summary>
    public static readonly String GUEST_LOG_FILE_NAME = "guest.log";

    private class ReverseComparer<T>: IComparer<T> {
      private readonly IComparer<T> m_comp;

      public ReverseComparer(IComparer<T> comp){
        m_comp = comp;
      }

      public int Compare(T x, T y) {
        // This flips the sign of the result, which reverses the order.
        return -1 * m_comp.Compare(x, y);
      }
    }

    private class AppIDComparer: IComparer<TSSDeltaApp> {
      public static readonly IComparer<TSSDeltaApp> Default =
        new AppIDComparer();

      public static readonly IComparer<TSSDeltaApp> DefaultReverse =
        new ReverseComparer<TSSDeltaApp>(Default);

      public int Compare(TSSDeltaApp pX, TSSDeltaApp pY) {
        // String.Compare is culture-sensitive and treats null as less than any string.
        return String.Compare(pX.ID, pY.ID);
      }
    }

    private class AppNameComparer: IComparer<TSSDeltaApp> {
      public static readonly IComparer<TSSDeltaApp> Default =
        new AppNameComparer();

      public static readonly IComparer<TSSDeltaApp> DefaultReverse =
        new ReverseComparer<TSSDeltaApp>(Default);

      public int Compare(TSSDeltaApp pX, TSSDeltaApp pY) {
        return String.Compare(pX.Name, pY.Name);
      }
    }

    private class AppPathComparer: IComparer<TSSDeltaApp> {
      public static readonly IComparer<TSSDeltaApp> Default =
        new AppPathComparer();

      public static readonly IComparer<TSSDeltaApp> DefaultReverse =
        new ReverseComparer<TSSDeltaApp>(Default);

      public int Compare(TSSDeltaApp pX, TSSDeltaApp pY) {
        return String.Compare(pX.Path, pY.Path);
      }
    }

    private class AppAndEngineIDComparer: IComparer<IAppAndEngine> {
      public static readonly IComparer<IAppAndEngine> Default =
        new AppAndEngineIDComparer();

      public static readonly IComparer<IAppAndEngine> DefaultReverse =
        new ReverseComparer<IAppAndEngine>(Default);

      public int Compare(IAppAndEngine pX, IAppAndEngine pY) {
        return String.Compare(pX.Application.ID, pY.Application.ID);
      }
    }

    /// <summary>
    /// Assemble a console form.
    /// </summary>
    /// <param name="pEngine">The Python engine.</param>
    /// <returns>The console.</returns>
    public static Form CreateConsole(PythonEngine pEngine) {
      ConsoleWindow window = new ConsoleWindow();
      ConsoleModel model = new ConsoleModel(pEngine, false);
      // The model is attached to the window before the presenter is created. The presenter is not
      // kept in a variable, so it lives only through references held by the window or the model.
      model.EnableThisConsole(window);
      new ConsolePresenter(window, model);

      return window;
    }

    /// <summary>
    /// Assemble a console for a new engine created with the default options.
    /// </summary>
    /// <returns>The console.</returns>
    public static Form CreateDefaultConsole() {
      PythonEngine pyEngine = new PythonEngine(DefaultPythonEngineFactory.CreateOptions());
      Form window = CreateConsole(pyEngine);

      /// Customize the console's title with $PROCESS_NAME,
      /// if possible.
      string appTitle = "Python Console";
      // If the process name cannot be read, the plain title is kept instead of failing.
      try {
        Process me = Process.GetCurrentProcess();
        appTitle = string.Format("Python Console ({0})", me.ProcessName);
      } catch (Exception) {
      }
      window.Text = appTitle;

      return window;
    }

    /// <summary>
    /// Get the directory from which this assembly was loaded.
    /// </summary>
    /// <returns>The full path of the directory containing this assembly.</returns>
    public static String GetAssemblyCodeBase() {
      // CodeBase is a file URI, and LocalPath turns it into a normal Windows path.
      Uri assemblyUri = new Uri(Assembly.GetAssembly(typeof(Common)).CodeBase);
      return Path.GetFullPath(Path.GetDirectoryName(assemblyUri.LocalPath));
    }

    /// <summary>
    /// Get the base directory of the Delta application.
    /// Normally this location is %LANLABEX_HOME%\My_Lanlabex_Documents\System\Delta.
    /// If <code>pCreateIfNotExist</code> is <code>true</code> and the directory
    /// does not exist, then create it and all its parents.
    /// </summary>
    /// <param name="pCreateIfNotExist">If <code>true</code> create the directory
    /// if it does not exist.</param>
    /// <returns>The base directory of the Delta application.</returns>
    public static String GetBaseDirectory(bool pCreateIfNotExist) {
      String baseDir;

      // Sources are tried in order: LANLABEX_DELTA is used as the folder itself, LANLABEX_HOME gets
      // My_Lanlabex_Documents\System\Delta appended, the registry's UserCacheDirectory gets Delta
      // appended, and the last fallback is LocalApplicationData\TalviVia with nothing
      // appended.
      if (null == (baseDir = GetFromEnvVar("LANLABEX_DELTA"))) {
        if (null == (baseDir = GetFromEnvVar("LANLABEX_HOME"))) {
          // On a 64-bit OS the 32-bit registry view is read explicitly through Wow6432Node.
          String rsPath = OSUtils.Is64BitOS ? @"Software\Wow6432Node\TalviVia\Research Suite" :
            @"Software\TalviVia\Research Suite";

          if (null == (baseDir = GetFromRegistry(rsPath, "UserCacheDirectory"))) {
            baseDir = Path.Combine(
              Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                 @"TalviVia");
          }
          else {
            baseDir = Path.Combine(baseDir, "Delta");
          }
        }
        else {
          baseDir = Path.Combine(baseDir, Path.Combine(
            @"My_Lanlabex_Documents\System", "Delta"));
        }
      }

      if (pCreateIfNotExist)
        EnsureDir(baseDir);

      return baseDir;
    }

    /// <summary>
    /// Get the directory containing the configuration files, such as
    /// <c>delta-log4net.xml</c>.
    /// Normally this location is %LANLABEX_HOME%\My_Lanlabex_Documents\System\Conf.
    /// If <code>pCreateIfNotExist</code> is <code>true</code> and the directory
    /// does not exist, then create it and all its parents.
    /// </summary>
    /// <param name="pCreateIfNotExist">If <code>true</code> create the directory
    /// if it does not exist.</param>
    /// <returns>The configuration directory of the Delta application.</returns>
    public static String GetConfigDirectory(bool pCreateIfNotExist) {
      String confDir;

      // This uses the same order of sources as GetBaseDirectory, but every branch ends in a Conf
      // folder. For example, LANLABEX_DELTA=C:\d gives C:\d\Conf, and the registry source is
      // UserDirectory rather than UserCacheDirectory.
      if (null == (confDir = GetFromEnvVar("LANLABEX_DELTA"))) {
        if (null == (confDir = GetFromEnvVar("LANLABEX_HOME"))) {
          String rsPath = OSUtils.Is64BitOS ? @"Software\Wow6432Node\TalviVia\Research Suite" :
            @"Software\TalviVia\Research Suite";

          if (null == (confDir = GetFromRegistry(rsPath, "UserDirectory"))) {
            confDir = Path.Combine(
              Environment.GetFolderPath(
              Environment.SpecialFolder.ApplicationData),
              @"TalviVia\Conf");
          }
          else {
            confDir = Path.Combine(confDir, "Conf");
          }
        }
        else {
          confDir = Path.Combine(confDir,
            @"My_Lanlabex_Documents\System\Conf");
        }
      }
      else {
        confDir = Path.Combine(confDir, "Conf");
      }

      if (pCreateIfNotExist)
        EnsureDir(confDir);

      return confDir;
    }

    /// <summary>
    /// Get the home directory of the Delta application.
    /// Normally this location is %LANLABEX_HOME%\My_Lanlabex_Documents\System\Delta\Host, where
    /// "Host" is the host name of the configuration, or "Base.".
    /// The directory may or may not exist, but its parent directory does
    /// exist as a precondition.
    /// </summary>
    /// <param name="pBaseDirectory">The base directory of the Delta application.</param>
    /// <param name="pName">The name of the service</param>
    /// <returns>The home directory of the Delta application.</returns>
    public static String GetHomeDirectory(String pBaseDirectory, String pName) {
      return Path.Combine(pBaseDirectory, pName);
    }

    /// <summary>
    /// Get the host-specific home directory of the Delta application.
    /// Normally this location is %LANLABEX_HOME%/My_Lanlabex_Documents/System/Delta/Host, where
    /// "Host" is the host name of the configuration, or "Base.".
    /// If the directory does not exist, create it and all its parents.
    /// </summary>
    /// <param name="pBaseDirectory">The base directory of the Delta application.</param>
    /// <param name="pName">The name of the service</param>
    /// <param name="pCreateIfNotExist">If <code>true</code> create the directory
    /// if it does not exist.</param>
    /// <returns>The home directory of the Delta application.</returns>
    public static String GetHomeDirectory(String pBaseDirectory, String pName, bool pCreateIfNotExist) {
      // The directory is always created, whatever pCreateIfNotExist says.
      String homeDir = GetHomeDirectory(pBaseDirectory, pName);
      EnsureDir(homeDir);
      return homeDir;
    }

    /// <summary>
    /// Deserialize the app list and convert it into a List for use in Delta.
    /// </summary>
    /// <params name="pXmlText">The app list XML text.</params>
    /// <returns>The List of apps.</returns>
    public static List<TSSDeltaApp> DeserializeAppList(String pXmlText) {
      TSSDeltaAppList deserializeMe = null;
      // Unlike Read, this leaves the reader's default XML settings in place.
      using (StringReader stringReader = new StringReader(pXmlText)) {
        XmlSerializer deserializer = new XmlSerializer(typeof(TSSDeltaAppList));
        deserializeMe = (TSSDeltaAppList)
          deserializer.Deserialize(stringReader);
      }

      return ToList(deserializeMe);
    }

    /// <summary>
    /// Check the integrity of the production directory for a given application.
    /// </summary>
    /// <param name="pApp">The application to check.</param>
    /// <param name="pIntegrity">The integrity object.</param>
    public static void CheckProductionIntegrity(
      TSSDeltaApp pApp, IIntegrity pIntegrity) {
      String prodPath = pApp.Path;
      // The signature file sits beside the production path rather than inside it.
      String sigPath = GetSignatureFile(prodPath);
      pIntegrity.CheckDirectory(prodPath, sigPath);
    }

    /// <summary>
    /// Check the integrity of the production directory for a given application
    /// using the default integrity checker.
    /// </summary>
    /// <param name="pApp">The application to check.</param>
    public static void CheckProductionIntegrity(
      TSSDeltaApp pApp) {
      CheckProductionIntegrity(pApp, new Integrity());
    }

    /// <summary>
    /// Check the integrity of the archived file directory for a given application.
    /// </summary>
    /// <param name="pApp">The application to check.</param>
    /// <param name="pArchiveBaseDir">The archive base directory</param>
    /// <param name="pIntegrity">The integrity object.</param>
    public static void CheckArchiveIntegrity(
      TSSDeltaApp pApp, String pArchiveBaseDir, IIntegrity pIntegrity) {
      String archFilePath = GetArchiveFilePath(pArchiveBaseDir, pApp);
      String sigPath = GetArchiveSignaturePath(pArchiveBaseDir, pApp);
      pIntegrity.CheckFile(archFilePath, sigPath);
    }

    /// <summary>
    /// Get the temporary directory, called 'Temp'. The directory is not created.
    /// </summary>
    /// <param name="pHomeDirectory">The home directory.</param>
    /// <returns>The file path where temp files should be staged.</returns>
    internal static String GetTempDirectory(String pHomeDirectory) {
      return Path.Combine(pHomeDirectory, "Temp");
    }

    /// <summary>
    /// Get the temporary file destination.
    /// If the directory does not exist, create it and all its parents.
    /// </summary>
    /// <param name="pHomeDirectory">The Delta home directory.</param>
    /// <param name="pCreateIfNotExist">If <code>true</code> create the directory
    /// if it does not exist.</param>
    /// <returns>The file path where temp files should be staged.</returns>
    internal static String GetTempDirectory(String pHomeDirectory,
      bool pCreateIfNotExist) {
      // The directory is always created, whatever pCreateIfNotExist says.
      String tempDir = GetTempDirectory(pHomeDirectory);
      EnsureDir(tempDir);
      return tempDir;
    }

    /// <summary>
    /// Given a host name and a source name,
    /// return the path of the manifest file.
    /// </summary>
    /// <param name="pBaseDirectory">The base Delta directory.</param>
    /// <param name="pHostName">The host name, e.g., "Default."</param>
    /// <param name="pSourceName">The source name, e.g. "client".</param>
    /// <returns>The file path where manifest should go if it has not
    /// been staged.</returns>
    internal static String GetManifestFilePath(String pBaseDirectory,
      String pHostName, String pSourceName) {
      String homeDir = GetHomeDirectory(
        pBaseDirectory, pHostName);
      String manifestName = GetManifestFileName(pSourceName);
      return Path.Combine(homeDir, manifestName);
    }
    /// <summary>
    /// Given a name ("client" or "server"), return the file name of the
    /// manifest file's final destination.
    /// </summary>
    /// <param name="pName"><code>client</code> or <code>server</code></param>
    /// <returns>The file name of the manifest file.</returns>
    internal static String GetManifestFileName(String pName) {
      return @"manifest_" + pName + ".xml";
    }

    /// <summary>
    /// Given a name ("client" or "server"), return the file name of the
    /// bootstrap file's final destination.
    /// </summary>
    /// <param name="pName"><code>client</code> or <code>server</code></param>
    /// <returns>The file name of the bootstrap file.</returns>
    internal static String GetBootstrapFileName(String pName) {
      return @"bootstrap_" + pName + ".py";
    }

    /// <summary>
    ///  Return the directory where archived files should go.
    /// Normally this is called 'Archives'. The directory is not created.
    /// </summary>
    /// <param name="pHomeDir">The Delta host directory.</param>
    /// <returns>The file path where archived files should be staged.</returns>
    internal static String GetArchiveBaseDirectory(String pHomeDir) {
      return Path.Combine(pHomeDir, "Archives");
    }

    /// <summary>
    /// Get the archive file destination.
    /// If the directory does not exist, create it and all its parents.
    /// </summary>
    /// <param name="pHomeDir">The Delta host directory.</param>
    /// <param name="pCreateIfNotExist">If <code>true</code> create the directory
    /// if it does not exist.</param>
    /// <returns>The file path where archived files should be staged.</returns>
    internal static String GetArchiveBaseDirectory(String pHomeDir, bool pCreateIfNotExist) {
      // The directory is always created, whatever pCreateIfNotExist says.
      String archDir = GetArchiveBaseDirectory(pHomeDir);
      EnsureDir(archDir);
      return archDir;
    }

    /// <summary>
    /// Given an application's ID (i.e. GUID) and its name,
    /// return the path in the directory at which the archived
    /// artifact is stored.
    /// </summary>
    /// <param name="pArchiveBaseDir">The Delta host directory.</param>
    /// <param name="pApp">The Delta application.</param>
    /// <returns>The file path where archived files should be filed.</returns>
    internal static String GetArchiveFilePath(String pArchiveBaseDir, TSSDeltaApp pApp) {
      // The path has the form {archive base}\{ID}\{Name}, so the application's ID and Name must
      // both be valid path parts.
      return Path.Combine(Path.Combine(pArchiveBaseDir, pApp.ID), pApp.Name);
    }

    /// <summary>
    /// Given an (unarchived) filePath, determine the signature
    /// file's path.
    /// </summary>
    /// <param name="pPathPrefix">The Delta application path prefix.</param>
    /// <returns>The file path where the signature file should be.</returns>
    internal static String GetSignatureFile(String pPathPrefix) {
      // The .sig suffix is appended to the whole path, so a directory "X" gets a sibling file
      // "X.sig".
      return pPathPrefix + @".sig";
    }

    /// <summary>
    /// Given an application get the file path to the signature file of
    /// the archived (zip) artifact.
    /// </summary>
    /// <param name="pArchiveBaseDir">The Delta host directory.</param>
    /// <param name="pApp">The Delta application.</param>
    /// <returns>The file path where archived files should be staged.</returns>
    internal static String GetArchiveSignaturePath(
      String pArchiveBaseDir, TSSDeltaApp pApp) {
      String archivePath = GetArchiveFilePath(pArchiveBaseDir, pApp);

      /// Because the unzipped directory of the Delta folder
      /// is used for the archived file, we need to calculate the
      /// signature file location in the context of the unzipped file.
      String noExtPath = Path.GetFileNameWithoutExtension(archivePath);

      return GetSignatureFile(Path.Combine(Path.GetDirectoryName(archivePath), noExtPath));
    }

    /// <summary>
    /// Get the name of the directory in which the application
    /// is unpacked.
    /// This is the application's {name}_{version}.
    /// </summary>
    /// <param name="pApp">The Delta application.</param>
    /// <returns>A string that is the name of the production directory.</returns>
    internal static String GetProductionDirectoryName(TSSDeltaApp pApp) {
      // For example, Name "app" and Version "123" give "app_123", so each version unpacks into its
      // own folder.
      return pApp.Name + "_" + pApp.Version;
    }

    /// <summary>
    /// Get the production directory.
    /// Normally this is called 'Production'. The directory is not created.
    /// </summary>
    /// <param name="pHomeDir">The Delta host directory.</param>
    /// <returns>The file path where production files should be staged.</returns>
    internal static String GetProductionBaseDirectory(String pHomeDir) {
      return Path.Combine(pHomeDir, "Production");
    }

    /// <summary>
    /// Get the production base directory.
    /// If the directory does not exist, create it and all its parents.
    /// </summary>
    /// <param name="pHomeDir">The Delta host directory.</param>
    /// <param name="pCreateIfNotExist">If <code>true</code> create the directory
    /// if it does not exist.</param>
    /// <returns>The file path of the production base directory.</returns>
    internal static String GetProductionBaseDirectory(String pHomeDir, bool pCreateIfNotExist) {
      // The directory is always created, whatever pCreateIfNotExist says.
      String prodDir = GetProductionBaseDirectory(pHomeDir);
      EnsureDir(prodDir);
      return prodDir;
    }

    /// <summary>
    /// Given an application's name and its version,
    /// return the path in the production directory at which the production
    /// version is to be unpacked.
    /// </summary>
    /// <param name="pProductionBaseDir">The production directory.</param>
    /// <param name="pApp">The Delta application.</param>
    /// <returns>The file path where production should be placed.</returns>
    internal static String GetProductionDirectory(String pProductionBaseDir,
      TSSDeltaApp pApp) {
      String appDirName = GetProductionDirectoryName(pApp);
      return Path.Combine(pProductionBaseDir, appDirName);
    }

    /// <summary>
    /// Get the signature file for the directory to which the
    /// application is unpacked.
    /// </summary>
    /// <param name="pProductionBaseDir">The production directory.</param>
    /// <param name="pApp">The Delta application.</param>
    /// <returns>The file path where signature file for the
    /// directory to which the application is unpacked.</returns>
    internal static String GetProductionSignaturePath(String pProductionBaseDir,
      TSSDeltaApp pApp) {
      return GetSignatureFile(GetProductionDirectory(pProductionBaseDir, pApp));
    }

    /// <summary>
    /// Test two Delta applications for equality.
    /// </summary>
    /// <param name="pX">The first application.</param>
    /// <param name="pY">The second application.</param>
    /// <returns>True if they are the same otherwise false.</returns>
    internal static bool Equals(TSSDeltaApp pX, TSSDeltaApp pY) {
      if ((pX == null) && (pY == null))
        return true;
      else if ((pX == null) || (pY == null))
        return false;
      else
        return
          pX.ID.Equals(pY.ID) &&
          pX.Name.Equals(pY.Name) &&
          pX.Version.Equals(pY.Version);
    }

    /// <summary>
    /// Test two lists for equality.
    /// </summary>
    /// <param name="pL1">The first list.</param>
    /// <param name="pL2">The second list.</param>
    /// <returns>True if they are tha same otherwise false.</returns>
    internal static bool Equals(List<TSSDeltaApp> pL1, List<TSSDeltaApp> pL2) {
      // The lists are compared as multisets ordered by ID, so the same items in a different order
      // are equal. Each element's comparison covers ID, Name and Version but not Path.
      if (pL1 == pL2) return true;
      if (pL1 == null || pL2 == null) return false;
      if (pL1.Count != pL2.Count) return false;
      // Sort returns new lists, so the caller's lists keep their order. Items whose IDs are equal
      // keep no defined relative order, which means lists with repeated IDs may compare unequal.
      pL1 = Sort(pL1);
      pL2 = Sort(pL2);
      for (int n = 0, ni = pL1.Count; n < ni; n++) {
        TSSDeltaApp o1 = pL1[n];
        TSSDeltaApp o2 = pL2[n];
        if (!Equals(o1, o2))
          return false;
      }
      return true;
    }

    /// <summary>
    /// Determine if a list contains an item, by ID.
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <param name="pID">The GUID.</param>
    /// <returns>True if present, false if not.</returns>
    internal static bool Contains(IEnumerable<TSSDeltaApp> pList, String pID) {
      // pID must not be null, because Equals is called on it.
      foreach (TSSDeltaApp app in pList)
        if (pID.Equals(app.ID))
          return true;

      return false;
    }

    /// <summary>
    /// Determine if a list contains an item.
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <param name="pApp">The Delta application.</param>
    /// <returns>True if present, false if not.</returns>
    internal static bool Contains(IEnumerable<TSSDeltaApp> pList, TSSDeltaApp pApp) {
      foreach (TSSDeltaApp app in pList)
        if (Equals(pApp, app))
          return true;

      return false;
    }

    /// <summary>
    /// Find a Delta application by ID.
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <param name="pID">The GUID.</param>
    /// <returns>The first item with the ID</returns>
    internal static TSSDeltaApp Find(List<TSSDeltaApp> pList, string pID) {
      // Find returns null when no item has this ID. Only the first match is returned when an ID
      // occurs more than once.
      return pList.Find(pApp => pApp.ID.Equals(pID));
    }

    /// <summary>
    /// Read a file as if it contained a list.
    /// A missing or empty file yields an empty list.
    /// </summary>
    /// <param name="pFilePath">The absolute path to the file.</param>
    /// <returns>The list of parsed objects.</returns>
    internal static List<TSSDeltaApp> Read(String pFilePath) {
      // A missing file or a zero-length file both yield an empty list instead of a deserialization
      // error.
      if (!File.Exists(pFilePath)) {
        return new List<TSSDeltaApp>();
      }

      FileInfo file = new FileInfo(pFilePath);
      if (file.Length == 0) {
        return new List<TSSDeltaApp>();
      }

      /// Create the serializer.
      using (XmlTextReader reader = new XmlTextReader(pFilePath)) {
        // A null resolver stops the reader from fetching external DTDs or entities named by the
        // file.
        reader.XmlResolver = null;
        XmlSerializer formatter = new XmlSerializer(typeof(TSSDeltaAppList));
        return ToList((TSSDeltaAppList)formatter.Deserialize(reader));
      }
    }

    /// <summary>
    /// Write a list to a file.
    /// If this list contains nothing, then delete the file instead.
    /// The file's directory is created iff the list is not empty.
    /// </summary>
    /// <param name="pFilePath">The absolute path to the file.</param>
    /// <param name="pList">The list.</param>
    internal static void Write(String pFilePath, List<TSSDeltaApp> pList) {
      // An empty list deletes the file rather than writing an empty document, which keeps it
      // consistent with Read returning an empty list for a missing file. Deleting a file that is
      // not there does not throw.
      if (pList.Count < 1) {
        File.Delete(pFilePath);
        return;
      }
      String dirName = Path.GetDirectoryName(pFilePath);
      if (!Directory.Exists(dirName))
        Directory.CreateDirectory(dirName);

      /// Create the serializer.
      using (XmlTextWriter writer = new XmlTextWriter(pFilePath, null)) {
        XmlSerializer formatter = new XmlSerializer(typeof(TSSDeltaAppList));

        TSSDeltaAppList tssAppList = ToTSSList(pList);
        formatter.Serialize(writer, tssAppList);
      }
    }

    /// <summary>
    /// Add an application to the Delta database.
    /// </summary>
    /// <param name="pList">The application database.</param>
    /// <param name="pItem">The application to add.</param>
    /// <returns>The updated list.</returns>
    internal static List<TSSDeltaApp> Add(List<TSSDeltaApp> pList, TSSDeltaApp pItem) {
      // Matching is by ID only, so an item with the same ID but a different name or version
      // replaces the existing entry. Because the list is copied first, the caller's list is never
      // modified.
      List<TSSDeltaApp> prunes = pList.FindAll(a => a.ID.Equals(pItem.ID));
      List<TSSDeltaApp> adds = new List<TSSDeltaApp>(pList);

      switch (prunes.Count) {
        /// The item is not in the list.
        case 0: adds.Add(pItem); break;
        /// The item is in the list once.
        case 1:
          TSSDeltaApp prune = prunes[0];
          adds.Remove(prune);
          adds.Add(pItem);
          break;
        /// The item is in the list more than once.
        /// This should not happen.
        default: break;
      }
      return adds;
    }

    /// <summary>
    /// Remove an application from the Delta database.
    /// </summary>
    /// <param name="pList">The application database.</param>
    /// <param name="pID">The application GUID.</param>
    /// <returns>The updated list.</returns>
    internal static List<TSSDeltaApp> Remove(List<TSSDeltaApp> pList, string pID) {
      // As in Add, matching is by ID and the caller's list is left untouched. When an ID occurs
      // more than once, nothing is removed.
      List<TSSDeltaApp> prunes = pList.FindAll(a => a.ID.Equals(pID));
      List<TSSDeltaApp> adds = new List<TSSDeltaApp>(pList);

      switch (prunes.Count) {
        /// The item is not in the list.
        case 0: break;
        /// The item is in the list once.
        case 1:
          TSSDeltaApp prune = prunes[0];
          adds.Remove(prune);
          break;
        /// The item is in the list more than once.
        /// This should not happen.
        default: break;
      }
      return adds;
    }

    /// <summary>
    /// Sort a list by (default) ID.
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <returns>The sorted list.</returns>
    internal static List<TSSDeltaApp> Sort(IEnumerable<TSSDeltaApp> pList) {
      return Sort(pList, SortBy.ID);
    }

    /// <summary>
    /// Sort a list in ascending order.
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <param name="pSortBy">The sort type.</param>
    /// <returns>The list sorted as requested.</returns>
    internal static List<TSSDeltaApp> Sort(IEnumerable<TSSDeltaApp> pList,
      SortBy pSortBy) {
      return Sort(pList, pSortBy, false);
    }

    /// <summary>
    /// Sort a list by the given sort type.
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <param name="pSortBy">The sort type.</param>
    /// <param name="pReverse">Set <code>true</code> to reverse order.</param>
    /// <returns>The sorted list.</returns>
    internal static List<TSSDeltaApp> Sort(IEnumerable<TSSDeltaApp> pList,
      SortBy pSortBy, bool pReverse) {
      IComparer<TSSDeltaApp> comp = null;

      // Any SortBy value other than ID, Name or Path leaves comp null, and List.Sort then uses the
      // default comparer, which throws for this type.
      switch (pSortBy) {
        case SortBy.ID: comp = AppIDComparer.Default; break;
        case SortBy.Name: comp = AppNameComparer.Default; break;
        case SortBy.Path: comp = AppPathComparer.Default; break;
      }

      if (pReverse)
        comp = new ReverseComparer<TSSDeltaApp>(comp);

      // Sorting works on a copy, so the input is never reordered.
      List<TSSDeltaApp> sortedList =
        new List<TSSDeltaApp>(pList);

      sortedList.Sort(comp);

      return sortedList;
    }

    /// <summary>
    /// Sort a list of service descriptors by (default) ID.
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <returns>The sorted list.</returns>
    internal static List<IAppAndEngine> Sort(IEnumerable<IAppAndEngine> pList) {
      return Sort(pList, false);
    }

    /// <summary>
    /// Sort a list of service descriptors by (default) ID.
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <param name="pReverse">Set <code>true</code> to reverse order.</param>
    /// <returns>The sorted list.</returns>
    internal static List<IAppAndEngine> Sort(IEnumerable<IAppAndEngine> pList, bool pReverse) {
      List<IAppAndEngine> sortedList =
        new List<IAppAndEngine>(pList);

      sortedList.Sort(pReverse ?
        AppAndEngineIDComparer.DefaultReverse :
        AppAndEngineIDComparer.Default);

      return sortedList;
    }

    /// <summary>
    /// Union of two sets of Delta applications.
    /// </summary>
    /// <param name="pL1">The first list.</param>
    /// <param name="pL2">The second list.</param>
    /// <returns>A list containing all items in pL1 as well as the items in pL2
    /// that are missing from pL1 or have newer versions.</returns>
    internal static List<TSSDeltaApp> Union(IEnumerable<TSSDeltaApp> pL1, IEnumerable<TSSDeltaApp> pL2) {
      List<TSSDeltaApp> subList;
      return Union(pL1, pL2, out subList);
    }

    /// <summary>
    /// Union of two sets of Delta applications.
    /// </summary>
    /// <param name="pL1">The first list.</param>
    /// <param name="pL2">The second list.</param>
    /// <param name="pDuplicates">A list containing only the items that are
    /// present in both lists that have the same version.
    /// It is possible that the applications in this list are <em>not</em>
    /// byte-for-byte identical, but this method makes no determination.</param>
    /// <returns>A list containing all items in pL1 as well as the items in pL2
    /// that have newer versions than those in pL1.  In cases where the
    /// items have the same version, the one in pL1 is kept.</returns>
    internal static List<TSSDeltaApp> Union(IEnumerable<TSSDeltaApp> pL1,
      IEnumerable<TSSDeltaApp> pL2, out List<TSSDeltaApp> pDuplicates) {
      List<TSSDeltaApp> sumList = new List<TSSDeltaApp>(pL1);
      pDuplicates = new List<TSSDeltaApp>();

      foreach (TSSDeltaApp appRHS in pL2) {
        TSSDeltaApp duplicate = Find(sumList, appRHS.ID);
        TSSDeltaApp best = appRHS;
        if (null != duplicate) {
          // Here ver1 belongs to the incoming item from pL2 and ver2 to the one already in the
          // result. The pL2 item wins only when it is strictly newer, so on a tie the earlier item
          // is kept and also recorded as a duplicate.
          long ver1 = GetVersionAsLong(appRHS);
          long ver2 = GetVersionAsLong(duplicate);
          best = ver1 > ver2 ? appRHS : duplicate;
          if (ver1 == ver2)
            pDuplicates.Add(best);
        }
        // Add replaces the single entry with the same ID by best. If the ID already appears more
        // than once, Add leaves the list unchanged and best is silently not added.
        sumList = Add(sumList, best);
      }

      return sumList;
    }

    /// <summary>
    /// Subtract one Delta application list from another.
    /// </summary>
    /// <param name="pL1">The first list.</param>
    /// <param name="pL2">The second list.</param>
    /// <returns>A list containing only the items that are not
    /// present in pL2.</returns>
    internal static List<TSSDeltaApp> Subtract(IEnumerable<TSSDeltaApp> pL1, IEnumerable<TSSDeltaApp> pL2) {
      List<TSSDeltaApp> subList = new List<TSSDeltaApp>(pL1);

      /// For each item in L2, remove it from the result if present.
      foreach (TSSDeltaApp appRHS in pL2)
        if (Contains(subList, appRHS.ID))
          subList = Remove(subList, appRHS.ID);

      return subList;
    }

    /// <summary>
    /// Convert to TSS Delta List
    /// </summary>
    /// <param name="pList">The list.</param>
    /// <returns>A TSSDeltaAppList.</returns>
    internal static TSSDeltaAppList ToTSSList(List<TSSDeltaApp> pList) {
      return new TSSDeltaAppList() { TSSDeltaApp = pList.ToArray() };
    }

    /// <summary>
    /// Convert a dictionary into a list of services.
    /// </summary>
    /// <param name="pMap">A map from application ID to service.</param>
    /// <returns>A list of all the services.</returns>
    internal static List<IAppAndEngine> ToList(IDictionary<String, IAppAndEngine> pMap) {
      List<IAppAndEngine> list =
        new List<IAppAndEngine>(pMap.Count);
      foreach (IAppAndEngine service in pMap.Values)
        list.Add(service);
      return list;
    }

    /// <summary>
    /// Convert a dictionary into a list of applications.
    /// </summary>
    /// <param name="pMap">A map from application ID to service.</param>
    /// <returns>A list of all the applications in the services.</returns>
    internal static List<TSSDeltaApp> ToAppList(IDictionary<String, IAppAndEngine> pMap) {
      return ToAppList(pMap, null);
    }

    /// <summary>
    /// Convert a dictionary into a list of applications.
    /// </summary>
    /// <param name="pMap">A map from application ID to service.</param>
    /// <param name="pSort">If set, set to <c>true</c> to sort by ID;
    /// otherwise sort in reverse order by ID</param>
    /// <returns>A list of all the applications in the service descriptors.</returns>
    internal static List<TSSDeltaApp> ToAppList(IDictionary<String, IAppAndEngine> pMap, bool? pSort) {
      List<TSSDeltaApp> list =
        new List<TSSDeltaApp>(pMap.Count);
      foreach (IAppAndEngine service in pMap.Values)
        list.Add(service.Application);
      // A null pSort means no sorting and the dictionary's order is kept. True sorts ascending by
      // ID and false sorts descending.
      if (pSort.HasValue)
        list = Sort(list, SortBy.ID, !pSort.Value);
      return list;
    }

    /// <summary>
    /// Convert to a list.
    /// </summary>
    /// <param name="pTSSList">The TSS Delta list.</param>
    /// <returns>A List.</returns>
    internal static List<TSSDeltaApp> ToList(TSSDeltaAppList pTSSList) {
      // A missing list or array becomes an empty list, so callers never receive null.
      if ((pTSSList == null) || (pTSSList.TSSDeltaApp == null))
        return new List<TSSDeltaApp>(0);

      return new List<TSSDeltaApp>(pTSSList.TSSDeltaApp);
    }

    /// <summary>
    /// Produce a TSSDeltaApp suitable for inclusion in a list.
    /// </summary>
    /// <param name="pName">The app name</param>
    /// <param name="pID">The app URI (GUID)</param>
    /// <param name="pPath">The app absolute base path</param>
    /// <param name="pVersion">The app version string</param>
    /// <returns>A TSSDeltaApp object.</returns>
    internal static TSSDeltaApp CreateDeltaApplication(String pName,
      String pID, String pPath, String pVersion) {
      return new TSSDeltaApp() {
        Name    = pName,
        ID      = pID,
        Path    = pPath,
        Version = pVersion
      };
    }

    /// <summary>
    /// Clone an existing application.
    /// </summary>
    /// <param name="pApp">The application to clone.</param>
    /// <returns>The cloned application.</returns>
    internal static TSSDeltaApp Clone(TSSDeltaApp pApp) {
      return
        CreateDeltaApplication(pApp.Name, pApp.ID, pApp.Path, pApp.Version);
    }

    /// <summary>
    /// Print the contents of a list of application with a header.
    /// </summary>
    /// <param name="pLabel">The header, if any.</param>
    /// <param name="pList">The list.</param>
    /// <returns>A string containing the formatted list.</returns>
    internal static String PrintContents(String pLabel, IList<TSSDeltaApp> pList) {
      StringBuilder builder = new StringBuilder();
      if (pList.Count < 1) {
        builder.Append(pLabel + ": " + @"empty.");
      }
      else {
        builder.AppendLine(pLabel + ": " + pList.Count + " item(s).");
        int n = 0;
        int len = pList.Count;
        foreach (TSSDeltaApp app in pList) {
          // Entries are numbered from 1, and the last line has no trailing newline.
          builder.AppendLine(String.Format("{0}. {1}",++n, app.Path));
          builder.AppendLine("   " + "Name:    " + app.Name);
          builder.AppendLine("   " + "  ID:    " + app.ID);
          String s = "   " + "Version: " + app.Version;
          if (n == len) {
            builder.Append(s);
          }
          else {
            builder.AppendLine(s);
          }
        }
      }
      return builder.ToString();
    }

    /// <summary>
    /// Print the contents of a list of strings with a header.
    /// </summary>
    /// <param name="pLabel">The header, if any.</param>
    /// <param name="pList">The list.</param>
    /// <returns>A string containing the formatted list.</returns>
    internal static String PrintContents(String pLabel, IList<String> pList) {
      StringBuilder builder = new StringBuilder();
      if (pList.Count < 1) {
        builder.Append(pLabel + ": " + @"empty.");
      }
      else {
        builder.AppendLine(pLabel + ": " + pList.Count + " item(s).");
        int n = 0;
        int len = pList.Count;
        foreach (string item in pList) {
          // Entries are numbered from 1, and the last line has no trailing newline.
          String s = String.Format("{0}. {1}", ++n, item);
          if (n == len) {
            builder.Append(s);
          }
          else {
            builder.AppendLine(s);
          }
        }
      }
      return builder.ToString();
    }

    /// <summary>
    /// Create the directory if it does not exist.
    /// </summary>
    /// <param name="pDir">The directory to create if not exist.</param>
    internal static void EnsureDir(String pDir){
      if (!Directory.Exists(pDir))
        Directory.CreateDirectory(pDir);
    }

    /// <summary>
    /// Try to read an environment variable and return it if valid, or
    /// null if not.
    /// </summary>
    /// <params name="pEnvVar">The environment variable.</params>
    /// <returns>The value for the environment variable.</returns>
    internal static String GetFromEnvVar(String pEnvVar) {
      String value = Environment.GetEnvironmentVariable(pEnvVar);
      // An unset or empty variable counts as absent, so the caller falls through to the next
      // source. A value made only of spaces is trimmed to an empty string, and that empty string
      // is returned rather than null.
      if ((value == null) || (String.Empty.Equals(value))) {
        return null;
      }

      value = value.Trim();
      value = SubstituteEnvironmentalVariables(value);

      return value;
    }

    /// <summary>
    /// Try to read an entry from the local machine and return it if valid, or
    /// null if not.
    /// </summary>
    /// <params name="pSubkey">The path to the subkey below HKLM.</params>
    /// <params name="pName">The value name.</params>
    /// <returns>The value of the registry entry.</returns>
    internal static String GetFromRegistry(String pSubkey, String pName) {
      return GetFromRegistry(Registry.LocalMachine, pSubkey, pName);
    }

    /// <summary>
    /// Try to read an entry from the given hive and return it if valid, or
    /// null if not.
    /// </summary>
    /// <params name="pHive">The hive key, eg. <c>Registry.LocalMachine</c>.</params>
    /// <params name="pSubkey">The path to the subkey below the hive.</params>
    /// <params name="pName">The value name.</params>
    /// <returns>The value of the registry entry.</returns>
    internal static String GetFromRegistry(RegistryKey pHive, String pSubkey, String pName) {
      String value;
      // OpenSubKey opens the key read-only. The cast throws InvalidCastException if the value is
      // stored as a non-string type.
      using (RegistryKey localKey = pHive.OpenSubKey(pSubkey)) {
        if (localKey == null) {
          return null;
        }

        // The string value is read as stored and then expanded by SubstituteEnvironmentalVariables
        // rather than by the registry API.
        value = (String)localKey.GetValue(pName);
        if (value == null) {
          return null;
        }
      }
      value = SubstituteEnvironmentalVariables(value);

      return value;
    }

    /// <summary>
    /// Substitute environmental variables in a string and return a new one.
    /// The variable name is delimited with '%'.
    /// </summary>
    /// <param name="pSource">The string with environmental variables.</param>
    /// <returns>The new string with substitutions made.</returns>
    internal static string SubstituteEnvironmentalVariables(string pSource) {
      if ((pSource == null) || String.Empty.Equals(pSource)) {
        return pSource;
      }

      // This matches a run of one or more non-'%' characters between two '%' signs, such as
      // "%LANLABEX_HOME%". An empty pair "%%" is not matched.
      Regex envVarPattern = new Regex(@"[%][^%]+[%]");
      MatchCollection mc = envVarPattern.Matches(pSource);
      // Matches never returns null; when nothing matches, the loop simply runs zero times.
      if (mc == null) {
        return pSource;
      }

      string value = pSource;
      IDictionary envVars = CreateEnvVarDict();
      foreach (Match m in mc) {
        string envVarToken = m.Value;
        // Lookup ignores case because every key in the dictionary is upper-cased. A name that is
        // not found leaves the %...% text in place.
        string varName = envVarToken.Trim(sTrimChars).ToUpper();
        string repl = envVars[varName] as string;

        if (repl != null) {
          // Replace swaps every occurrence of the token, so a name that appears twice is resolved
          // in one step and the second match finds nothing left to change.
          value = value.Replace(envVarToken, repl);
        }
      }
      return value;
    }

    /// <summary>
    /// Create an environment variable dictionary, including all
    /// case normalized environment variables, plus these two:
    /// MYDOCUMENTS and LOCALAPPDATA.
    /// </summary>
    /// <returns>A dictionary containing environment variables.</returns>
    internal static IDictionary CreateEnvVarDict() {
      IDictionary origEnvDict = Environment.GetEnvironmentVariables();
      Hashtable customEnvVars = new Hashtable();
      customEnvVars["MYDOCUMENTS"] =
        Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      customEnvVars["LOCALAPPDATA"] =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      // The two custom names are added to the environment dictionary only when no variable with
      // the same name in any casing already exists. This means a real environment variable always
      // wins over the folder path computed here.
      EnsureEnvVarsIgnoreCase(origEnvDict, customEnvVars);

      Hashtable envVarDict = new Hashtable(origEnvDict.Count);
      // Names that differ only in case collapse into one upper-case key, and whichever is
      // enumerated last wins.
      foreach (String varName in origEnvDict.Keys) {
        envVarDict[varName.ToUpper()] = origEnvDict[varName];
      }
      return envVarDict;
    }

    /// <summary>
    /// Prefer those entries that come before those that come after, regardless
    /// of case.  For instance, check to see if "LOCALAPPDATA" is in <c>envVars</c>,
    /// but set to something else, such as "LocalAppData".  In that case leave
    /// <c>localappdata</c> set to the current setting.  Otherwise, (i.e. if <c>
    /// localappdata</c> is not set) map <c>localappdata</c>'s value.
    /// </summary>
    /// <params name="envVars">The environment variables.</params>
    /// <params name="ensureEnvVars">The environment variables</params>
    internal static void EnsureEnvVarsIgnoreCase(IDictionary envVars, IDictionary ensureEnvVars) {
      // Entries are copied first so that colliding names can be removed without changing the
      // collection being iterated.
      Hashtable newEntries = new Hashtable(ensureEnvVars);
      foreach (String envName in ensureEnvVars.Keys) {
        foreach (String curName in envVars.Keys) {
          /// A collision occurred, with different casing.
          /// Do _not_ over-write the existing value in this case.
          if (curName.ToLower() == envName.ToLower()) {
            newEntries.Remove(envName);
          }
        }
      }

      foreach (String newEnv in newEntries.Keys) {
        envVars[newEnv] = newEntries[newEnv];
      }
    }

    /// <summary>
    /// Decode a file's creation time as a Java milliseconds long,
    /// return it as a string.
    /// </summary>
    /// <param name="pFilepath">The file path.</param>
    /// <returns>The Java milliseconds long as a string.</returns>
    internal static String DecodeVersion(String pFilepath) {
      // The returned string is the file's creation time in epoch milliseconds, which is the same
      // form that EncodeVersion parses and GetVersionAsLong compares.
      return MicrosoftTimeToJavaTime(File.GetCreationTime(pFilepath)).ToString();
    }

    /// <summary>
    /// Encode Java milliseconds supplied as a string into a file's
    /// creation time.
    /// </summary>
    /// <param name="pFilePath">The file path.</param>
    /// <param name="pVersion">The version as Java milliseconds.</param>
    internal static void EncodeVersion(String pFilePath, String pVersion) {
      // long.Parse throws on a null or non-numeric version, so only numeric version strings can be
      // stored in a file's creation time.
      DateTime msTime = JavaTimeToMicrosoftTime(long.Parse(pVersion));
      File.SetCreationTime(pFilePath, msTime);
    }

    /// <summary>
    /// Get the version of the Delta application parsed as a long integer.
    /// </summary>
    /// <param name="pApp">The Delta applcation.</param>
    /// <returns>A long integer representing the string
    /// in the application's version field, or 0 if it can not be parsed.</returns>
    private static long GetVersionAsLong(TSSDeltaApp pApp) {
      String verString = pApp.Version;
      long ver = 0;
      // Any version that cannot be parsed, including a null one, counts as 0, so in Union it loses
      // to every parseable positive version.
      try {
        ver = long.Parse(verString);
      }
      catch (Exception) {
      }
      return ver;
    }

    /// <summary>
    /// Converts a Java milliseconds-form date(ie, time since 1970) to a .NET-
    ///  compatible DateTime object.
    /// </summary>
    /// <param name="pJavaMilliSecs">The Java date.</param>
    /// <returns>An equivalent DateTime object.</returns>
    internal static DateTime JavaTimeToMicrosoftTime(long pJavaMilliSecs) {
      // Java time counts milliseconds from 1970 and a tick is 100 ns, so each millisecond is 10000
      // ticks; for example 1000 ms adds 10,000,000 ticks to the 1970 epoch's tick count. The
      // result is treated as UTC and then shifted to local time, so it mirrors
      // MicrosoftTimeToJavaTime.
      long ticks   = (pJavaMilliSecs * 10000) + JAVA_BIRTH.Ticks;
      DateTime msTime = new DateTime(ticks);
      msTime = msTime.ToLocalTime();
      return msTime;
    }

    /// <summary>
    /// Convert a .NET DateTime into time since 1970 as an integer.
    /// </summary>
    /// <param name="pMsTime">pMsTime The expiration .NET date.</param>
    /// <returns>Time since 1970 as an integer.</returns>
    internal static long MicrosoftTimeToJavaTime(DateTime pMsTime) {
      // The time is converted to UTC first so the result is independent of the local zone.
      // Dividing the tick difference by 10000 truncates toward zero, dropping any sub-millisecond
      // part; one second after the epoch gives 10,000,000 / 10000 = 1000.
      pMsTime = pMsTime.ToUniversalTime();
      return (pMsTime.Ticks - JAVA_BIRTH.Ticks) / 10000;
    }

    /// <summary>
    /// Birth of Java.
    /// </summary>
    protected static readonly DateTime JAVA_BIRTH = new DateTime(1970, 1, 1);

    /// <summary>
    /// Characters to trim in Windows path names.
    /// </summary>
    protected static readonly char[] sTrimChars = new char[] { '%' };

    /// <summary>
    /// A simple Unzip utility, given a Zip filename and an unzipping
    /// destination.
    /// </summary>
    ///
    /// <param name="pFile">The Zip-formatted archive file.</param>
    /// <param name="pFolder">The output folder.</param>
    ///
    public static void EasyUnzip(String pFile, String pFolder) {
      ICSharpCode.SharpZipLib.Zip.FastZip zipobj = new ICSharpCode.SharpZipLib.Zip.FastZip();
      // An empty filter extracts every entry in the archive.
      zipobj.ExtractZip(pFile, pFolder, "");
    }

    /// <summary>
    /// Dynamically invoke a delegate.
    /// </summary>
    /// <param name="pInvoker">The invoker object.</param>
    /// <param name="pDel">The delegate.</param>
    /// <param name="pArgs">The parameters to the delegate.</param>
    /// <returns>Whatever the invocation returns, normally void.</returns>
    internal static Object DoInvoke(ISynchronizeInvoke pInvoker, Delegate pDel, params Object[] pArgs) {
      // A call from a thread other than the invoker's is marshalled onto the invoker's thread and
      // blocks until it finishes. Otherwise, or when there is no invoker, the delegate runs on the
      // current thread.
      if (pInvoker != null && pInvoker.InvokeRequired)
        return pInvoker.Invoke(pDel, pArgs);

      return pDel.DynamicInvoke(pArgs);
    }
  }
}

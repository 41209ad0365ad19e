using System;
using System.Windows.Forms;
using talvivia.delta4n.deployer;
using talvivia.delta4n.transfer;
using talvivia.delta4n.utils;
using talvivia.delta4n.Properties;
using talvivia.delta4n.factory;
using System.IO;
using System.ComponentModel;
using log4net;

namespace talvivia.delta4n {
  /// <summary>
  /// Construct a new {@link IDeltaMap} object holding the Delta services.
  /// The returned map gives access to Delta's deployment ({@link IDeployer})
  /// and transfer ({@link ITransfer}) services.
  /// </summary>
  public class DeltaFactory {

    /// <summary>
    /// factory method for Delta instance. Must supply parameters below:
    /// <example>
    /// IDeltaMap delta = DeltaFactory.CreateDelta(
    /// pBaseDirectory,
    /// pHostName,
    /// pConfig,
    /// pLogConfigFilePath,
    /// pHost,
    /// pInitDelegate);
    /// </example>
    /// </summary>
    /// <returns>
    /// a map containing, among others, IDeployer and ITransfer instances
    /// </returns>
    public static IDeltaMap CreateDelta(string pBaseDirectory,
      String pHostName,
      IConfig pConfig,
      String pLogConfigFilePath,
      IHost pHost,
      InitDelegate pInitDelegate) {

      // The control belongs to the calling thread, so that thread must run a message loop for
      // marshalled calls to be delivered.
      Control c = new Control();
      c.CreateControl();
      // Reading Handle forces the window handle to exist; without a handle the control cannot
      // marshal Invoke calls.
      IntPtr handle = c.Handle; // Force handle creation

      return CreateDelta(pBaseDirectory, pHostName, pConfig, pLogConfigFilePath, pHost, c, pInitDelegate);
    }

    /// <summary>
    /// factory method for Delta instance.
    /// </summary>
    /// <param name="pBaseDirectory">file path to common app data directory</param>
    /// <param name="pHostName">name of hosting container</param>
    /// <param name="pConfig">user specified parameters</param>
    /// <param name="pLogConfigFilePath">path to .xml log4net config</param>
    /// <param name="pSynchronizer">to invokes methods on background thread</param>
    /// <param name="pInitDelegate">for initializing globals</param>
    public static IDeltaMap CreateDelta(string pBaseDirectory,
      String pHostName,
      IConfig pConfig,
      String pLogConfigFilePath,
      IHost pHost,
      ISynchronizeInvoke pSynchronizer,
      InitDelegate pInitDelegate) {

      // Host-name overload: no completion handlers are attached and the polling transfer is
      // chosen.
      return CreateDelta(pBaseDirectory, pHostName, pConfig, pLogConfigFilePath, pHost, pSynchronizer, pInitDelegate, null, null, true);
    }


    /// <summary>
    /// factory method for RMS Client Delta instance. Must supply parameters below:
    /// <example>
    /// IDeltaMap delta = DeltaFactory.CreateRMSClientDelta(
    /// pBaseDirectory,
    /// pConfig,
    /// pLogConfigFilePath,
    /// pHost,
    /// pSynchronizer,
    /// pInitDelegate,
    /// pUpdateCompleteHandler,
    /// pSyncCompleteHandler);
    /// </example>
    /// </summary>
    /// <returns>
    /// a map containing, among others, IDeployer and ITransfer instances
    /// </returns>
    public static IDeltaMap CreateRMSClientDelta(string pBaseDirectory,
      IConfig pConfig,
      String pLogConfigFilePath,
      IHost pHost,
      ISynchronizeInvoke pSynchronizer,
      InitDelegate pInitDelegate,
      EventHandler<UpdateCompleteEventArgs> pUpdateCompleteHandler,
      EventHandler<SyncCompleteEventArgs> pSyncCompleteHandler) {

      // A non-polling Transfer is chosen here, and the host name is fixed to the RMS client name.
      return CreateDelta(pBaseDirectory,
        Common.RMS_CLIENT_NAME,
        pConfig,
        pLogConfigFilePath,
        pHost,
        pSynchronizer,
        pInitDelegate,
        pUpdateCompleteHandler,
        pSyncCompleteHandler,
        false);
    }

    private static IDeltaMap CreateDelta(string pBaseDirectory,
      String pHostName,
      IConfig pConfig,
      String pLogConfigFilePath,
      IHost pHost,
      ISynchronizeInvoke pSynchronizer,
      InitDelegate pInitDelegate,
      EventHandler<UpdateCompleteEventArgs> pUpdateCompleteHandler,
      EventHandler<SyncCompleteEventArgs> pSyncCompleteHandler,
      bool pPollingTransfer) {

      // All services marshal their callbacks through this synchronizer, so it must exist and be
      // owned by the calling thread.
      if(pSynchronizer == null)
        throw new ArgumentNullException("pSynchronizer");
      if(pSynchronizer.InvokeRequired)
        throw new ArgumentException("Delta created on a different thread than given synchronizer", "pSynchronizer");

      DeltaMap map = new DeltaMap();
      map.Add(Common.KEY_BASE_DIR, pBaseDirectory);
      map.Add(Common.KEY_HOST_NAME, pHostName);
      // Stored under the key typeof(IConfig).FullName, so it is later read with Get<IConfig>().
      map.Add(pConfig);

      // Setup logger
      ILog[] loggers = CreateLogger(pLogConfigFilePath, pBaseDirectory, pHostName);
      ILog logger = null;
      ILog guestLogger = null;
      // CreateLogger throws, with the cause, when setup fails.
      if(loggers.Length > 1) {
        logger = loggers[0];
        guestLogger = loggers[1];
      }
      // Stored under typeof(ILog).FullName; the value stays null unless both loggers were
      // returned.
      map.Add(logger);

      // Calculate and create required directories
      String homeDir = Common.GetHomeDirectory(pBaseDirectory, pHostName, true);
      map.Add(Common.KEY_HOME_DIR, homeDir);
      String archBaseDir = Common.GetArchiveBaseDirectory(homeDir, true);
      map.Add(Common.KEY_ARCH_DIR, archBaseDir);
      String prodBaseDir = Common.GetProductionBaseDirectory(homeDir, true);
      map.Add(Common.KEY_PROD_DIR, prodBaseDir);
      String tempDir = Common.GetTempDirectory(homeDir, true);
      map.Add(Common.KEY_TEMP_DIR, tempDir);

      // Startup banner for logs
      String banner = GetStartupBanner();
      logger.Info(banner);

      IUpdateTrigger timer = new UpdateTimer(logger);
      // Two triggers: a timer and a watcher on manifest files in the home directory; both are
      // handed to the deployer.
      IUpdateTrigger watcher = new ManifestWatcher(homeDir, Deployer.MANIFEST_FILE_PATTERN, logger);

      // One Integrity instance is shared by the transfer and the updater, so both verify releases
      // the same way.
      IIntegrity integrity = new Integrity();
      ITransfer transfer = pPollingTransfer ?
        new PollingTransfer(pBaseDirectory,
        pHostName, archBaseDir, prodBaseDir, tempDir, pConfig, pSynchronizer, integrity, logger)
        : new Transfer(pBaseDirectory,
        pHostName, archBaseDir, prodBaseDir, tempDir, pConfig, pSynchronizer, integrity, logger);

      // Handlers are attached before the services go into the map, so no event is raised before a
      // subscriber exists.
      if(pSyncCompleteHandler != null)
        transfer.SyncComplete += pSyncCompleteHandler;

      IDeployer deployer = new Deployer(
        pHostName,
        pBaseDirectory,
        new IUpdateTrigger[] { timer, watcher },
        new Updater(integrity, logger),
        new DefaultPythonEngineFactory(pHost, pInitDelegate, logger, guestLogger, pSynchronizer),
        pConfig,
        logger);

      if(pUpdateCompleteHandler != null)
        deployer.UpdateComplete += pUpdateCompleteHandler;

      map.Add(deployer);
      map.Add(transfer);

      // Return objects created
      return map;
    }

    /// <summary>
    /// Returns [host, guest]; when the setup fails, throws an exception that holds the cause.
    /// </summary>
    internal static ILog[] CreateLogger(string pLogConfigFilePath, string pBaseDirectory, string pTargetApplicationName) {

      try {
        // if log4net config not present then create from defaults
        if(!File.Exists(pLogConfigFilePath)) {
          // A default log4net config is written from resources only when the file is absent, so a
          // user-edited file is kept.
          Directory.CreateDirectory(Path.GetDirectoryName(pLogConfigFilePath));
          File.WriteAllText(pLogConfigFilePath, Resources.delta_log4net);
        }

        // Initialize Log4Net from specified XML config
        ConfigureLog4Net(pLogConfigFilePath);

        // Set home directory and activate options for Delta's file based log appender
        log4net.Appender.IAppender[] appenders = LogManager.GetRepository().GetAppenders();
        foreach(log4net.Appender.IAppender appender in appenders) {
          // Look for the rolling file appender
          if(appender is log4net.Appender.RollingFileAppender) {
            // and set path to log to point under the Delta Home directory
            log4net.Appender.RollingFileAppender fileAppender = ((log4net.Appender.RollingFileAppender) appender);
            // Only appenders with the known host or guest names are redirected, so their files
            // land in the home directory and not in the paths from the XML.
            if(Common.HOST_LOG_APPENDER_NAME.Equals(fileAppender.Name)) {
              // This call omits the create flag, so the folder may not exist yet when the appender
              // opens its file.
              String logFile = Path.Combine(
                Common.GetHomeDirectory(pBaseDirectory, pTargetApplicationName), Common.HOST_LOG_FILE_NAME);
              fileAppender.File = logFile;
              // Setting File alone is not enough; ActivateOptions reopens the stream at the new
              // path.
              fileAppender.ActivateOptions(); // causes log4net to reinitialize write stream to log file
            }
            else if(Common.GUEST_LOG_APPENDER_NAME.Equals(fileAppender.Name)) {
              String logFile = Path.Combine(
                Common.GetHomeDirectory(pBaseDirectory, pTargetApplicationName), Common.GUEST_LOG_FILE_NAME);
              fileAppender.File = logFile;
              fileAppender.ActivateOptions(); // causes log4net to reinitialize write stream to log file
            }
          }
        }

        return new ILog[]{LogManager.GetLogger("DeltaHostLogger"), LogManager.GetLogger("DeltaGuestLogger")};

      }
      catch(Exception e) {
        throw new Exception("Failed to set up logging from " + pLogConfigFilePath, e);
      }
    }

    // Relay logging configuration to Log4Net
    internal static void ConfigureLog4Net(String pLogConfigFilePath) {
      // ConfigureAndWatch reloads the configuration when the file changes, and that reload resets
      // the File paths set above.
      log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(pLogConfigFilePath));
    }

    // Print banner demarcating program starts
    internal static string GetStartupBanner() {
      // All white-space between START and END must be spaces
      return "\n"
      + "\n################################################################################"
      + "\n                                    START"
      + "\n################################################################################"
      + "\n";
    }

    // Change the log level on the standard log4net xml file:
    private static void ForceLoggingLevel(string pLogConfigFilePath, string pLevel) {
      string fileText = File.ReadAllText(pLogConfigFilePath);
      // Only the exact quoted token "INFO" is replaced, so other levels already in the file stay
      // as they are.
      fileText = fileText.Replace("\"INFO\"", "\"" + pLevel + "\"");
      File.WriteAllText(pLogConfigFilePath, fileText);
    }
  }
}//EOF

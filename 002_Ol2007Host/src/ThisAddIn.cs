namespace Ol2007Host
{
    using System;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using Microsoft.Office.Tools.Ribbon;
    using System.Security.Permissions;
    using Microsoft.Office.Tools.Outlook;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using Office = Microsoft.Office.Core;
    using IronPython.Modules;
    using talvivia.schema.delta;
    using log4net;
    using talvivia.delta4n;
    using talvivia.delta4n.env;
    using talvivia.delta4n.utils;
    using System.IO;
    using System.Windows.Forms;
    using IronPython.Hosting;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Ol2007Utils;
    
    
    [StartupObject(0)]
    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
	public sealed partial class ThisAddIn : IHost
    {
		private static readonly string HOST_NAME = "ol2007";

		private IDeltaMap mDelta;
		private BootstrapLog mLog;
		private Ribbon ribbon;
		private bool mTransferEnabled;

		protected override Object RequestService(Guid pServiceGuid)
		{
			BootstrapLog log = GetLogger();
		
			try
			{
				if (log != null) log.Log("Top of RequestService(): guid=" + pServiceGuid);
				
				if (pServiceGuid == typeof(Office.IRibbonExtensibility).GUID)
				{
					if (ribbon == null)
					{
						ribbon = new Ribbon();
					}			
				
					if (log != null) log.Log("Created ribbon and returning it");
					return ribbon;
				}
				else
				{
					if (log != null) log.Log("Did not create ribbon");
				}
			}
			catch (Exception ex)
			{
				if (log != null) log.Log(ex.ToString());
			}
			
			return base.RequestService(pServiceGuid);
		}
		
		public IDeltaMap Delta
		{
			get { return mDelta; }
		}

		private void ThisAddIn_Startup(System.Object sender, System.EventArgs e)
        {
			BootstrapLog log = GetLogger();
			
			try
			{
		        if (log != null) log.Log("Start up");
		        
				// Create and initialize Delta
				string lLogConfigPath = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalviVia"), "Delta"), HOST_NAME);
				string sDeployPath = Common.GetBaseDirectory(true);
				string lConfigDir = Common.GetConfigDirectory(true);

				IConfig lConfig = new ServerAddressConfig(lConfigDir);
				lConfig.ConfigUI = new ConfigQuery(lConfigDir);
				mDelta = DeltaFactory.CreateDelta(sDeployPath, HOST_NAME, lConfig, lLogConfigPath, this, Init);
				
				Version version = Assembly.GetExecutingAssembly().GetName().Version;
				lConfig.Refresh();
				mDelta.Get<ILog>().Info(String.Format("Outlook 2007/2010 Host v{0}.{1}.{2} Startup. Connecting to '{3}'.", version.Major, version.Minor, version.Build, lConfig.ServerAddress));

				if (EnableTransfer())
				{
					// The deployer will be stopped until after transfer is synced up.
					EventHandler<UpdateCompleteEventArgs> lDeployHandler = new EventHandler<UpdateCompleteEventArgs>(FirstUpdateCompleteHandler);
					mDelta.Get<IDeployer>().UpdateComplete += lDeployHandler;
					mDelta.Get<ITransfer>().Start();
					mDelta.Get<ITransfer>().Sync();
					mTransferEnabled = true;
				}
				else
				{
					mDelta.Get<ILog>().Info("Transfer is disabled");
				}
				
				mDelta.Get<IDeployer>().Start();
				
				if (log != null) log.Log("End of start up");
			}
			catch (Exception ex)
			{
				if (log != null) log.Log(ex.ToString());
			}
		}
			
		private void FirstUpdateCompleteHandler(object sender, UpdateCompleteEventArgs args)
		{
			mDelta.Get<IDeployer>().UpdateComplete -= FirstUpdateCompleteHandler;			
		}
		
        private void ThisAddIn_Shutdown(System.Object sender, System.EventArgs e)
        {
			try
			{
				if (mTransferEnabled)
				{
					ITransfer lTransfer = mDelta.Get<ITransfer>();
					if (lTransfer != null)
					{
						lTransfer.Stop();
					}
				}
				
				IDeployer lDeployer = mDelta.Get<IDeployer>();
				if (lDeployer != null)
				{
					lDeployer.Stop();
				}
			}
			catch(Exception ex)
			{
				HandleStartupError(ex);
			}
        }

		private BootstrapLog GetLogger()
		{
			try
			{
				if (mLog == null)
				{
					string logPath = Path.Combine(Common.GetHomeDirectory(Common.GetBaseDirectory(true), HOST_NAME, true), "startup.log");
					mLog = new BootstrapLog(logPath);
				}
				
				return mLog;
			}
			catch (Exception ex)
			{
				HandleStartupError(ex);
			}
			
			return null;
		}

		private bool EnableTransfer()
		{
			try
			{
				string SubKeyName = "SOFTWARE\\TalviVia\\Ol2007Host";		
				using (Microsoft.Win32.RegistryKey lKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(SubKeyName))
				{
					if (lKey != null)
					{
						int lTransEnabled = (int) lKey.GetValue("EnableTransfer", 1);
						if (lTransEnabled == 0)
							return false;
					}
				}
			}
			catch (Exception)
			{
			}
			
			return true;
		}

	    private static void Init(ClrModule pClr, PythonEngine pEngine, TSSDeltaApp pApp, ILog pLogger)
	    {
	    	pClr.AddReference("Microsoft.Office.Interop.Outlook");
	    }
	    
	    private static string GetDevBaseDirectory()
	    {
    		return Path.Combine(Path.Combine(Common.GetAssemblyCodeBase(), @"..\.."), "Dev");
	    }
	    
	    /// <summary>
	    /// Write a manifest file that points to a TSSDeltaApp.
	    /// </summary>
	    private static void PreProcessManifestFile()
	    {
    		string lDeployDir = Path.Combine(Path.Combine(Common.GetAssemblyCodeBase(), @"..\.."), @"Dev\Outlook");
    		string lManifestName = Path.Combine(lDeployDir, "_manifest.xml");
    		
    		string lAppDir = Common.GetAssemblyCodeBase();
    		lAppDir = Path.Combine(lAppDir, @"..\..");
    		lAppDir = Path.Combine(lAppDir, @"Dev\App");
    		
    		string lManifest = File.ReadAllText(lManifestName);
    		lManifest = lManifest.Replace("DEV_PATH", lAppDir);
    		
    		File.WriteAllText(Path.Combine(lDeployDir, "manifest_dev.xml"), lManifest);
	    }
	    
	    private void HandleStartupError(Exception pEx)
	    {
	    	try
	    	{
	    		File.WriteAllText(Path.Combine(Common.GetAssemblyCodeBase(), "error.txt"), pEx.ToString());
	    	}
	    	catch (Exception)
	    	{
	    	}
	    }

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }
    }


    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "15.0.0.0")]
    internal sealed class ThisRibbonCollection : Microsoft.Office.Tools.Ribbon.RibbonCollectionBase
    {
        
        internal ThisRibbonCollection(Microsoft.Office.Tools.Ribbon.RibbonFactory factory) : 
                base(factory)
        {
        }
        
        internal Ol2007Host.ThisRibbonCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector]
        {
            get
            {
                return this.GetRibbonContextCollection<Ol2007Host.ThisRibbonCollection>(inspector);
            }
        }
        
        internal Ol2007Host.ThisRibbonCollection this[Microsoft.Office.Interop.Outlook.Explorer explorer]
        {
            get
            {
                return this.GetRibbonContextCollection<Ol2007Host.ThisRibbonCollection>(explorer);
            }
        }
    }
    
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class ThisFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase
    {
        
        public ThisFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list)
        {
        }
        
        internal Ol2007Host.WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Explorer explorer]
        {
            get
            {
                return ((Ol2007Host.WindowFormRegionCollection)(Ol2007Host.Globals.ThisAddIn.GetFormRegions(explorer, typeof(Ol2007Host.WindowFormRegionCollection))));
            }
        }
        
        internal Ol2007Host.WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector]
        {
            get
            {
                return ((Ol2007Host.WindowFormRegionCollection)(Ol2007Host.Globals.ThisAddIn.GetFormRegions(inspector, typeof(Ol2007Host.WindowFormRegionCollection))));
            }
        }
    }
    
    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase
    {
        
        public WindowFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list)
        {
        }
    }
}

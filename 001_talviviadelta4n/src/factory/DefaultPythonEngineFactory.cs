/*
 * Creates and destroys IronPython engines for deployed applications. Create builds an engine, puts
 * the app, the engine, the host and the guest logger into the __main__ module, adds search paths
 * and references, runs optional custom init, executes the host-specific bootstrap script, checks
 * that deploy and undeploy exist and calls deploy(). Destroy calls undeploy() and disposes the
 * engine whatever happens. Script calls go through DoInvoke onto the ISynchronizeInvoke target,
 * and CheckThread logs a warning when one did not run on the thread that built the factory.
 */
using IronPython.Hosting;
using IronPython.Modules;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using talvivia.delta4n.gui;
using talvivia.schema.delta;

namespace talvivia.delta4n.factory
{
    public class DefaultPythonEngineFactory : IPythonEngineFactory
    {
        public static readonly string DEFAULT_MODULE_NAME = "__main__";
        public static readonly string APP_INFO_NAME = "t_app_info";
        public static readonly string THIS_ENGINE_NAME = "t_this_engine";
        public static readonly string HOST_NAME = "t_host";
        public static readonly string LOGGER_NAME = "t_logger";

        protected IHost mHost = null;
        protected InitDelegate mInit = null;
        protected log4net.ILog mHostLog = null;
        protected log4net.ILog mGuestLog = null;

        protected readonly ISynchronizeInvoke mInvoker;
        /// <summary>
        /// The thread that constructed the factory; CheckThread compares against it, so the factory
        /// is expected to be built on the thread the invoker marshals to.
        /// </summary>
        protected readonly int mThreadID;

        public DefaultPythonEngineFactory(IHost pHost, InitDelegate pInit, log4net.ILog pHostLog,
                                          log4net.ILog pGuestLog, ISynchronizeInvoke pInvoker)
        {
            mHost = pHost;
            mInit = pInit;
            mHostLog = pHostLog;
            mGuestLog = pGuestLog;
            mInvoker = pInvoker;
            mThreadID = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Invokes the specified delegate with the specified arguments.
        /// </summary>
        protected void DoInvoke (string pCallerName, Delegate pDel, params object[] pArgs)
        {
             // DynamicInvoke wraps any exception from the delegate in a TargetInvocationException,
             // which is why Destroy unwraps it before logging.
             Common.DoInvoke(mInvoker, new VoidDelegate(delegate ()
             {
                 CheckThread(pCallerName, mThreadID, mHostLog);
                 pDel.DynamicInvoke(pArgs);
             }));
        }

        /// <summary>
        /// Verifies that the current thread is the same as the specified id.
        /// </summary>
        protected static void CheckThread (string pCallerName, int pExpectedThread, log4net.ILog pLog)
        {
            // Without a logger there is no check at all.
            if (pLog == null) return;
            int currentThread = Thread.CurrentThread.ManagedThreadId;
            if (currentThread != pExpectedThread)
            {
                pLog.WarnFormat(
                    "In {0}: operation not run on expected thread: expected_thread_id={1} current_thread_id={2}",
                    pCallerName, pExpectedThread, currentThread);
            }
            else if (pLog.IsDebugEnabled)
            {
                pLog.DebugFormat(
                    "In {0}: operation correctly on expected thread: expected_thread_id={1} current_thread_id={2}",
                    pCallerName, pExpectedThread, currentThread);
            }
        }

        /// <summary>
        /// If any step after allocation throws, the engine is disposed and shut down and the
        /// exception rethrown, so the caller never gets a half-initialised engine.
        /// </summary>
        public PythonEngine Create (TSSDeltaApp pApp, string pHostName)
        {
            EngineOptions engineOptions = CreateOptions();
            PythonEngine engine = new PythonEngine(engineOptions);
            
            if (mHostLog != null)
            {
                mHostLog.Debug(pApp.Name + ": python engine allocated.");
            }

            try
            { 
                ClrModule clr = RequiredInit(engine, pApp, mHost, mGuestLog);

                if (mInit != null)
                {
                    if (mHostLog != null)
                    {
                        mHostLog.Debug(pApp.Name + ": running custom init code: " + mInit);
                    }

                    mInit(clr, engine, pApp, mHostLog);

                    if (mHostLog != null)
                    {
                        mHostLog.Debug(pApp.Name + ": completed custom init code.");
                    }
                }

                if (mHostLog != null)
                {
                    mHostLog.Debug(pApp.Name + ": bootstrapping.");
                }

                string lDirectory = pApp.Path;
                // The bootstrap file name depends on the host name and is looked up in the
                // application's own directory.
                string lFileName = Common.GetBootstrapFileName(pHostName);
                string bootstrapPath = Path.Combine(lDirectory, lFileName);

                DoInvoke("Create.ExecuteFile", new VoidDelegate(delegate ()
                {
                    if (mHostLog != null) { mHostLog.Debug(pApp.Name + ": bootstrap script: " + bootstrapPath); }
                
                    engine.ExecuteFile(bootstrapPath);
                
                    if (mHostLog != null) { mHostLog.Debug(pApp.Name + ": bootstrap script loaded."); }
                }));

                // Runs after the bootstrap, since the script is what defines deploy and undeploy
                // in the module globals.
                CheckRequiredFunctions(engine, pHostName);

                if (mHostLog != null) { mHostLog.Debug(pApp.Name + ": all required functions are defined."); }

                DoInvoke("Create.deploy", new VoidDelegate(delegate ()
                {
                    if (mHostLog != null) { mHostLog.Debug(pApp.Name + ": executing deploy()"); }

                    engine.Execute("deploy()" + System.Environment.NewLine);

                    if (mHostLog != null) { mHostLog.Debug(pApp.Name + ": deploy() completed."); }
                }));
            }
            catch(Exception)
            {
                engine.Dispose();
                engine.Shutdown();
                throw;
            }

            return engine;
        }

        /// <summary>
        /// Returns true only if undeploy() returned normally. A script error is logged and gives
        /// false, and the engine is disposed and shut down in every case.
        /// </summary>
        public bool Destroy (IAppAndEngine pAE, string pHostName)
        {
            bool bSuccess = false;

            try
            {
                DoInvoke("Destroy.undeploy", new VoidDelegate(delegate ()
                {
                    if (mHostLog != null) { mHostLog.Debug(pAE.Application.Name + ": executing undeploy()"); }

                    pAE.Engine.Execute("undeploy()" + System.Environment.NewLine);

                    bSuccess = true;

                    if (mHostLog != null) { mHostLog.Debug(pAE.Application.Name + ": undeploy() completed."); }
                }));
            }
            catch (Exception e)
            {
                // Unwraps the wrapper added by DynamicInvoke so the script's own exception is
                // logged.
                if (e is TargetInvocationException)
                {
                    e = e.InnerException;
                }

                if (mHostLog != null)
                {
                    mHostLog.Error(pAE.Application.Name + ": error occurred in undeploy()", e);
                }
            }
            finally
            {
                pAE.Engine.Dispose();
                pAE.Engine.Shutdown();
                GC.Collect();
            }

            return bSuccess;
        }

        internal static EngineOptions CreateOptions()
        {
            return new EngineOptions()
            {
                ClrDebuggingEnabled = true,
                ExceptionDetail = true,
                ShowClrExceptions = true
            };
        }

        /// <summary>
        /// Each dictionary key becomes a global in the __main__ module, so a script can read
        /// t_app_info or call t_logger directly.
        /// </summary>
        internal static ClrModule RequiredInit (PythonEngine pEngine, TSSDeltaApp pApp,
                                                IHost pHost, log4net.ILog pLogger)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add(APP_INFO_NAME, pApp);
            dict.Add(THIS_ENGINE_NAME, pEngine);
            dict.Add(HOST_NAME, pHost);
            dict.Add(LOGGER_NAME, pLogger);

            pEngine.DefaultModule = pEngine.CreateModule(DEFAULT_MODULE_NAME, dict, true);

            // The assembly's location is added before the application directory, and both are in
            // the path so the bootstrap can import modules from either.
            pEngine.AddToPath(Common.GetAssemblyCodeBase());
            pEngine.AddToPath(pApp.Path);
            pEngine.Sys.SetRecursionLimit(500);

            ClrModule clr = pEngine.Import("clr") as ClrModule;

            // References the delta4n and log4net assemblies so scripts can use their types through
            // clr.
            clr.AddReference(new object[] { "delta4n" });
            clr.AddReference(new object[] { "log4net" });

            return clr;
        }

        /// <summary>
        /// Checks only that the names exist in the module globals, not that they are callable.
        /// Example: a script that defines deploy but not undeploy throws "required function not
        /// found: undeploy()".
        /// </summary>
        internal static void CheckRequiredFunctions (PythonEngine pEngine, string pHostName)
        {
            string[] requiredFunctions = new string[] { "deploy", "undeploy" };
            for (int i = 0; i < requiredFunctions.Length; i++)
            {
                if (!pEngine.DefaultModule.Globals.ContainsKey(requiredFunctions[i]))
                {
                    throw new Exception("required function not found: " + requiredFunctions[i] + "()");
                }
            }
        }

        /// <summary>
        /// No-op by default; a subclass can override these hooks.
        /// </summary>
        public virtual void AfterCreate(IAppAndEngine pAE, string pHostName) { }
        public virtual void BeforeDestroy(IAppAndEngine pAE, string pHostName) { }
    }
}

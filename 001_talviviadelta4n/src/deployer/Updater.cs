/*
 * Reconciles a map of deployed app engines, keyed by app ID, with a new app list and returns the
 * result as a new dictionary. Do first destroys and drops the engines of apps missing from the
 * list. It then walks the list and creates engines for apps that are new or differ from the
 * deployed record. Every engine is built through Create, which calls
 * Common.CheckProductionIntegrity and then the factory. When creation fails, the app is added to
 * the caller's blacklist, which is changed in place, and the previous version's engine is built
 * again.
 */
using System;
using System.Collections.Generic;
using talvivia.delta4n.factory;
using talvivia.schema.delta;

namespace talvivia.delta4n.deployer
{
    /// <summary>
    /// Implementation of IUpdater: destroys the engines of apps no longer listed, creates one for
    /// each new or changed app, and blacklists the apps whose engine cannot be created.
    /// </summary>
    public class Updater : IUpdater
    {
        protected readonly IIntegrity       mIntegrity = null;
        protected readonly log4net.ILog     mLog = null;

        public Updater(IIntegrity pIntegrity, log4net.ILog pLog)
        {
            mIntegrity  = pIntegrity;
            mLog        = pLog;
        }

        public Dictionary<string, IAppAndEngine> Do(Dictionary<string, IAppAndEngine> pMap, List<TSSDeltaApp> pAppList,
            IPythonEngineFactory pFactory, string pHostName, List<TSSDeltaApp> pBlackList)
        {
            // The copy leaves the caller's dictionary unchanged, but the engines in it are shared,
            // so an engine destroyed here is also destroyed as seen from pMap.
            Dictionary<string, IAppAndEngine> map = new Dictionary<string, IAppAndEngine>(pMap);
            // Removal runs first, so the update loop only meets IDs that are still listed.
            DoRemove(map, pAppList, pFactory, pHostName);
            DoUpdate(map, pAppList, pFactory, pHostName, pBlackList);
            return map;
        }

        protected void DoRemove(Dictionary<string, IAppAndEngine> pMap, List<TSSDeltaApp> pAppList,
            IPythonEngineFactory pFactory, string pHostName)
        {
            foreach (IAppAndEngine ae in Common.Sort(pMap.Values, true))
            {
                // Membership is tested by ID only, so an app whose version changed stays here and
                // DoUpdate handles it.
                if (!Common.Contains(pAppList, ae.Application.ID))
                {
                    Destroy(ae, pFactory, pHostName);
                    pMap.Remove(ae.Application.ID);
                }
            }
        }

        protected void DoUpdate(Dictionary<string, IAppAndEngine> pMap, List<TSSDeltaApp> pAppList,
            IPythonEngineFactory pFactory, string pHostName, List<TSSDeltaApp> pBlackList)
        {
            foreach (TSSDeltaApp app in pAppList)
            {
                IAppAndEngine previous;
                pMap.TryGetValue(app.ID, out previous);
                // An app already deployed and equal under Common.Equals keeps its running engine,
                // with nothing destroyed or logged.
                if (previous != null && Common.Equals(previous.Application, app))
                {
                    continue;
                }
                // This check comes after the unchanged test, so a blacklisted app with a new
                // version leaves its old engine running and mapped.
                if (Common.Contains(pBlackList, app))
                {
                    if (mLog != null) { mLog.Debug(app.Name + ": blacklisted; not deployed."); }
                    continue;
                }

                // The previous version is undeployed first, so both versions never share the
                // app's data at once.
                if (previous != null)
                {
                    Destroy(previous, pFactory, pHostName);
                    // The entry is removed before Create, so a failure with no rollback leaves the
                    // app out of the result instead of mapped to a destroyed engine.
                    pMap.Remove(app.ID);
                }

                try
                {
                    pMap[app.ID] = Create(app, pFactory, pHostName);
                    if (mLog != null) { mLog.Info(app.Name + ": deployed version " + app.Version); }
                }
                catch (Exception e)
                {
                    if (mLog != null) { mLog.Error(app.Name + ": failed to deploy; blacklisted.", e); }
                    // The caller's list is extended, so later calls given the same list skip this
                    // app at the check above.
                    pBlackList.Add(app);
                    // For a newly listed app, previous is null and DoRollback returns at once, so
                    // the app stays unmapped.
                    DoRollback(pMap, previous, pFactory, pHostName);
                }
            }
        }

        /// <summary>
        /// Brings back the engine of the previous version when its replacement failed.
        /// </summary>
        protected void DoRollback(Dictionary<string, IAppAndEngine> pMap, IAppAndEngine pPrevious,
            IPythonEngineFactory pFactory, string pHostName)
        {
            if (pPrevious == null)
            {
                return;
            }
            try
            {
                // The rollback goes through Create with the old record, so the integrity check
                // runs again; if anything fails, the error is only logged and the app stays out of
                // the map.
                pMap[pPrevious.Application.ID] = Create(pPrevious.Application, pFactory, pHostName);
                if (mLog != null) { mLog.Info(pPrevious.Application.Name + ": rolled back to version " + pPrevious.Application.Version); }
            }
            catch (Exception e)
            {
                if (mLog != null) { mLog.Error(pPrevious.Application.Name + ": rollback failed.", e); }
            }
        }

        /// <summary>
        /// Builds an engine in a fixed order: integrity check, the factory's Create wrapped with
        /// its app in an AppAndEngine, then the factory's AfterCreate hook. Exceptions propagate to
        /// DoUpdate or DoRollback.
        /// </summary>
        protected IAppAndEngine Create(TSSDeltaApp pApp, IPythonEngineFactory pFactory, string pHostName)
        {
            Common.CheckProductionIntegrity(pApp, mIntegrity);
            IAppAndEngine ae = new AppAndEngine(pApp, pFactory.Create(pApp, pHostName));
            pFactory.AfterCreate(ae, pHostName);
            return ae;
        }

        /// <summary>
        /// BeforeDestroy always precedes Destroy. Nothing is caught here, and DoRemove and DoUpdate
        /// call this outside any try, so an exception ends the whole Do call.
        /// </summary>
        protected void Destroy(IAppAndEngine pAE, IPythonEngineFactory pFactory, string pHostName)
        {
            pFactory.BeforeDestroy(pAE, pHostName);
            pFactory.Destroy(pAE, pHostName);
        }
    }
}

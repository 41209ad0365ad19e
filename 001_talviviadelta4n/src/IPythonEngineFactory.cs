using IronPython.Hosting;
using talvivia.schema.delta;

namespace talvivia.delta4n
{
    /// <summary>
    /// Deployer API
    /// Used by IUpdater implementations to manage PythonEngines.
    /// Called by Updater's DoRollback, DoUpdate, DoRemove independently.
    /// </summary>
    public interface IPythonEngineFactory
    {
        /// <summary>
        /// Creates the engine for an app on the named host; AfterCreate follows once the engine is
        /// paired with the app.
        /// </summary>
        PythonEngine    Create(TSSDeltaApp pApp, string pHostName);
        void            AfterCreate(IAppAndEngine pAE, string pHostName);
        /// <summary>
        /// Called before Destroy so the app can be shut down while its engine still exists; Destroy
        /// reports whether teardown succeeded.
        /// </summary>
        void            BeforeDestroy(IAppAndEngine pAE, string pHostName);
        bool            Destroy(IAppAndEngine pAE, string pHostName);
    }
}

/*
 * Bundles one TSSDeltaApp with one PythonEngine so the two can be passed around together as an
 * IAppAndEngine. The pair is fixed when the object is built and is exposed only through read-only
 * getters.
 */
#region "Using Directives"


    using talvivia.schema.delta;

    using IronPython.Hosting;

#endregion

namespace talvivia.delta4n.factory
{
    #region AppAndEngine Class

    public class AppAndEngine: IAppAndEngine
    {
        #region Instance Variables

            protected TSSDeltaApp mApp;
            protected PythonEngine mEngine;

        #endregion

        #region Interface Implementation

            #region IAppAndEngine

                #region Constructors

                    /// <summary>
                    /// Stores both arguments exactly as given, nulls included. There are no
                    /// setters, so outside a subclass this is the only place either reference is
                    /// assigned.
                    /// </summary>
                    public AppAndEngine(TSSDeltaApp pApp, PythonEngine pEngine)
                    {
                        mApp = pApp;
                        mEngine = pEngine;
                    }

                #endregion

                #region Properties

                    public TSSDeltaApp Application
                    {
                        get
                        {
                            return mApp;
                        }
                    }

                    public PythonEngine Engine
                    {
                        get
                        {
                            return mEngine;
                        }
                    }

                #endregion

            #endregion

        #endregion
    }

    #endregion
}

// Stand-in for the IronPython 1.x hosting API (IronPython.Hosting.PythonEngine, EngineOptions,
// EngineModule, IronPython.Modules.ClrModule, PythonSyntaxErrorException), which is not served.
// It holds only the members delta4n and the add-in call, and hands all the work on to the
// IronPython 3.4.2 engine (Python 3).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace IronPython.Hosting
{
    public class EngineOptions
    {
        public bool ClrDebuggingEnabled { get; set; }
        public bool ExceptionDetail { get; set; }
        public bool ShowClrExceptions { get; set; }
    }

    /// <summary>
    /// A Python module: its globals are the dictionary the scope stores its variables in.
    /// </summary>
    public class EngineModule
    {
        internal readonly ScriptScope mScope;
        private readonly IDictionary<string, object> mGlobals;

        internal EngineModule(ScriptScope pScope, IDictionary<string, object> pGlobals)
        {
            mScope = pScope;
            mGlobals = pGlobals;
        }

        public IDictionary<string, object> Globals
        {
            get { return mGlobals; }
        }
    }

    public class PythonEngine : IDisposable
    {
        private readonly ScriptEngine mEngine;
        private EngineModule mDefaultModule;

        public PythonEngine(EngineOptions pOptions)
        {
            Dictionary<string, object> options = new Dictionary<string, object>();
            options["Debug"] = pOptions.ClrDebuggingEnabled;
            options["ExceptionDetail"] = pOptions.ExceptionDetail;
            options["ShowClrExceptions"] = pOptions.ShowClrExceptions;
            mEngine = Python.CreateEngine(options);
            mDefaultModule = CreateModule("__main__", new Dictionary<string, object>(), true);
        }

        public EngineModule DefaultModule
        {
            get { return mDefaultModule; }
            set { mDefaultModule = value; }
        }

        public IDictionary<string, object> Globals
        {
            get { return mDefaultModule.Globals; }
        }

        public SystemState Sys
        {
            get { return new SystemState(this); }
        }

        /// <summary>
        /// A module whose globals hold the given entries; Python 2's execfile(path) is offered in
        /// it, running the file in the module.
        /// </summary>
        public EngineModule CreateModule(string pName, Dictionary<string, object> pGlobals, bool pPublish)
        {
            ScriptScope scope = mEngine.CreateScope(pGlobals);
            scope.SetVariable("__name__", pName);
            // Python 2's execfile also takes optional globals and locals dictionaries. This one
            // takes only the path and always runs the file in this module's scope.
            scope.SetVariable("execfile", new Action<string>(delegate(string pPath) {
                mEngine.CreateScriptSourceFromFile(pPath).Execute(scope);
            }));
            return new EngineModule(scope, pGlobals);
        }

        public void Execute(string pCode)
        {
            Execute(pCode, mDefaultModule, null);
        }

        public void Execute(string pCode, EngineModule pModule, IDictionary<string, object> pLocals)
        {
            Run(pCode, SourceCodeKind.Statements, pModule, pLocals);
        }

        public void ExecuteFile(string pPath)
        {
            mEngine.CreateScriptSourceFromFile(pPath).Execute(mDefaultModule.mScope);
        }

        public object Evaluate(string pExpression)
        {
            return Run(pExpression, SourceCodeKind.Expression, mDefaultModule, null);
        }

        public T EvaluateAs<T>(string pExpression, EngineModule pModule, IDictionary<string, object> pLocals)
        {
            return mEngine.Operations.ConvertTo<T>(Run(pExpression, SourceCodeKind.Expression, pModule, pLocals));
        }

        /// <summary>
        /// The locals are put in the module's globals for the run and taken out afterwards.
        /// </summary>
        private object Run(string pCode, SourceCodeKind pKind, EngineModule pModule, IDictionary<string, object> pLocals)
        {
            // Under exec with a separate locals dictionary, assignments land in that dictionary.
            // Here the locals are plain globals for the run: an assignment to one of those names
            // is thrown away afterwards, and the hidden global, if any, is put back.
            Dictionary<string, object> hidden = new Dictionary<string, object>();
            if (pLocals != null)
            {
                foreach (KeyValuePair<string, object> local in pLocals)
                {
                    object old;
                    if (pModule.Globals.TryGetValue(local.Key, out old))
                        hidden[local.Key] = old;
                    pModule.Globals[local.Key] = local.Value;
                }
            }
            try
            {
                return mEngine.CreateScriptSourceFromString(pCode, pKind).Execute<object>(pModule.mScope);
            }
            catch (SyntaxErrorException e)
            {
                throw new IronPython.Runtime.Exceptions.PythonSyntaxErrorException(e.Message, e);
            }
            finally
            {
                if (pLocals != null)
                {
                    foreach (string name in pLocals.Keys)
                    {
                        pModule.Globals.Remove(name);
                        if (hidden.ContainsKey(name))
                            pModule.Globals[name] = hidden[name];
                    }
                }
            }
        }

        public string FormatException(Exception pException)
        {
            return mEngine.GetService<ExceptionOperations>().FormatException(pException);
        }

        public void SetStandardOutput(Stream pStream)
        {
            mEngine.Runtime.IO.SetOutput(pStream, new UTF8Encoding(false));
        }

        public void AddToPath(string pDirectory)
        {
            ICollection<string> paths = mEngine.GetSearchPaths();
            paths.Add(pDirectory);
            mEngine.SetSearchPaths(paths);
        }

        /// <summary>
        /// Imports the module into the default module; "clr" gives the ClrModule of this engine.
        /// </summary>
        public object Import(string pModuleName)
        {
            Execute("import " + pModuleName);
            if (pModuleName == "clr")
                return new IronPython.Modules.ClrModule(this);
            return mDefaultModule.Globals[pModuleName];
        }

        public void Dispose()
        {
        }

        public void Shutdown()
        {
            mEngine.Runtime.Shutdown();
        }

        public class SystemState
        {
            private readonly PythonEngine mOwner;

            internal SystemState(PythonEngine pOwner)
            {
                mOwner = pOwner;
            }

            public void SetRecursionLimit(int pLimit)
            {
                mOwner.Execute("__import__('sys').setrecursionlimit(" + pLimit + ")");
            }
        }
    }
}

namespace IronPython.Modules
{
    /// <summary>
    /// The clr module of one engine.
    /// </summary>
    public class ClrModule
    {
        private readonly IronPython.Hosting.PythonEngine mEngine;

        internal ClrModule(IronPython.Hosting.PythonEngine pEngine)
        {
            mEngine = pEngine;
        }

        /// <summary>
        /// Loads the named assemblies into the engine, as clr.AddReference does; a name that
        /// cannot be loaded throws.
        /// </summary>
        public void AddReference(params object[] pReferences)
        {
            Dictionary<string, object> locals = new Dictionary<string, object>();
            locals["t_reference"] = pReferences;
            mEngine.Execute("import clr\nclr.AddReference(*t_reference)\n", mEngine.DefaultModule, locals);
        }
    }
}

namespace IronPython.Runtime.Exceptions
{
    public class PythonSyntaxErrorException : Exception
    {
        public PythonSyntaxErrorException(string pMessage, Exception pInner) : base(pMessage, pInner)
        {
        }
    }
}

/*
 * Runs console input in an IronPython engine and returns the value, captured standard output and
 * any error in an EvalResult. Input is first tried as an expression and only on a syntax error
 * executed as statements. Successful expression values are kept in the engine globals _1, _2 and
 * _3, newest first, and a view can be exposed to scripts as t_this_console. ConsolePresenter
 * connects a view's Evaluate and Disposed events to a model and disposes the model when the view
 * goes away.
 */
using System;

using IronPython.Hosting;

namespace talvivia.delta4n.gui {
    public class ConsoleModel: IConsoleModel {

        public static readonly string VALUE_HISTORY_1_SYMBOL = "_1";
        public static readonly string VALUE_HISTORY_2_SYMBOL = "_2";
        public static readonly string VALUE_HISTORY_3_SYMBOL = "_3";

        public static readonly string THIS_CONSOLE_SYMBOL = "t_this_console";

        protected bool mbAutoDisposeEngine;
        protected PythonEngine mEngine;
        protected PyOutputStream mOut;

        /// <summary>
        /// The engine's standard output goes to this model's buffer, so script output is collected
        /// per evaluation and returned in the result.
        /// </summary>
        public ConsoleModel(PythonEngine pEngine, bool pbAutoDisposeEngine) {
            mEngine = InitValueHistory(pEngine);
            mOut = new PyOutputStream();
            mEngine.SetStandardOutput(mOut);
            mbAutoDisposeEngine = pbAutoDisposeEngine;
        }

        public void EnableThisConsole(IConsoleView pConsole) {
            SetThisConsole(mEngine, pConsole);
        }

        public EvalResult Evaluate(String pExpression) {
            EvalResult lResult = new EvalResult();

            // Clearing first makes the output in the result belong to this call only.
            mOut.Clear();

            bool lbIsExpression = true;
            try {
                lResult.mValue = mEngine.Evaluate(pExpression);
            } catch (IronPython.Runtime.Exceptions.PythonSyntaxErrorException) {
                lbIsExpression = false;
            } catch (Exception lEx) {
                lResult.mError = mEngine.FormatException(lEx);
                lResult.mException = lEx;
                lResult.mOutput = mOut.ReadAllAsString();
                return lResult;
            }

            if (lbIsExpression) {
                lResult.mOutput = mOut.ReadAllAsString();
                // Only successful expressions enter the history; statements and errors leave _1 to
                // _3 unchanged.
                PushValueHistory(lResult.mValue);
                return lResult;
            }

            try {
                mEngine.Execute(pExpression);

                // Statements have no value; an empty string makes FormatResult print nothing for
                // it instead of None.
                lResult.mValue = String.Empty;
                lResult.mOutput = mOut.ReadAllAsString();
                return lResult;
            } catch (Exception savedEx) {
                lResult.mError = mEngine.FormatException(savedEx);
                lResult.mException = savedEx;
                lResult.mOutput = mOut.ReadAllAsString();
                return lResult;
            }
        }

        public void Dispose() {
            // Globals are cleared even when the engine is not disposed here, so a shared engine
            // keeps no references to this console's values or view.
            PythonEngine lEngine = InitValueHistory(mEngine);
            lEngine = UnsetThisConsole(lEngine);

            if (mbAutoDisposeEngine && lEngine != null) {
                lEngine.Shutdown();
                lEngine.Dispose();
            }
            mEngine = null;
        }

        internal static PythonEngine InitValueHistory(PythonEngine pEngine) {
            pEngine.Globals[VALUE_HISTORY_3_SYMBOL] = null;
            pEngine.Globals[VALUE_HISTORY_2_SYMBOL] = null;
            pEngine.Globals[VALUE_HISTORY_1_SYMBOL] = null;

            return pEngine;
        }

        protected void PushValueHistory(object pValue) {
            // Example: with _1 = a and _2 = b, pushing c gives _1 = c, _2 = a, _3 = b, and the old
            // _3 is dropped.
            mEngine.Globals[VALUE_HISTORY_3_SYMBOL] = mEngine.Globals[VALUE_HISTORY_2_SYMBOL];
            mEngine.Globals[VALUE_HISTORY_2_SYMBOL] = mEngine.Globals[VALUE_HISTORY_1_SYMBOL];
            mEngine.Globals[VALUE_HISTORY_1_SYMBOL] = pValue;
        }

        internal static PythonEngine SetThisConsole(PythonEngine pEngine, IConsoleView pConsole) {
            pEngine.Globals[THIS_CONSOLE_SYMBOL] = pConsole;
            return pEngine;
        }

        internal static PythonEngine UnsetThisConsole(PythonEngine pEngine) {
            pEngine.Globals[THIS_CONSOLE_SYMBOL] = null;
            return pEngine;
        }

    }

    public class ConsolePresenter {

        protected IConsoleView mView;
        protected IConsoleModel mModel;

        public ConsolePresenter(IConsoleView pView, IConsoleModel pModel) {
            this.mView = pView;
            this.mModel = pModel;

            mView.Evaluate += new CommandHandler(HandleCommand);
            mView.Disposed += new EventHandler(HandleDisposed);
        }

        protected EvalResult HandleCommand(object pSender, CommandArgs pArgs) {
            String lExpression = (String)pArgs.Data[0];
            return mModel.Evaluate(lExpression);
        }

        protected void HandleDisposed(object pSender, EventArgs pArgs) {
            // Removal works with new delegate instances because delegates compare equal by target
            // and method.
            mView.Evaluate -= new CommandHandler(HandleCommand);
            mView.Disposed -= new EventHandler(HandleDisposed);

            mView = null;

            IConsoleModel lModel = mModel;
            if (lModel != null) {
                lModel.Dispose();
            }
            mModel = null;
        }

    }
}

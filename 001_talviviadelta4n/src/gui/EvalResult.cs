/*
 * Carries one evaluation's value, output, error and exception, and wraps command arguments.
 */
using System;

namespace talvivia.delta4n.gui {
    public class EvalResult {
        public object mValue;
        public String mOutput;
        public String mError;
        public Exception mException;
        /// <summary>
        /// HasError depends on the exception, not on the error text.
        /// </summary>
        public bool HasError { get { return mException != null; } }
    }

    public class CommandArgs {

        protected object[] mData;
        public CommandArgs(params object[] pData) {
            mData = pData;
        }

        public object[] Data { get { return mData; } }
    }
}

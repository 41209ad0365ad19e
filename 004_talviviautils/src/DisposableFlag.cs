using System;

namespace talvivia.utils
{
    /// <summary>
    /// A value that is changed using the 'using' pattern.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <example>
    /// public class MydisposableBool:DisposableFlag&lt;bool&gt;
    /// {
    ///     public MydisposableBool() : base(false, true){}
    /// }
    /// 
    /// MydisposableBool flag = new MydisposableBool();
    /// 
    /// bool el = flag; // implicit cast check flag using "1 == flag"
    /// // el == false;
    /// 
    /// using(flag.Begin())
    /// {
    ///     el = flag; // implicit cast check flag using "1 == flag"
    ///     // el == true;
    /// }
    /// 
    /// el = flag; // implicit cast check flag using "1 == flag"
    /// // el == false;
    /// 
    /// using(flag.Begin())
    /// {
    ///     el = flag; // implicit cast check flag using "1 == flag"
    ///     // el == true;
    ///     using(flag.Begin())
    ///     {
    ///         el = flag; // implicit cast check flag using "1 == flag"
    ///         // el == true;
    ///     }
    ///     el = flag; // implicit cast check flag using "1 == flag"
    ///     // el == true;
    /// }
    /// el = flag; // implicit cast check flag using "1 == flag"
    /// // el == false;
    /// </example>
    public class DisposableFlag<T> : IDisposable
    {
        /// <summary>
        /// mSetVal is returned while at least one Begin scope is open, and mUnsetVal while none is.
        /// </summary>
        T mSetVal;
        T mUnsetVal;
        /// <summary>
        /// Counts the Begin scopes that are still open, so nested using blocks keep the flag set
        /// until the outermost one is disposed.
        /// </summary>
        uint mCount;

        /// <summary>
        /// Initialize the flag
        /// </summary>
        /// <param name="unsetVal">the unset value</param>
        /// <param name="setVal">the set value</param>
        public DisposableFlag(T unsetVal, T setVal)
        {
            mUnsetVal = unsetVal;
            mSetVal = setVal;
        }

        /// <summary>
        /// Returns this instance to be used in a using statement
        /// </summary>
        /// <returns>this</returns>
        public DisposableFlag<T> Begin()
        {
            // This returns the same instance rather than a new token, so every Begin must be
            // matched by exactly one Dispose on this object.
            this.mCount++;
            return this;
        }

        public static implicit operator T(DisposableFlag<T> tf)
        {
            // Any nonzero count reads as set. For example, two Begin calls and one Dispose leave a
            // count of 1, which is still set.
            if (0 == tf.mCount)
                return tf.mUnsetVal;

            return tf.mSetVal;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Calls must match Begin one to one. An extra call at zero wraps the unsigned count to
            // its maximum, and the flag then reads as set.
            this.mCount--;
        }

        #endregion
    }

    /// <summary>
    /// A bool that can be used in a using statement:
    /// <code>
    ///     DisposableBool flag = new DisposableBool();
    /// 
    ///     bool el = flag; // implicit cast check flag using "1 == flag"
    ///     // el == false;
    /// 
    ///     using(flag.Begin())
    ///     {
    ///         el = flag; // implicit cast check flag using "1 == flag"
    ///         // el == true;
    ///     }
    /// 
    ///     el = flag; // implicit cast check flag using "1 == flag"
    ///     // el == false;
    /// 
    ///     using(flag.Begin())
    ///     {
    ///         el = flag; // implicit cast check flag using "1 == flag"
    ///         // el == true;
    ///         using(flag.Begin())
    ///         {
    ///             el = flag; // implicit cast check flag using "1 == flag"
    ///             // el == true;
    ///         }
    ///         el = flag; // implicit cast check flag using "1 == flag"
    ///         // el == true;
    ///     }
    ///     el = flag; // implicit cast check flag using "1 == flag"
    ///     // el == false;
    /// </code>
    /// </summary>
    public class DisposableBool : DisposableFlag<bool>
    {
        /// <summary>
        /// Reads false when no scope is open and true inside any scope.
        /// </summary>
        public DisposableBool() : base(false, true) { }    
    }
}

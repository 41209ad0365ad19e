using System;

namespace talvivia.delta4n
{
    /// <summary>
    /// Interface for triggers.  Check the details of implementations
    /// for configuration options.
    /// </summary>
    public interface IUpdateTrigger
    {
        /// <summary>
        /// The host should call the (default) DoUpdate() on SyncEventHandler.
        /// </summary>
        event EventHandler UpdateNow;

        /// <summary>
        /// Start and Stop bracket the period during which UpdateNow may be raised.
        /// </summary>
        void Start();
        void Stop();
    }
}

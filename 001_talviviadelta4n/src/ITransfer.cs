using System;
using System.Collections.Generic;
using talvivia.schema.delta;

namespace talvivia.delta4n
{
	/// <summary>
	/// Defines transfer API.
	/// N.B. implementors may have constructors taking custom parameters.
	/// </summary>
	public interface ITransfer
	{
		/// <summary>
		/// Raised when a sync completes.
		/// </summary>
		event EventHandler<SyncCompleteEventArgs> SyncComplete;
		
		/// <summary>
		/// Start and Stop bracket the transfer's lifetime; the Sync calls are synchronous and
		/// return only after retrieval ends.
		/// </summary>
		void Start();
		void Stop();

    /// <summary>
    /// Synchronously retrieve the given TSSDeltaApps from the server.
    /// </summary>
    /// <returns>
    /// True, if the given apps were retrieved, false otherwise.  Retrieval
    /// of blacklisted apps is not guaranteed.
    /// </returns>
    bool Sync(List<TSSDeltaApp> pAppList);

    /// <summary>
    /// Synchronously look for updated TSSDeltaApps from the server.
    /// </summary>
    /// <returns>
    /// True, if new or updated apps are retrieved, false otherwise.  If the
    /// current app list is not blacked, then retrieval will not occur.
    /// </returns>
    bool Sync();
  }
}

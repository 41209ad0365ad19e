using System;
using xsd = talvivia.schema.delta;
using System.Collections.Generic;

namespace talvivia.delta4n {

  /// <summary>
  /// Object containing arguments for an 
  /// SyncComplete notification from the ITransfer service.
  /// Method informs client of the current list of applied deployments
  /// and provides access to flags showing if the synchronization is complete.
  /// Call the WroteManifest property to determine if new updates were received
  /// </summary>
  /// <inheritdoc cref="UpdateCompleteEventArgs"/>
  public class SyncCompleteEventArgs : System.EventArgs {

    /// <inheritdoc cref="UpdateCompleteEventArgs.mCurrent"/>
    protected List<xsd::TSSDeltaApp> mCurrent;
    /// <summary>
    /// True if the remote Delta server provided an update
    /// to the local client
    /// </summary>
    protected bool mWrote;
    /// <inheritdoc cref="UpdateCompleteEventArgs.mError"/>
    protected System.Exception mError;

    /// <inheritdoc cref="UpdateCompleteEventArgs.UpdateCompleteEventArgs(List{xsd.TSSDeltaApp}, Exception)"/>
    public SyncCompleteEventArgs(List<xsd::TSSDeltaApp> pCurrentList, bool pWroteManifest, Exception pError) {
      // The list is stored by reference, with no copy made at construction.
      mCurrent = pCurrentList;
      mWrote = pWroteManifest;
      // WroteManifest and Error are independent: a manifest can be written and still come with an
      // error.
      mError = pError;
    }

    /// <inheritdoc cref="UpdateCompleteEventArgs.CurrentList"/>
    public List<xsd::TSSDeltaApp> CurrentList
    {
      // A fresh copy on every read; a null list passed to the constructor makes this throw
      // ArgumentNullException.
      get { return new List<xsd::TSSDeltaApp>(mCurrent); }
    }

    /// <summary>
    /// Returns true if Delta received an update.
    /// The update may have been successful or not. 
    /// </summary>
    public bool WroteManifest
    {
      get { return mWrote; }
    }

    /// <inheritdoc cref="UpdateCompleteEventArgs.Success"/>
    public bool Success
    {
      // True whenever no exception was recorded, including syncs in which nothing new arrived.
      get { return mError == null; }
    }

    /// <inheritdoc cref="UpdateCompleteEventArgs.Error"/>
    public Exception Error
    {
      get { return mError; }
    }
  }
}

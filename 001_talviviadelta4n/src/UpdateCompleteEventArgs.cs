using System;
using xsd = talvivia.schema.delta;
using System.Collections.Generic;

namespace talvivia.delta4n {

  /// <summary>
  /// Object containing arguments for an 
  /// UpdateComplete notification from the IDeployer service
  /// </summary>
  public class UpdateCompleteEventArgs : System.EventArgs {

    /// <summary>
    /// The list of applied deployments
    /// </summary>
    protected List<xsd::TSSDeltaApp> mCurrent;
    /// <summary>
    /// An error that occured during the update process
    /// </summary>
    protected System.Exception mError;

    /// <summary>
    /// Construct a new UpdateCompleteEventArgs object
    /// </summary>
    /// <param name="pCurrentList">(possibly empty) list of active deployments</param>
    /// <param name="pError">exception encountered while updating,
    /// null if task was successful</param>
    public UpdateCompleteEventArgs(List<xsd::TSSDeltaApp> pCurrentList, Exception pError) {
      // The list reference is kept as given; a null list makes CurrentList throw, because the List
      // copy constructor rejects null.
      mCurrent = pCurrentList;
      mError = pError;
    }

    /// <summary>
    /// Property returns a 0..* list of currently active deployments
    /// </summary>
    public List<xsd::TSSDeltaApp> CurrentList
    {
      // Each read returns a fresh copy, so subscribers cannot change the shared list, though the
      // items themselves are shared.
      get { return new List<xsd::TSSDeltaApp>(mCurrent); }
    }

    /// <summary>
    /// Property returns true if no error has occured while updating.
    /// Property returns false if a deployment could not be applied.
    /// </summary>
    public bool Success
    {
      // Success depends only on the error being null, not on whether the list is empty.
      get { return mError == null; }
    }

    /// <summary>
    /// Exception thrown while applying update. Might be null.
    /// </summary>
    public System.Exception Error
    {
      get { return mError; }
    }
  }
}

/*
 * Extends task error data with a Retry flag that handlers may set; it is false by default, and the
 * behaviour defaults to Cancel.
 */
namespace talvivia.utils
{
	public class RetryTaskErrorEventArgs : TaskErrorEventArgs
	{
    private bool retry = false;

    public RetryTaskErrorEventArgs (string error, TaskErrorBehavior behavior) : base (error, behavior) { }

	  public RetryTaskErrorEventArgs (string error) : this (error, TaskErrorBehavior.Cancel) { }

	  public bool Retry
	  {
	    get { return retry; }
	    set { retry = value; }
	  }
	}
}

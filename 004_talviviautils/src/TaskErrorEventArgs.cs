/*
 * Carries an error message and a behaviour setting. ReportError reads Behavior after the handlers
 * run, so a handler can change whether the task cancels.
 */
using System;

namespace talvivia.utils
{
	public class TaskErrorEventArgs : EventArgs
	{
    private string m_error;
    private TaskErrorBehavior m_behavior;

    public TaskErrorEventArgs (string error, TaskErrorBehavior behavior)
    {
      m_error = error;
      m_behavior = behavior;
    }

	  public TaskErrorEventArgs (string error) : this (error, TaskErrorBehavior.Cancel) {}

	  public TaskErrorBehavior Behavior
	  {
	    get { return m_behavior; }
	    set { m_behavior = value; }
	  }

	  public string Error
	  {
	    get { return m_error; }
	  }
	}
}

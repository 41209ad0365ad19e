/*
 * Tracks nested units of work on each thread as a progress and cancellation chain. Each new task
 * appends itself to a linked list kept for its creating thread in a static concurrent dictionary,
 * so the last entry is the innermost open task. Total progress adds the next inner task, scaled by
 * the current action's size. BeginAction sends updates outward to enclosing tasks, and a pending
 * cancellation takes effect there by throwing TaskCancelledException in the innermost task.
 * Disposal marks the task finished or cancelled and unlinks it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;

namespace talvivia.utils
{
	public class LanlabexTask : TimedSection
	{
		private double m_progress = 0.0;
		private double? m_currentActionSize = null;
		private string m_currentActionName = null;
		private TaskState m_state;
		private Thread m_workThread;
    private LinkedListNode<LanlabexTask> m_node;

		public event EventHandler Updated;
		public event EventHandler<TaskErrorEventArgs> ErrorReported;

		public LanlabexTask(string label) : this(label, true) { }
		/// <summary>
		/// Passes false so TimedSection does not start; Start runs here only after the task is
		/// linked into its thread's list.
		/// </summary>
		protected LanlabexTask(string label, bool start, params string[] details) : base(label, false, details)
	  {
      m_workThread = Thread.CurrentThread;
      LinkedList<LanlabexTask> taskList = null;
      // If the thread has no entry, taskList stays null, so the first task on a thread creates the
      // list.
      m_allTasks.TryGetValue(m_workThread, out taskList);
      if (taskList == null)
      {
        taskList = new LinkedList<LanlabexTask>();
        m_allTasks[m_workThread] = taskList;
      }
	    // The node is kept so that Next gives the inner neighbour and Previous the outer one.
	    m_node = taskList.AddLast(this);	    
	    if (start) Start();
    }

    protected override void StartInternal()
    {
      Logger.Instance.Info("LanlabexTask starting: " + Label);
    }

	  public double Progress
	  {
	    get { return m_progress; }
	  }

    public int Progress100
    {
      get { return (int)Math.Round(100.0 * m_progress); }
    }

    public double GetTotalProgress()
    {
      double total = m_progress;
      if (m_node.Next != null)
      {
        // Example: progress 0.4 with a current action size of 0.5 and an inner task at 0.6 gives
        // 0.4 + 0.6 * 0.5 = 0.7. If no action has begun, the inner task counts at full weight.
        total += m_node.Next.Value.GetTotalProgress() * (m_currentActionSize.HasValue ? m_currentActionSize.Value : 1.0);
      }
      return total;
    }

    public int GetTotalProgress100()
    {
      return (int)Math.Round(100.0 * GetTotalProgress());
    }

    public double? CurrentActionSize
    {
      get { return m_currentActionSize; }
    }

	  public string CurrentActionName
	  {
	    get { return m_currentActionName; }
	  }

    public void BeginAction (double completedProgress, double actionSize, string actionName)
    {
      if (completedProgress < 0.0 || completedProgress > 1.0) throw new ArgumentOutOfRangeException("completedProgress", completedProgress, "Should be in range 0..1");
      if (actionSize < 0.0 || actionSize > 1.0) throw new ArgumentOutOfRangeException("actionSize", actionSize, "Should be in range 0..1");
        // Rounding to 10 places lets sums that land a hair above 1.0 through floating-point error
        // pass.
        if (Math.Round(completedProgress + actionSize, 10) > 1.0) throw new ArgumentOutOfRangeException("completedProgress + actionSize", Math.Round(completedProgress + actionSize, 10), "Should be in range 0..1");

		  m_progress = completedProgress;
      m_currentActionSize = actionSize;
      m_currentActionName = actionName;

      // May throw TaskCancelledException when this task is innermost and a cancellation is
      // pending.
      OnBeginAction(this);
		}

    public void BeginAction(double actionSize, string actionName)
    {
			// The new action starts where the previous one ends: progress 0.2 with action size 0.3
			// begins the next action at 0.5. Min caps the start at 1.
			double newProgress = m_progress;
			if (m_currentActionSize.HasValue) newProgress += m_currentActionSize.Value;
			newProgress = Math.Min(1, newProgress);
			BeginAction(newProgress, actionSize, actionName);
		}

		public void BeginAction (double actionSize)
		{
			BeginAction(actionSize, null);
	  }

    public TaskState State
    {
      get { return m_state; }
    }

    public System.Threading.Thread WorkThread
    {
      get { return m_workThread; }
    }

    public List<LanlabexTask> GetTaskStack()
    {
      List<LanlabexTask> stack = new List<LanlabexTask>();
      // Walks from the thread's outermost task up to this one, giving this task and its enclosing
      // tasks, outermost first. After disposal m_workThread is null, and the indexer throws
      // ArgumentNullException.
      for (LinkedListNode<LanlabexTask> entry = m_allTasks[m_workThread].First; entry != null; entry = entry.Next)
      {
        stack.Add(entry.Value);
        if (entry == m_node) break;
      }
      return stack;
    }

    public List<LanlabexTask> GetFullTaskStack()
    {
      // Copies the work thread's whole list, including tasks nested inside this one.
      return new List<LanlabexTask>(m_allTasks[WorkThread]);
    }

    public static LanlabexTask Current
    {
      get
      {
        LinkedList<LanlabexTask> taskList = null;
        // Uses the calling thread, not any task's work thread, and returns null when that thread
        // has no open task.
        if (m_allTasks.TryGetValue(Thread.CurrentThread, out taskList) && taskList != null && taskList.Last != null)
        {
          return taskList.Last.Value;
        }
        return null;
      }
    }

	  public static List<LanlabexTask> GetRootTasks()
	  {
	    List<LanlabexTask> tasks = new List<LanlabexTask>();
	    foreach (LinkedList<LanlabexTask> taskList in m_allTasks.Values)
	    {
	      LinkedListNode<LanlabexTask> root = taskList.First;
	      if (root != null) tasks.Add(root.Value);
	    }
	    return tasks;
	  }

    public void Cancel()
    {
      // Only a Running task is marked; the stop happens when a later BeginAction reaches the
      // innermost task.
      if (m_state == TaskState.Running) m_state = TaskState.Cancelling;
    }

		public void ReportError(TaskErrorEventArgs error)
		{
			OnErrorReported(this, error);
			// If this task is innermost, ReportError itself throws TaskCancelledException;
			// otherwise its next inner task is marked Cancelling.
			if (error.Behavior == TaskErrorBehavior.Cancel)
			{
				Cancel();
				OnBeginAction(this);
			}
		}

	  protected virtual void OnErrorReported(LanlabexTask task, TaskErrorEventArgs e)
    {
			// Recursion reaches the outermost task first, so outer tasks raise ErrorReported
			// before inner ones, each naming itself as sender.
			if (m_node.Previous != null) m_node.Previous.Value.OnErrorReported(task, e);
			if (ErrorReported != null) ErrorReported(this, e);
    }

		protected virtual void OnBeginAction(LanlabexTask task)
	  {
			// Outer tasks run first, which lets cancellation cascade inward. With tasks A, B, C
			// and A cancelling, a BeginAction in C reaches A, which cancels B; B then cancels C; C
			// has no Next, so it throws.
			if (m_node.Previous != null) m_node.Previous.Value.OnBeginAction(task);
			OnUpdated(task, EventArgs.Empty);
	    if (m_state == TaskState.Cancelling)
	    {
	      if (m_node.Next == null)
	      {
	        m_state = TaskState.Cancelled;
          throw new TaskCancelledException(this);
	      }
	      m_node.Next.Value.Cancel();
	    }
	  }

	  protected virtual void OnUpdated(LanlabexTask task, EventArgs e)
    {
      // The sender is the task that began the action, not the task raising the event.
      if (Updated != null) Updated(task, e);
    }

    protected virtual void OnDispose()
    {
      OnBeginAction(this);
    }
		
		override protected void EndLog (TimeSpan duration)
		{
			Logger.Instance.Info(string.Format("LanlabexTask finished: {0} Time: {1}", Label, duration));
		}

		override protected void DisposeInternal ()
		{
			switch (m_state)
      {
        case TaskState.Running:
          m_state = TaskState.Finished;
          break;
        case TaskState.Cancelling:
          m_state = TaskState.Cancelled;
          break;
      }
		  // These values are set before OnDispose, so listeners it notifies see a completed task.
		  m_progress = 1.0;
			m_currentActionSize = 0.0;
			m_currentActionName = null;
			OnDispose();
      LinkedList<LanlabexTask> taskList = m_allTasks[m_workThread];
      taskList.Remove(this);
      // Dropping the empty list means Current returns null for that thread afterwards.
      if (taskList.Count == 0) m_allTasks.TryRemove(m_workThread, out taskList);
      m_workThread = null;
		}

    #region Static members

    /// <summary>
    /// Keyed by thread; a thread's entry is removed with its last task.
    /// </summary>
    private static ConcurrentDictionary<Thread, LinkedList<LanlabexTask>> m_allTasks = new ConcurrentDictionary<Thread, LinkedList<LanlabexTask>>();

    #endregion
	}

  /// <summary>
  /// Thrown by OnBeginAction once cancellation reaches the innermost task; Task holds that task.
  /// </summary>
  public class TaskCancelledException : ApplicationException
  {
    private LanlabexTask m_task;
    public TaskCancelledException(LanlabexTask task)
    {
      m_task = task;
    }
    public LanlabexTask Task { get { return m_task; } }
  }
}

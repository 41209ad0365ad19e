/*
 * Tests LanlabexTask nesting: a task created while another is current becomes its child, a child's
 * progress is folded into its parent's action, and cancellation and errors travel between levels.
 * Tasks are disposed innermost first, the order that unwinds the stack back to no current task.
 */
using Xunit;

namespace talvivia.utils.Tests
{
    public class LanlabexTaskTests
    {
        [Fact]
        public void NestedProgressAddsTheChildScaledByTheAction()
        {
            var outer = new LanlabexTask("outer");
            // The action starts at 0.5 of the outer task and spans 0.2 of it.
            outer.BeginAction(0.5, 0.2, "inner work");
            var inner = new LanlabexTask("inner");
            inner.BeginAction(0.5, 0.5, "half");
            // The inner task sits at 0.5, which adds 0.5 × 0.2 to the outer 0.5, giving 0.6.
            Assert.Equal(0.6, outer.GetTotalProgress(), 6);
            Assert.Same(inner, LanlabexTask.Current);
            Assert.Equal(2, inner.GetTaskStack().Count);
            ((System.IDisposable)inner).Dispose();
            ((System.IDisposable)outer).Dispose();
            Assert.Equal(TaskState.Finished, outer.State);
            Assert.Null(LanlabexTask.Current);
            using (var bad = new LanlabexTask("bad"))
            {
                // An action starting at 0.7 with a width of 0.4 would end past 1, so it is
                // rejected.
                Assert.Throws<System.ArgumentOutOfRangeException>(() => bad.BeginAction(0.7, 0.4, null));
            }

            // Threads create tasks while root tasks are listed.
            System.Exception error = null;
            bool done = false;
            var lister = new System.Threading.Thread(() =>
            {
                // Listing while workers add and remove root tasks must not throw; any exception is
                // kept for the assertion after the join.
                try { while (!done) LanlabexTask.GetRootTasks(); }
                catch (System.Exception e) { error = e; }
            });
            lister.Start();
            for (int i = 0; i < 200; i++)
            {
                var worker = new System.Threading.Thread(() => { using (new LanlabexTask("worker")) { } });
                worker.Start();
                worker.Join();
            }
            done = true;
            lister.Join();
            Assert.Null(error);
        }

        [Fact]
        public void CancelReachesTheInnermostTask()
        {
            var outer = new LanlabexTask("outer");
            var middle = new LanlabexTask("middle");
            var inner = new LanlabexTask("inner");

            outer.Cancel();
            // Cancelling the outer task surfaces at the innermost task's next BeginAction, which
            // marks that task Cancelled while the middle one stays Cancelling.
            Assert.Throws<TaskCancelledException>(() => inner.BeginAction(0.1));
            Assert.Equal(TaskState.Cancelled, inner.State);
            Assert.Equal(TaskState.Cancelling, middle.State);
            ((System.IDisposable)inner).Dispose();
            ((System.IDisposable)middle).Dispose();
            ((System.IDisposable)outer).Dispose();
            Assert.Equal(TaskState.Cancelled, outer.State);
        }

        [Fact]
        public void ReportedErrorReachesOuterHandlersAndCancels()
        {
            var outer = new LanlabexTask("outer");
            var inner = new LanlabexTask("inner");
            string reported = null;
            outer.ErrorReported += (s, e) => reported = e.Error;

            // With Continue the task keeps running. The default behaviour below throws a
            // TaskCancelledException naming the reporting task, and the outer task's handler still
            // sees the error.
            inner.ReportError(new TaskErrorEventArgs("slow", TaskErrorBehavior.Continue));
            Assert.Equal(TaskState.Running, inner.State);
            var ex = Assert.Throws<TaskCancelledException>(() => inner.ReportError(new TaskErrorEventArgs("disk full")));
            Assert.Same(inner, ex.Task);
            Assert.Equal("disk full", reported);
            ((System.IDisposable)inner).Dispose();
            ((System.IDisposable)outer).Dispose();
        }
    }
}

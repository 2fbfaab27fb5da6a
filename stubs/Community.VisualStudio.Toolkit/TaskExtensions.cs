// Stand-in for Community.VisualStudio.Toolkit (not served here): FireAndForget on a Task and on a
// JoinableTask.
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.Shell
{
    public static class TaskExtensions
    {
        /// <summary>Lets the task run unobserved; a fault is logged when <paramref name="logOnFailure"/> is set.</summary>
        public static void FireAndForget(this Task task, bool logOnFailure = true)
        {
            _ = task.ContinueWith(
                t =>
                {
                    // Reading Exception marks the fault as observed even when it is not logged.
                    Exception exception = t.Exception;
                    if (logOnFailure)
                    {
                        _ = exception.LogAsync();
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        public static void FireAndForget(this JoinableTask joinableTask, bool logOnFailure = true) =>
            joinableTask.Task.FireAndForget(logOnFailure);
    }
}

// Stand-in for Community.VisualStudio.Toolkit (not served here): Exception.LogAsync, the logging
// File View calls from its catch blocks.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace System
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Records the exception in trace output and in the Visual Studio activity log. Logging never
        /// throws, so it is safe inside any catch block.
        /// </summary>
        public static Task LogAsync(this Exception exception)
        {
            try
            {
                Trace.WriteLine(exception);
                WriteToActivityLog(exception);
            }
            catch
            {
                // Outside Visual Studio there is no activity log; the trace line above still stands.
            }

            return Task.CompletedTask;
        }

        // Kept apart so a host without the shell's assemblies fails here, inside the catch above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteToActivityLog(Exception exception) =>
            ActivityLog.TryLogError(exception.Source ?? "File View", exception.ToString());
    }
}

// Stand-in for Community.VisualStudio.Toolkit (not served here): the VS entry point with the
// documents, message boxes, events and solutions that File View uses.
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Community.VisualStudio.Toolkit
{
    public static class VS
    {
        public static Documents Documents { get; } = new Documents();

        public static MessageBox MessageBox { get; } = new MessageBox();

        public static Events Events { get; } = new Events();

        public static Solutions Solutions { get; } = new Solutions();
    }

    public sealed class Documents
    {
        internal Documents()
        {
        }

        /// <summary>Opens the file in its default editor.</summary>
        public async Task OpenAsync(string file)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, file);
        }
    }

    public sealed class Solutions
    {
        internal Solutions()
        {
        }

        /// <summary>The open solution (or folder), or null when nothing is open.</summary>
        public async Task<Solution?> GetCurrentSolutionAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return Solution.FromShell();
        }
    }

    public sealed class Solution
    {
        private Solution(string fullPath)
        {
            FullPath = fullPath;
        }

        /// <summary>The solution file, or the folder in Open Folder mode.</summary>
        public string FullPath { get; }

        internal static Solution? FromShell()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (ServiceProvider.GlobalProvider.GetService(typeof(SVsSolution)) is not IVsSolution solution
                || solution.GetSolutionInfo(out string directory, out string file, out _) != VSConstants.S_OK)
            {
                return null;
            }

            string path = string.IsNullOrEmpty(file) ? directory : file;
            return string.IsNullOrEmpty(path) ? null : new Solution(path);
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Threading;
using FileView.Services;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace FileView
{
    /// <summary>
    /// The package Visual Studio loads: it provides the File View tool window, its commands and
    /// menus, and keeps the tree on the open solution.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(FileViewToolWindow.Pane), Style = VsDockStyle.Tabbed, Window = ToolWindowGuids80.SolutionExplorer)]
    [Guid(PackageGuids.FileViewPackageString)]
    public sealed class FileViewPackage : ToolkitPackage
    {
        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            this.RegisterToolWindows();
            await this.RegisterCommandsAsync();

            // The shell's solution events are advised on the main thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            VS.Events.SolutionEvents.OnAfterOpenSolution += OnAfterOpenSolution;
            VS.Events.SolutionEvents.OnAfterOpenFolder += OnAfterOpenFolder;
            VS.Events.SolutionEvents.OnAfterCloseSolution += OnAfterClose;
            VS.Events.SolutionEvents.OnAfterCloseFolder += OnAfterCloseFolder;
        }

        private void OnAfterOpenSolution(Solution? solution) => LoadRoot(solution);

        // In Open Folder mode the shell's current solution stands for the folder.
        private void OnAfterOpenFolder(string folderPath) => LoadRoot(null);

        private void OnAfterCloseFolder(string folderPath) => OnAfterClose();

        private void OnAfterClose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            FileViewControl.Instance?.Clear();
        }

        private void LoadRoot(Solution? solution)
        {
            JoinableTaskFactory.RunAsync(async () =>
            {
                string? root = await RootPathResolver.ResolveAsync(solution);
                await JoinableTaskFactory.SwitchToMainThreadAsync();
                FileViewControl.Instance?.LoadRoot(root);
            }).FireAndForget();
        }
    }
}

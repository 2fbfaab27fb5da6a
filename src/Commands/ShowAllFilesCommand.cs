/*
 * Toolbar toggle for the control's ShowAllFiles flag. Execution flips the flag, and the status
 * query mirrors it as the button's checked state.
 */
using System;
using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Shows or hides git-ignored files (toolbar); checked while they are shown.</summary>
    [Command(PackageGuids.FileViewString, PackageIds.ShowAllFilesCommand)]
    internal sealed class ShowAllFilesCommand : BaseCommand<ShowAllFilesCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            // Only the flag is flipped here. The checked state updates when the shell next queries
            // status and reads ShowAllFiles again.
            FileViewControl.Instance?.ToggleShowAllFiles();
            return Task.CompletedTask;
        }

        protected override void BeforeQueryStatus(EventArgs e)
        {
            // A missing control reads as unchecked, because null compared with true is false.
            Command.Checked = FileViewControl.Instance?.ShowAllFiles == true;
        }
    }
}

/*
 * Starts an in-place rename through the tree control. The command is enabled only while the
 * control's CanRename is true.
 */
using System;
using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Starts renaming the targeted item in place (file and folder menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.RenameCommand)]
    internal sealed class RenameCommand : BaseCommand<RenameCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            FileViewControl.Instance?.BeginRename();
            return Task.CompletedTask;
        }

        protected override void BeforeQueryStatus(EventArgs e)
        {
            // With no control, the null-conditional gives null, and comparing with true makes it
            // false, so the command is disabled.
            Command.Enabled = FileViewControl.Instance?.CanRename == true;
        }
    }
}

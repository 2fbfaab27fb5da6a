/*
 * Copies the full paths of the tree control's selected nodes through FileOperations,
 * synchronously.
 */
using System.Threading.Tasks;
using FileView.Services;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Copies the full paths of the selected items (all menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.CopyPathCommand)]
    internal sealed class CopyPathCommand : BaseCommand<CopyPathCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            // The property pattern binds the control to a local and fails on null, so CopyPath is
            // skipped when no control exists.
            if (FileViewControl.Instance is { } tree)
            {
                FileOperations.CopyPath(tree.SelectedNodes);
            }

            return Task.CompletedTask;
        }
    }
}

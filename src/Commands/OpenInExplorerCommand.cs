/*
 * Reveals the control's target item in File Explorer. It uses TargetItem, not the multi-selection.
 */
using System.Threading.Tasks;
using FileView.Services;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Shows the targeted item in File Explorer (all menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.OpenInExplorerCommand)]
    internal sealed class OpenInExplorerCommand : BaseCommand<OpenInExplorerCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            // The null-conditional and the pattern together skip the call when either the control
            // or its target item is null.
            if (FileViewControl.Instance?.TargetItem is { } item)
            {
                FileOperations.OpenInExplorer(item);
            }

            return Task.CompletedTask;
        }
    }
}

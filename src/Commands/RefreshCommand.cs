/*
 * Toolbar command that reloads the tree by calling the control's Refresh synchronously. It does
 * nothing when no control exists.
 */
using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Reloads the tree from the disk (toolbar).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.RefreshCommand)]
    internal sealed class RefreshCommand : BaseCommand<RefreshCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            FileViewControl.Instance?.Refresh();
            return Task.CompletedTask;
        }
    }
}

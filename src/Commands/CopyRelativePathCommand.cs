/*
 * Copies the selected nodes' paths relative to the tree's root folder through FileOperations,
 * synchronously.
 */
using System.Threading.Tasks;
using FileView.Services;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Copies the selected items' paths relative to the solution's folder (all menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.CopyRelativePathCommand)]
    internal sealed class CopyRelativePathCommand : BaseCommand<CopyRelativePathCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            if (FileViewControl.Instance is { } tree)
            {
                // The selection and RootPath are both read from the same control instance, so the
                // paths are made relative to that tree's own root.
                FileOperations.CopyRelativePath(tree.SelectedNodes, tree.RootPath);
            }

            return Task.CompletedTask;
        }
    }
}

/*
 * Toolbar command that asks the tree control to add a folder. It runs synchronously and returns a
 * finished task.
 */
using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Adds a folder beside the solution's folder (toolbar).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.AddFolderCommand)]
    internal sealed class AddFolderCommand : BaseCommand<AddFolderCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            // When FileViewControl.Instance is null, the null-conditional call skips AddFolder and
            // the command does nothing.
            FileViewControl.Instance?.AddFolder();
            return Task.CompletedTask;
        }
    }
}

/*
 * Removes an additional root folder from the view through the tree control. The command is shown
 * only for a target that is an additional root.
 */
using System;
using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Removes an added folder from the view, leaving it on disk (root menu).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.RemoveFolderCommand)]
    internal sealed class RemoveFolderCommand : BaseCommand<RemoveFolderCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            // One pattern checks that the control exists and has a non-null target, and binds
            // both, so RemoveAdditionalRoot never gets null.
            if (FileViewControl.Instance is { TargetItem: { } item } tree)
            {
                tree.RemoveAdditionalRoot(item);
            }

            return Task.CompletedTask;
        }

        protected override void BeforeQueryStatus(EventArgs e)
        {
            // A null control or target fails the pattern, so the command is hidden rather than
            // disabled, and so is a non-additional root.
            Command.Visible = FileViewControl.Instance?.TargetItem is { IsAdditionalRoot: true };
        }
    }
}

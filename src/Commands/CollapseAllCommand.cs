/*
 * Toolbar command that collapses the tree through the control. It does its work synchronously and
 * returns a completed task.
 */
using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Collapses every folder below the roots (toolbar).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.CollapseAllCommand)]
    internal sealed class CollapseAllCommand : BaseCommand<CollapseAllCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            // When no control instance exists, Instance is null and the call is skipped, so the
            // command has no effect.
            FileViewControl.Instance?.CollapseAll();
            return Task.CompletedTask;
        }
    }
}

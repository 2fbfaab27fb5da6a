/*
 * Pastes clipboard items through the tree control. The command is enabled only while the control
 * reports that a paste is possible.
 */
using System;
using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Moves or copies the clipboard's files into the targeted folder (all menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.PasteCommand)]
    internal sealed class PasteCommand : BaseCommand<PasteCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            FileViewControl.Instance?.PasteFromClipboard();
            return Task.CompletedTask;
        }

        protected override void BeforeQueryStatus(EventArgs e)
        {
            // Comparing with true turns a missing control (null) into false, so the command is
            // disabled when there is no tree.
            Command.Enabled = FileViewControl.Instance?.CanPaste == true;
        }
    }
}

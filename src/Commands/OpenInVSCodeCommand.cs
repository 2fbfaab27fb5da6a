/*
 * Opens the control's target item in VS Code. This is the only async command body here, because
 * the launch itself is awaited.
 */
using System.Threading.Tasks;
using FileView.Services;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Opens the targeted item in VS Code (all menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.OpenInVSCodeCommand)]
    internal sealed class OpenInVSCodeCommand : BaseCommand<OpenInVSCodeCommand>
    {
        protected override async Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            if (FileViewControl.Instance?.TargetItem is { } item)
            {
                // Awaited, so the command's task completes only after OpenInVSCodeAsync does.
                await FileOperations.OpenInVSCodeAsync(item);
            }
        }
    }
}

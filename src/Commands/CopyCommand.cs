using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Puts the selected items on the clipboard to be copied (file and folder menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.CopyCommand)]
    internal sealed class CopyCommand : BaseCommand<CopyCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            FileViewControl.Instance?.CopyToClipboard();
            return Task.CompletedTask;
        }
    }
}

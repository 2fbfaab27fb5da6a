using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Puts the selected items on the clipboard to be moved (file and folder menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.CutCommand)]
    internal sealed class CutCommand : BaseCommand<CutCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            FileViewControl.Instance?.CutToClipboard();
            return Task.CompletedTask;
        }
    }
}

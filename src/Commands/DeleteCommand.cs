using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Sends the selected items to the Recycle Bin (file and folder menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.DeleteCommand)]
    internal sealed class DeleteCommand : BaseCommand<DeleteCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            FileViewControl.Instance?.DeleteSelection();
            return Task.CompletedTask;
        }
    }
}

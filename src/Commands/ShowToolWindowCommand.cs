using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Shows the File View tool window (View > Other Windows > File View).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.ShowToolWindowCommand)]
    internal sealed class ShowToolWindowCommand : BaseCommand<ShowToolWindowCommand>
    {
        protected override async Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            await FileViewToolWindow.ShowAsync();
        }
    }
}

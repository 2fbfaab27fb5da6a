using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Creates a file in the targeted folder and starts renaming it (folder and root menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.NewFileCommand)]
    internal sealed class NewFileCommand : BaseCommand<NewFileCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            FileViewControl.Instance?.CreateNewItem(isDirectory: false);
            return Task.CompletedTask;
        }
    }
}

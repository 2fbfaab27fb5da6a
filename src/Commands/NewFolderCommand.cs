using System.Threading.Tasks;
using FileView.ToolWindows;
using Microsoft.VisualStudio.Shell;

namespace FileView.Commands
{
    /// <summary>Creates a folder in the targeted folder and starts renaming it (folder and root menus).</summary>
    [Command(PackageGuids.FileViewString, PackageIds.NewFolderCommand)]
    internal sealed class NewFolderCommand : BaseCommand<NewFolderCommand>
    {
        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            FileViewControl.Instance?.CreateNewItem(isDirectory: true);
            return Task.CompletedTask;
        }
    }
}

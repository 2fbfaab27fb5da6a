using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FileView.Models;
using FileView.Services;
using Xunit;

namespace FileView.Tests
{
    /// <summary>Show All Files and search visibility of git-ignored rows.</summary>
    public class VisibilityTests
    {
        [Fact]
        public async Task Ignored_rows_stay_hidden_until_show_all_files()
        {
            using var temp = new TempFolder();
            temp.Git("", "init -q");
            temp.File(".gitignore", "bin/\n");
            temp.File("bin/Debug/app.dll");
            temp.File("Program.cs");
            await GitStatusService.Instance.RefreshAsync(new[] { temp.Root }, CancellationToken.None);
            var root = Tree.Root(temp.Root);
            var bin = root.Child("bin");
            var program = root.Child("Program.cs");

            Assert.Equal(GitStatus.Ignored, bin.GitStatus);
            Assert.False(bin.IsVisible);
            Assert.True(program.IsVisible);

            // Clearing a search sets every row visible again; that must not reveal ignored rows.
            bin.IsVisible = true;
            Assert.False(bin.IsVisible);

            root.SetShowIgnoredFiles(true);
            Assert.True(bin.IsVisible);
            // Rows loaded later take the setting of their parent.
            Assert.True(Assert.Single(Tree.Load(bin).Children).IsVisible);

            root.SetShowIgnoredFiles(false);
            Assert.Equal(new[] { false, false }, new[] { bin, bin.Children[0] }.Select(i => i.IsVisible));

            // The search filter's answer still counts while ignored rows are shown.
            root.SetShowIgnoredFiles(true);
            program.IsVisible = false;
            Assert.False(program.IsVisible);
        }
    }
}

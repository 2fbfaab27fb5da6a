/*
 * Checks EnumerateVisibleSubtree, which yields rows in display order: the root, then depth first
 * with folders before files. It descends only into expanded folders and leaves out rows marked not
 * visible, together with everything under them.
 */
using System.Linq;
using Xunit;

namespace FileView.Tests
{
    /// <summary>Range selection runs over the rows a user sees, in order.</summary>
    public class RangeSelectionTests
    {
        [Fact]
        public void Visible_rows_skip_collapsed_folders_and_hidden_rows()
        {
            using var temp = new TempFolder();
            temp.File("open/a.txt");
            temp.File("open/hidden.txt");
            temp.File("closed/b.txt");
            temp.File("z.txt");
            var root = Tree.Root(temp.Root);
            var open = Tree.Load(root.Child("open"));
            open.IsExpanded = true;
            // closed is loaded but never expanded, so b.txt does not appear.
            Tree.Load(root.Child("closed"));
            open.Child("hidden.txt").IsVisible = false;

            Assert.Equal(
                new[] { root.Name, "closed", "open", "a.txt", "z.txt" },
                root.EnumerateVisibleSubtree().Select(i => i.Name));

            // A hidden folder hides its rows too.
            open.IsVisible = false;
            Assert.Equal(new[] { root.Name, "closed", "z.txt" }, root.EnumerateVisibleSubtree().Select(i => i.Name));
        }
    }
}

/*
 * Tests how FileSystemItem merges a fresh DirectoryScanner.Scan result into rows already in the
 * tree, and how FindLoadedDirectory walks the tree. A row whose name and kind survive stays the
 * same object, with its state and loaded children. Vanished rows go, new ones are added in scan
 * order, and folders whose children were never loaded stay unloaded.
 */
using System.IO;
using System.Linq;
using FileView.Services;
using Xunit;

namespace FileView.Tests
{
    /// <summary>Expanding, refreshing and live updates: a new scan merged into loaded folders.</summary>
    public class RefreshTests
    {
        [Fact]
        public void Refresh_keeps_surviving_rows_drops_vanished_and_adds_new_in_order()
        {
            using var temp = new TempFolder();
            temp.File("keep/inner.txt");
            temp.File("b.txt");
            temp.File("gone.txt");
            var root = Tree.Root(temp.Root);
            var keep = Tree.Load(root.Child("keep"));
            keep.IsExpanded = true;
            var b = root.Child("b.txt");
            b.IsSelected = true;

            File.Delete(temp.P("gone.txt"));
            temp.File("a.txt");
            temp.Folder("new");
            // The scan lists keep and new before a.txt and b.txt, and the merge follows that order
            // instead of appending new rows at the end.
            root.RefreshChildren(DirectoryScanner.Scan(temp.Root));

            Assert.Equal(new[] { "keep", "new", "a.txt", "b.txt" }, root.Children.Select(c => c.Name));
            Assert.Same(keep, root.Children[0]);
            Assert.True(keep.IsExpanded);
            Assert.Equal(new[] { "inner.txt" }, keep.Children.Select(c => c.Name));
            Assert.Same(b, root.Children[3]);
            Assert.True(b.IsSelected);
            // An added row gets the folder it was merged into as its Parent.
            Assert.Same(root, root.Child("new").Parent);
        }

        [Fact]
        public void Refresh_replaces_a_file_that_became_a_folder_and_leaves_unloaded_folders_alone()
        {
            using var temp = new TempFolder();
            temp.File("item");
            temp.File("closed/x.txt");
            var root = Tree.Root(temp.Root);
            var file = root.Child("item");

            File.Delete(temp.P("item"));
            temp.Folder("item");
            root.RefreshChildren(DirectoryScanner.Scan(temp.Root));

            // The name is the same but the kind changed, so the file row is replaced by a new
            // folder row rather than kept.
            Assert.NotSame(file, root.Child("item"));
            Assert.True(root.Child("item").IsDirectory);

            var closed = root.Child("closed");
            // closed was never loaded, so a refresh of it must not load its children.
            closed.RefreshChildren(DirectoryScanner.Scan(closed.FullPath));
            Assert.False(closed.ChildrenLoaded);
            Assert.Empty(closed.EnumerateLoadedDescendants());
        }

        [Fact]
        public void FindLoadedDirectory_walks_only_through_loaded_folders()
        {
            using var temp = new TempFolder();
            temp.File("a/b/c/file.txt");
            var root = Tree.Root(temp.Root);
            var a = Tree.Load(root.Child("a"));
            var b = a.Child("b");

            // A trailing separator on the query still finds the root itself.
            Assert.Same(root, root.FindLoadedDirectory(temp.Root + Path.DirectorySeparatorChar));
            // Only the part below the root is upper-cased, so this passes only if the walk matches
            // names ignoring case.
            Assert.Same(b, root.FindLoadedDirectory(temp.P("A/B").ToUpperInvariant().Replace(temp.Root.ToUpperInvariant(), temp.Root)));
            // b is known but not loaded, so nothing below it is found.
            Assert.Null(root.FindLoadedDirectory(temp.P("a/b/c")));
            Tree.Load(b);
            Assert.Same(b.Child("c"), root.FindLoadedDirectory(temp.P("a/b/c")));
            // A file's path is not a folder, so nothing is returned.
            Assert.Null(root.FindLoadedDirectory(temp.P("a/b/c/file.txt")));
            // A path that only starts with the root's text lies outside the tree.
            Assert.Null(root.FindLoadedDirectory(temp.Root + "-sibling"));
        }
    }
}

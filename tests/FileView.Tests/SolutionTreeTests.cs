/*
 * Tests how the solution's roots are formed: the solution folder first, then each folder listed in
 * its .folders.json, resolved through FoldersConfig and loaded with Tree.Root. It also covers how
 * leniently the config file is read and how it is written back. Finally it checks the order
 * DirectoryScanner lists entries in, which is the order the rows appear.
 */
using System.IO;
using System.Linq;
using FileView.Services;
using Xunit;

namespace FileView.Tests
{
    /// <summary>Showing the solution's tree: the primary folder and the folders of .folders.json.</summary>
    public class SolutionTreeTests
    {
        [Fact]
        public void Primary_folder_and_configured_folders_load_as_roots()
        {
            using var temp = new TempFolder();
            string solution = temp.Folder("ws");
            temp.File("ws/src/App.cs");
            temp.File("ws/readme.md");
            string shared = temp.Folder("shared");
            // The configured path is relative to the solution folder and resolves to its sibling,
            // shared.
            temp.File("ws/.folders.json", "{ \"folders\": [ \"../shared\" ] }");

            // As LoadRootAsync resolves the roots: the primary folder, then each configured one.
            var roots = new[] { solution }
                .Concat(FoldersConfig.LoadRelativePaths(solution).Select(p => FoldersConfig.ToAbsolutePath(solution, p)))
                .Select(path => Tree.Root(path))
                .ToList();

            // The roots keep the config's order, after the primary folder.
            Assert.Equal(new[] { solution, Path.GetFullPath(shared) }, roots.Select(r => r.FullPath));
            Assert.Equal("ws", roots[0].Name);
            Assert.True(roots[0].IsRoot);
            // Folders come before files, and .folders.json is listed like any other file.
            Assert.Equal(new[] { "src", ".folders.json", "readme.md" }, roots[0].Children.Select(c => c.Name));

            // An unexpanded folder shows an expander through a placeholder no enumeration returns.
            var src = roots[0].Child("src");
            Assert.False(src.ChildrenLoaded);
            Assert.Single(src.Children);
            Assert.Equal(0, src.Children[0].ContextMenuId);
            // EnumerateLoadedDescendants leaves out the placeholder under src, so only the three
            // real rows come back.
            Assert.Equal(new[] { "src", ".folders.json", "readme.md" }, roots[0].EnumerateLoadedDescendants().Select(c => c.Name));
            Assert.Equal(new[] { "App.cs" }, Tree.Load(src).Children.Select(c => c.Name));
        }

        [Fact]
        public void Config_reading_is_lenient_and_skips_blank_entries()
        {
            using var temp = new TempFolder();
            string absolute = temp.Folder("elsewhere");
            temp.File(".folders.json",
                "// shared folders\n{ \"Folders\": [ \" src \", \"\", \"   \", \"../shared\", \"" + absolute.Replace("\\", "\\\\") + "\", ], }");

            var stored = FoldersConfig.LoadRelativePaths(temp.Root);

            // Entries are trimmed and blank ones dropped, while an absolute path is kept as given.
            Assert.Equal(new[] { "src", "../shared", absolute }, stored);
            Assert.Equal(temp.P("src"), FoldersConfig.ToAbsolutePath(temp.Root, "src"));
            Assert.Equal(absolute, FoldersConfig.ToAbsolutePath(temp.Root, absolute));
            // A blank stored path resolves to null rather than to the solution folder.
            Assert.Null(FoldersConfig.ToAbsolutePath(temp.Root, " "));
        }

        [Fact]
        public void Config_reading_gives_nothing_for_a_missing_or_broken_file()
        {
            using var temp = new TempFolder();
            // With no .folders.json, the result is an empty list rather than an error.
            Assert.Empty(FoldersConfig.LoadRelativePaths(temp.Root));

            // Unterminated JSON also gives an empty list instead of throwing.
            temp.File(".folders.json", "{ \"folders\": [ \"src\" ");
            Assert.Empty(FoldersConfig.LoadRelativePaths(temp.Root));
        }

        [Fact]
        public void Config_writing_keeps_order_deduplicates_and_uses_forward_slashes()
        {
            using var temp = new TempFolder();

            // Duplicates are found after separators become '/' and with case ignored: "lib/b" and
            // "app" repeat earlier entries, so the first spelling is kept. The empty entry is
            // dropped.
            FoldersConfig.SaveRelativePaths(temp.Root, new[] { @"lib\b", "App", "lib/b", "", "app" });

            // The user's order is kept, so the roots come back in the order they were shown.
            Assert.Equal(new[] { "lib/b", "App" }, FoldersConfig.LoadRelativePaths(temp.Root));
            Assert.DoesNotContain("\\", File.ReadAllText(temp.P(".folders.json")));
        }

        [Fact]
        public void Scanner_lists_folders_then_files_each_ignoring_case()
        {
            using var temp = new TempFolder();
            temp.File("b.txt");
            temp.File("A.txt");
            temp.Folder("zeta");
            temp.Folder("Alpha");

            // Folders and files are each sorted ignoring case, so Alpha comes before zeta and
            // A.txt before b.txt.
            Assert.Equal(new[] { "Alpha", "zeta", "A.txt", "b.txt" }, DirectoryScanner.Scan(temp.Root).Select(e => e.Name));
            Assert.Equal(new[] { true, true, false, false }, DirectoryScanner.Scan(temp.Root).Select(e => e.IsDirectory));
            // Scanning a missing folder gives an empty list rather than an exception.
            Assert.Empty(DirectoryScanner.Scan(temp.P("missing")));
        }
    }
}

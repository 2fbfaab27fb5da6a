/*
 * Checks the path rules of PathHelper and FoldersConfig with fixed strings, touching the disk only
 * for the storage round trip. It covers which names rename accepts and how relative paths,
 * ancestry, trailing separators and leaf names come out. It also covers how a configured folder is
 * stored relative to the solution folder and read back.
 */
using System.IO;
using FileView.Services;
using Xunit;

namespace FileView.Tests
{
    /// <summary>Rename's name rules, Copy Relative Path, and how configured folders are stored.</summary>
    public class PathRulesTests
    {
        /// <summary>
        /// Expected results are built with the platform separator, the one the helpers return.
        /// </summary>
        private static readonly string Sep = Path.DirectorySeparatorChar.ToString();

        /// <summary>
        /// Each case breaks a different rule: a separator, a control character, the .. name, a
        /// trailing dot, a reserved device name with an extension, and a name made only of a space.
        /// </summary>
        [Theory]
        [InlineData("a/b")]
        [InlineData("a\tb")]
        [InlineData("..")]
        [InlineData("name.")]
        [InlineData("lpt9.txt")]
        [InlineData(" ")]
        public void Rename_rejects_names_that_windows_forbids(string name)
        {
            // A rejection must always come with a non-empty message.
            Assert.False(PathHelper.IsValidName(name, out string? error));
            Assert.False(string.IsNullOrEmpty(error));
        }

        /// <summary>
        /// CONSOLE and COM10 only resemble the reserved device names CON and COM1 to COM9, and a
        /// leading dot is allowed, so all three pass.
        /// </summary>
        [Theory]
        [InlineData(".gitignore")]
        [InlineData("CONSOLE.txt")]
        [InlineData("COM10")]
        public void Rename_accepts_ordinary_names(string name)
        {
            Assert.True(PathHelper.IsValidName(name, out string? error));
            Assert.Null(error);
        }

        [Fact]
        public void Relative_paths_match_dotnets_answers()
        {
            // Case and a trailing separator are ignored, so a folder taken relative to itself
            // gives ".".
            Assert.Equal(".", PathHelper.GetRelativePath(@"C:\ws", @"c:\WS\"));
            Assert.Equal("sub" + Sep + "x.cs", PathHelper.GetRelativePath(@"C:\ws\", @"C:\ws\sub\x.cs"));
            Assert.Equal(".." + Sep + "shared", PathHelper.GetRelativePath(@"C:\ws", @"C:\shared"));
            // ws2 only starts with the text of ws, so it is a sibling reached through "..", not a
            // child.
            Assert.Equal(".." + Sep + "ws2", PathHelper.GetRelativePath("/src/ws", "/src/ws2"));
            // Paths on different drives have no relative form, so the target comes back absolute.
            Assert.Equal(@"D:\other", PathHelper.GetRelativePath(@"C:\ws", @"D:\other"));
        }

        [Fact]
        public void Ancestry_counts_whole_segments_only()
        {
            // Case is ignored, so c:\SRC\app\x.cs counts as inside C:\src.
            Assert.True(PathHelper.IsDescendantOrSelf(@"C:\src", @"c:\SRC\app\x.cs"));
            Assert.True(PathHelper.IsDescendantOrSelf(@"C:\src\", @"C:\src"));
            // A drive root or "/" already ends in a separator and still counts as the ancestor.
            Assert.True(PathHelper.IsDescendantOrSelf(@"C:\", @"C:\src"));
            Assert.True(PathHelper.IsDescendantOrSelf("/", "/tmp"));
            // C:\src2 shares a text prefix with C:\src but not a whole segment, so it is not
            // inside it.
            Assert.False(PathHelper.IsDescendantOrSelf(@"C:\src", @"C:\src2"));
            Assert.False(PathHelper.IsDescendantOrSelf(@"C:\src\app", @"C:\src"));
            // An empty ancestor matches no path.
            Assert.False(PathHelper.IsDescendantOrSelf("", @"C:\src"));
        }

        [Fact]
        public void Trailing_separators_go_but_roots_stay_whole()
        {
            // Every trailing separator is removed, not only the last one.
            Assert.Equal(@"C:\a\b", PathHelper.TrimTrailingSeparator(@"C:\a\b\\"));
            // A root keeps its separator, since "C:" alone would name the drive's current folder
            // rather than its root.
            Assert.Equal(@"C:\", PathHelper.TrimTrailingSeparator(@"C:\"));
            Assert.Equal("/", PathHelper.TrimTrailingSeparator("/"));
            Assert.Equal("b", PathHelper.GetLeafName(@"C:\a\b\"));
            Assert.Equal("b", PathHelper.GetLeafName("/a/b"));
        }

        [Fact]
        public void Stored_folders_are_relative_inside_the_solution_folder_and_absolute_beside_it()
        {
            using var temp = new TempFolder();
            string ws = temp.Folder("ws");

            // A folder inside the solution folder is stored relative to it, still with the
            // platform separator at this stage.
            Assert.Equal("lib" + Sep + "a", FoldersConfig.ToStoragePath(ws, temp.P("ws/lib/a")));
            Assert.Equal(".." + Sep + "shared", FoldersConfig.ToStoragePath(ws, temp.P("shared")));
            // The solution folder itself is never stored as ".".
            Assert.Equal(ws, FoldersConfig.ToStoragePath(ws, ws));

            // Saving rewrites separators as '/', and that is the form LoadRelativePaths returns;
            // ToAbsolutePath then turns it back into the full path.
            FoldersConfig.SaveRelativePaths(ws, new[] { FoldersConfig.ToStoragePath(ws, temp.P("shared")) });
            Assert.Equal(new[] { "../shared" }, FoldersConfig.LoadRelativePaths(ws));
            Assert.Equal(temp.P("shared"), FoldersConfig.ToAbsolutePath(ws, "../shared"));
        }
    }
}

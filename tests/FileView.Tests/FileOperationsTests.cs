/*
 * Exercises FileOperations against a real temporary folder. It creates files and folders under
 * names from PathHelper.GetUniqueNewPath, refuses a name already taken, and moves or copies files
 * and whole folder trees into a target folder. Each test lays out its files with TempFolder and
 * asserts on the disk afterwards. The order of calls within a test matters, because each step sees
 * the files the step before it left.
 */
using System.IO;
using FileView.Services;
using Xunit;

namespace FileView.Tests
{
    /// <summary>New file and folder, and paste and drag-drop, on the file system.</summary>
    public class FileOperationsTests
    {
        [Fact]
        public void New_items_take_the_first_free_name()
        {
            using var temp = new TempFolder();

            // As CreateNewItemAsync names them.
            string file = FileOperations.CreateFile(temp.Root, PathHelper.GetLeafName(PathHelper.GetUniqueNewPath(temp.Root, "NewFile.txt")));
            // NewFile.txt now exists, so the same call yields the next free name, with the counter
            // placed before the extension: "NewFile (2).txt".
            string second = FileOperations.CreateFile(temp.Root, PathHelper.GetLeafName(PathHelper.GetUniqueNewPath(temp.Root, "NewFile.txt")));
            string folder = FileOperations.CreateFolder(temp.Root, PathHelper.GetLeafName(PathHelper.GetUniqueNewPath(temp.Root, "NewFolder")));
            // The folder name has no extension, so the counter goes at the end of the whole name:
            // "NewFolder (2)".
            string folder2 = FileOperations.CreateFolder(temp.Root, PathHelper.GetLeafName(PathHelper.GetUniqueNewPath(temp.Root, "NewFolder")));

            Assert.Equal(temp.P("NewFile.txt"), file);
            Assert.Equal(temp.P("NewFile (2).txt"), second);
            Assert.Equal(temp.P("NewFolder"), folder);
            Assert.Equal(temp.P("NewFolder (2)"), folder2);
            Assert.True(File.Exists(second));
            Assert.True(Directory.Exists(folder2));
        }

        [Fact]
        public void Creating_a_taken_name_fails()
        {
            using var temp = new TempFolder();
            // A file named taken blocks both a new file and a new folder of that name.
            temp.File("taken");

            // CreateFile must throw rather than overwrite or choose another name; finding a free
            // name is left to GetUniqueNewPath.
            Assert.Throws<IOException>(() => FileOperations.CreateFile(temp.Root, "taken"));
            Assert.Throws<IOException>(() => FileOperations.CreateFolder(temp.Root, "taken"));
        }

        [Fact]
        public void Move_carries_files_and_folders_but_never_over_a_taken_name()
        {
            using var temp = new TempFolder();
            string file = temp.File("a.txt", "a");
            temp.File("folder/inner.txt");
            string target = temp.Folder("target");

            // Move puts the item inside target under its own name, and a folder moves with all its
            // contents.
            FileOperations.Move(file, target);
            FileOperations.Move(temp.P("folder"), target);
            Assert.Equal("a", File.ReadAllText(temp.P("target/a.txt")));
            Assert.True(File.Exists(temp.P("target/folder/inner.txt")));
            Assert.False(File.Exists(file));

            // A drop on the item's own folder leaves it where it is.
            FileOperations.Move(temp.P("target/a.txt"), target);
            Assert.True(File.Exists(temp.P("target/a.txt")));

            temp.File("a.txt", "other");
            // target/a.txt already exists, so moving a second a.txt there must throw, and the next
            // line checks that the first one still holds "a".
            Assert.Throws<IOException>(() => FileOperations.Move(temp.P("a.txt"), target));
            Assert.Equal("a", File.ReadAllText(temp.P("target/a.txt")));
        }

        [Fact]
        public void Copy_never_overwrites_and_copies_folders_whole()
        {
            using var temp = new TempFolder();
            string file = temp.File("a.txt", "new");
            temp.File("lib/sub/deep.txt", "deep");
            string target = temp.Folder("target");
            temp.File("target/a.txt", "old");
            temp.File("target/.gitignore");

            // target already holds an a.txt containing "old", so this copy lands as "a (2).txt"
            // instead of overwriting it.
            FileOperations.Copy(file, target);
            FileOperations.Copy(temp.P("lib"), target);
            // The second copy of lib finds that name taken and goes to "lib (2)", taking its whole
            // subtree with it.
            FileOperations.Copy(temp.P("lib"), target);
            // Copying a file into its own folder also needs a new name; for a name that starts
            // with a dot, the counter goes after the whole name, giving ".gitignore (2)".
            FileOperations.Copy(temp.P("target/.gitignore"), target);

            Assert.Equal("old", File.ReadAllText(temp.P("target/a.txt")));
            Assert.Equal("new", File.ReadAllText(temp.P("target/a (2).txt")));
            Assert.Equal("deep", File.ReadAllText(temp.P("target/lib/sub/deep.txt")));
            Assert.Equal("deep", File.ReadAllText(temp.P("target/lib (2)/sub/deep.txt")));
            Assert.True(File.Exists(temp.P("target/.gitignore (2)")));
        }
    }
}

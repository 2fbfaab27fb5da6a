using System;
using System.Diagnostics;
using System.IO;
using FileView.Models;
using FileView.Services;
using Microsoft.VisualStudio.Imaging.Interop;
using Xunit;

// GitStatusService.Instance is process-wide, as in the extension, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileView.Tests
{
    /// <summary>A temporary folder with helpers to lay out files; deleted on dispose.</summary>
    internal sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "fileview-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public string Root { get; }

        /// <summary>Full path of a '/'-separated relative path.</summary>
        public string P(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>Creates the file (and its folders) with the given text; returns its full path.</summary>
        public string File(string relative, string text = "")
        {
            string path = P(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        public string Folder(string relative) => Directory.CreateDirectory(P(relative)).FullName;

        /// <summary>Runs git in <paramref name="relative"/> and fails the test if git fails.</summary>
        public string Git(string relative, string arguments)
        {
            var startInfo = new ProcessStartInfo("git", arguments)
            {
                WorkingDirectory = P(relative),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["GIT_AUTHOR_NAME"] = startInfo.EnvironmentVariables["GIT_COMMITTER_NAME"] = "Test";
            startInfo.EnvironmentVariables["GIT_AUTHOR_EMAIL"] = startInfo.EnvironmentVariables["GIT_COMMITTER_EMAIL"] = "test@example.invalid";
            using Process process = Process.Start(startInfo);
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, $"git {arguments}: {error}");
            return output;
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Builds tree nodes as the control does, with the real scanner; icons come from a resolver of
    /// the test's own, since IconProvider asks Visual Studio's image service.
    /// </summary>
    internal static class Tree
    {
        private sealed class NoIcons : IIconResolver
        {
            public ImageMoniker GetIcon(string fullPath, string name, bool isDirectory) => default;

            public ImageMoniker GetExpandedIcon(string fullPath, string name, bool isDirectory) => default;
        }

        /// <summary>A root loaded from disk, like FileViewControl.CreateRootItem and LoadRootAsync.</summary>
        public static FileSystemItem Root(string path)
        {
            var root = new FileSystemItem(path, true, null, false, new NoIcons(), GitStatusService.Instance, showsGitStatusGutter: false);
            root.SetShowIgnoredFiles(false);
            root.RefreshGitStatus();
            Load(root);
            root.IsExpanded = true;
            return root;
        }

        /// <summary>Loads a folder's children from disk, as expanding it does.</summary>
        public static FileSystemItem Load(FileSystemItem folder)
        {
            folder.EnsureChildrenLoaded(DirectoryScanner.Scan(folder.FullPath));
            return folder;
        }

        /// <summary>The loaded child with this name.</summary>
        public static FileSystemItem Child(this FileSystemItem parent, string name) =>
            Assert.Single(parent.Children, c => c.Name == name);
    }
}

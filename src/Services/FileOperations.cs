/*
 * Carries out file actions for the tree: opening items in the editor, Explorer or VS Code, copying
 * paths to the clipboard, and deleting, creating, renaming, moving and copying files and folders
 * on disk. Delete and rename first call CloseOpenDocumentsAsync, which reads the running document
 * table on the UI thread and closes editor frames at or under the target path. They then do the
 * disk work on a thread-pool thread. Deletion goes through the shell's SHFileOperation so items
 * land in the Recycle Bin. Most failures are logged and shown in a message box, but CreateFile,
 * CreateFolder and Move throw IOException on a name clash for the caller to handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using FileView.Models;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace FileView.Services
{
    internal static class FileOperations
    {
        /// <summary>
        /// Sequential layout with Unicode strings matches the wide-character shell structure, so
        /// each string field is marshaled as a wide-character pointer in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public int wFunc;
            public string pFrom;
            public string pTo;
            public short fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        /// <summary>
        /// FO_DELETE selects the delete operation, and FOF_ALLOWUNDO turns that delete into a move
        /// to the Recycle Bin instead of a permanent removal.
        /// </summary>
        private const int FO_DELETE = 3;
        private const int FOF_ALLOWUNDO = 0x40;

        /// <summary>
        /// These suppress the shell's own confirmation and progress UI, because DeleteAsync has
        /// already asked the user through a Visual Studio message box.
        /// </summary>
        private const int FOF_NOCONFIRMATION = 0x10;
        private const int FOF_SILENT = 0x04;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT fileOp);

        /// <summary>Open a folder expands it; anything else opens in the editor.</summary>
        public static async Task OpenAsync(FileSystemItem item)
        {
            // A folder is never opened as a document; its expansion state is toggled so the tree
            // shows or hides its children.
            if (item.IsDirectory)
            {
                item.IsExpanded = !item.IsExpanded;
                return;
            }

            await VS.Documents.OpenAsync(item.FullPath);
        }

        /// <summary>Open every selected file in the editor (folders are skipped).</summary>
        public static async Task OpenAsync(IReadOnlyList<FileSystemItem> items)
        {
            // A single selection goes through the single-item overload, so one selected folder
            // still toggles. With several items, folders are skipped and files open one after
            // another; an empty list opens nothing.
            if (items.Count == 1)
            {
                await OpenAsync(items[0]);
                return;
            }

            foreach (FileSystemItem item in items.Where(i => !i.IsDirectory))
            {
                await VS.Documents.OpenAsync(item.FullPath);
            }
        }

        /// <summary>Reveal the item in Windows Explorer, selecting it.</summary>
        public static void OpenInExplorer(FileSystemItem item)
        {
            // Explorer opens a folder path directly, while "/select," opens the parent folder with
            // the file highlighted. Both paths are quoted so spaces inside them survive argument
            // parsing.
            string arguments = item.IsDirectory
                ? $"\"{item.FullPath}\""
                : $"/select,\"{item.FullPath}\"";

            StartProcess(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
        }

        /// <summary>
        /// Open the item in VS Code, started directly without a console window.
        /// </summary>
        public static async Task OpenInVSCodeAsync(FileSystemItem item)
        {
            // The search probes every PATH entry and several install folders on disk, so it runs
            // on a thread-pool thread to keep the UI responsive.
            string codePath = await Task.Run(FindVSCode);
            if (codePath == null)
            {
                await VS.MessageBox.ShowErrorAsync("File View", "Could not find VS Code on PATH or in common install locations.");
                return;
            }

            // Shell execution is off because codePath is a concrete executable or script path, and
            // CreateNoWindow prevents a console window from appearing for the launched process.
            StartProcess(new ProcessStartInfo(codePath, $"\"{item.FullPath}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        /// <summary>Copy the full path of the selected items to the clipboard (one per line).</summary>
        public static void CopyPath(IReadOnlyList<FileSystemItem> items)
        {
            // An empty selection leaves whatever is already on the clipboard untouched.
            if (items.Count == 0)
            {
                return;
            }

            // For example, two items C:\a\x.cs and C:\a\y.cs become two lines of text on the
            // clipboard.
            SetClipboardText(string.Join(Environment.NewLine, items.Select(i => i.FullPath)));
        }

        /// <summary>Copy paths relative to the workspace root (ones that can't be made relative fall back to the full path).</summary>
        public static void CopyRelativePath(IReadOnlyList<FileSystemItem> items, string rootPath)
        {
            if (items.Count == 0)
            {
                return;
            }

            // Without a root there is nothing to be relative to, so full paths are copied instead.
            if (string.IsNullOrEmpty(rootPath))
            {
                CopyPath(items);
                return;
            }

            var paths = new List<string>(items.Count);
            // Failures are handled per item, so the output still has one line per item in
            // selection order. Only the item that could not be made relative falls back to its
            // full path.
            foreach (FileSystemItem item in items)
            {
                try
                {
                    paths.Add(PathHelper.GetRelativePath(rootPath, item.FullPath));
                }
                catch (Exception ex)
                {
                    ex.LogError();
                    paths.Add(item.FullPath);
                }
            }

            SetClipboardText(string.Join(Environment.NewLine, paths));
        }

        private static void SetClipboardText(string text)
        {
            try
            {
                // The WPF clipboard call can throw when another process holds the clipboard open,
                // so the failure is reported rather than allowed to escape a command handler.
                System.Windows.Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                ex.LogError();
                VS.MessageBox.ShowError("File View", "Could not copy to the clipboard. Another application may be using it.");
            }
        }

        private static void StartProcess(ProcessStartInfo startInfo)
        {
            try
            {
                // A missing or blocked executable surfaces here; the message names the file that
                // could not be started.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                ex.LogError();
                VS.MessageBox.ShowError("File View", $"Could not start '{startInfo.FileName}': {ex.Message}");
            }
        }

        /// <summary>Move a single item to the Recycle Bin. Returns false for the root or if the user cancels.</summary>
        public static Task<bool> DeleteAsync(FileSystemItem item) => DeleteAsync(new[] { item });

        /// <summary>
        /// Move the given items to the Recycle Bin in a single prompt/operation. Returns false
        /// if nothing was deleted (nothing deletable, user cancelled, or the delete failed).
        /// </summary>
        public static async Task<bool> DeleteAsync(IReadOnlyList<FileSystemItem> items)
        {
            // Never delete a root or an item without a parent.
            var deletable = items.Where(i => i.Parent != null && !i.IsRoot).ToList();
            // When every selected item is a root or has no parent, the method returns before any
            // prompt is shown.
            if (deletable.Count == 0)
            {
                return false;
            }

            // One item is named with its kind, for example "Move the file 'a.cs' to the Recycle
            // Bin?"; several items are only counted.
            string message = deletable.Count == 1
                ? $"Move the {(deletable[0].IsDirectory ? "folder" : "file")} '{deletable[0].Name}' to the Recycle Bin?"
                : $"Move these {deletable.Count} items to the Recycle Bin?";

            if (!await VS.MessageBox.ShowConfirmAsync("File View", message))
            {
                return false;
            }

            try
            {
                // Open editors under each path are closed before the delete, so documents are not
                // left pointing at files that no longer exist. The user is offered a save for
                // unsaved edits at this point.
                foreach (FileSystemItem item in deletable)
                {
                    await CloseOpenDocumentsAsync(item.FullPath);
                }

                // All paths go into one shell call, so the whole selection is one Recycle Bin
                // operation behind the single prompt.
                var paths = deletable.Select(i => i.FullPath).ToArray();
                await Task.Run(() => SendToRecycleBin(paths));
                return true;
            }
            catch (Exception ex)
            {
                // SendToRecycleBin throws on a non-zero shell result or an aborted operation. That
                // exception, like any other, ends here as a logged error, a message box and a
                // false return.
                await ex.LogAsync();
                await VS.MessageBox.ShowErrorAsync("File View", $"Failed to delete: {ex.Message}");
                return false;
            }
        }

        /// <summary>Create an empty file inside <paramref name="directory"/>; returns its path.</summary>
        public static string CreateFile(string directory, string name)
        {
            // Both a file and a folder with that name count as a clash, because the two cannot
            // share a name in one folder.
            string path = Path.Combine(directory, name);
            if (File.Exists(path) || Directory.Exists(path))
            {
                throw new IOException($"'{name}' already exists in this folder.");
            }

            // The stream from File.Create is disposed at once, so the new zero-length file is not
            // left locked.
            using (File.Create(path)) { }
            return path;
        }

        /// <summary>Create a folder inside <paramref name="directory"/>; returns its path.</summary>
        public static string CreateFolder(string directory, string name)
        {
            // Directory.CreateDirectory succeeds without error on an existing folder, so this
            // explicit check is what reports a duplicate name to the caller.
            string path = Path.Combine(directory, name);
            if (File.Exists(path) || Directory.Exists(path))
            {
                throw new IOException($"'{name}' already exists in this folder.");
            }

            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Rename a file or folder in place (its parent folder is unchanged); returns the new
        /// path, or null if the rename failed or the name is taken.
        /// </summary>
        public static async Task<string> RenameAsync(string path, string newName)
        {
            // The trailing separator is trimmed first so that a folder path like C:\a\b\ yields
            // its parent C:\a and not C:\a\b. A path with no parent directory makes the method
            // return null.
            string? directory = Path.GetDirectoryName(PathHelper.TrimTrailingSeparator(path));
            if (string.IsNullOrEmpty(directory))
            {
                return null;
            }

            string destination = Path.Combine(directory, newName);
            // An unchanged name returns the original path without touching the disk or showing a
            // dialog.
            if (string.Equals(path, destination, StringComparison.Ordinal))
            {
                return path;
            }

            // Renaming to a name that only differs in letter case targets our own path on a
            // case-insensitive file system, so the existence check must not count that as a clash.
            bool caseOnlyRename = string.Equals(path, destination, StringComparison.OrdinalIgnoreCase);
            // The existence probe runs off the UI thread. A clash shows an error and returns null
            // without closing any documents.
            if (!caseOnlyRename && await Task.Run(() => File.Exists(destination) || Directory.Exists(destination)))
            {
                await VS.MessageBox.ShowErrorAsync("File View", $"'{newName}' already exists in this folder.");
                return null;
            }

            try
            {
                // CloseOpenDocumentsAsync switches to the main thread and closes editors at or
                // below the path. It reports whether any were closed so a renamed file can be
                // reopened afterwards.
                bool wasOpen = await CloseOpenDocumentsAsync(path);

                // The lambda returns true only when a file was moved and false for a folder. As a
                // result only a renamed file is reopened, and documents closed inside a renamed
                // folder stay closed.
                bool renamed = await Task.Run(() =>
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Move(path, destination);
                        return false;
                    }

                    File.Move(path, destination);
                    return true;
                });

                // The file is reopened under its new path, so the user keeps an editor on the
                // renamed file.
                if (wasOpen && renamed)
                {
                    await VS.Documents.OpenAsync(destination);
                }

                return destination;
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
                await VS.MessageBox.ShowErrorAsync("File View", $"Failed to rename: {ex.Message}");
                return null;
            }
        }

        /// <summary>Close open editor documents of the given file or folder. Returns true if any were closed.</summary>
        public static async Task<bool> CloseOpenDocumentsAsync(string path)
        {
            // IVsWindowFrame is a single-thread apartment (STA) COM object.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            // Documents closed before an exception stay closed. closedAny still reports them,
            // because the exception is only logged.
            bool closedAny = false;
            try
            {
                foreach (string openPath in GetOpenDocumentPaths())
                {
                    // A path matches when it equals the target ignoring case or lies beneath it.
                    // Closing a folder therefore closes every open document inside it.
                    if (string.Equals(openPath, path, StringComparison.OrdinalIgnoreCase) ||
                        PathHelper.IsDescendantOrSelf(path, openPath))
                    {
                        // Guid.Empty asks for any view of the document. The frame is only closed
                        // when the shell reports the document open and returns a frame.
                        if (VsShellUtilities.IsDocumentOpen(ServiceProvider.GlobalProvider, openPath,
                            Guid.Empty, out _, out _, out IVsWindowFrame? frame) && frame != null)
                        {
                            // The user is asked to save unsaved edits before the frame closes.
                            frame.CloseFrame((uint)__FRAMECLOSE.FRAMECLOSE_PromptSave);
                            closedAny = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
            }

            return closedAny;
        }

        /// <summary>All file paths that currently have an open editor document.</summary>
        private static IReadOnlyList<string> GetOpenDocumentPaths()
        {
            // The running document table is a UI-thread service, so a call from another thread
            // fails fast here.
            ThreadHelper.ThrowIfNotOnUIThread();
            var paths = new List<string>();
            try
            {
                if (Package.GetGlobalService(typeof(SVsRunningDocumentTable)) is not IVsRunningDocumentTable rdt)
                {
                    return paths;
                }

                // A missing service or a failed enumerator request yields an empty list, which
                // makes CloseOpenDocumentsAsync close nothing.
                if (rdt.GetRunningDocumentsEnum(out IEnumRunningDocuments? enumerator) != VSConstants.S_OK || enumerator == null)
                {
                    return paths;
                }

                // Cookies are fetched one at a time; the loop ends when Next stops returning S_OK
                // or returns no cookie.
                uint[] cookies = new uint[1];
                while (enumerator.Next(1, cookies, out uint fetched) == VSConstants.S_OK && fetched == 1)
                {
                    // Only the moniker is needed, but the call also hands back a reference to the
                    // document data object.
                    int hr = rdt.GetDocumentInfo(cookies[0], out _, out _, out _, out string moniker,
                        out _, out _, out IntPtr docData);
                    // That reference is released whether or not GetDocumentInfo succeeded, so
                    // walking the table leaves no COM reference behind.
                    if (docData != IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.Release(docData);
                    }

                    if (hr == VSConstants.S_OK && !string.IsNullOrEmpty(moniker))
                    {
                        paths.Add(moniker);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }

            return paths;
        }

        /// <summary>
        /// Moves a file or folder into destinationDirectory under its current leaf name.
        /// </summary>
        public static void Move(string sourcePath, string destinationDirectory)
        {
            string name = PathHelper.GetLeafName(sourcePath);
            string destination = Path.Combine(destinationDirectory, name);

            // Dropping an item onto its own parent gives a destination equal to the source
            // ignoring case, which is treated as nothing to do.
            if (string.Equals(sourcePath, destination, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // An existing file or folder at the destination is never overwritten; the caller gets
            // an IOException naming the clash.
            if (File.Exists(destination) || Directory.Exists(destination))
            {
                throw new IOException($"'{name}' already exists in the destination folder.");
            }

            // If the source exists as neither a folder nor a file, nothing happens and no error is
            // raised.
            if (Directory.Exists(sourcePath))
            {
                Directory.Move(sourcePath, destination);
            }
            else if (File.Exists(sourcePath))
            {
                File.Move(sourcePath, destination);
            }
        }

        /// <summary>
        /// Unlike Move, this does not throw on a clash itself; the target name first passes through
        /// PathHelper.GetUniquePath.
        /// </summary>
        public static void Copy(string sourcePath, string destinationDirectory)
        {
            string name = PathHelper.GetLeafName(sourcePath);
            // File.Copy here does not overwrite, so it throws if the resulting path already
            // exists.
            string destination = PathHelper.GetUniquePath(Path.Combine(destinationDirectory, name));

            if (Directory.Exists(sourcePath))
            {
                CopyDirectory(sourcePath, destination);
            }
            else if (File.Exists(sourcePath))
            {
                File.Copy(sourcePath, destination);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread from DeleteAsync and reports failure only by throwing.
        /// </summary>
        private static void SendToRecycleBin(IReadOnlyList<string> paths)
        {
            // pFrom is a double-null-terminated list of paths.
            var op = new SHFILEOPSTRUCT
            {
                wFunc = FO_DELETE,
                pFrom = string.Join("\0", paths) + "\0\0",
                fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT,
                pTo = null,
                lpszProgressTitle = null
            };
            // For paths C:\a.txt and C:\b, pFrom is "C:\a.txt\0C:\b\0\0". The shell returns zero
            // on success and sets fAnyOperationsAborted if any part was cancelled.
            int result = SHFileOperation(ref op);
            if (result != 0 || op.fAnyOperationsAborted)
            {
                throw new IOException($"Delete operation failed or was aborted (code {result}).");
            }
        }

        /// <summary>
        /// Recreates the tree depth-first: the target folder first, then its direct files, then
        /// each subfolder by recursion. A file that already exists at the target stops the copy
        /// with the folders made so far left in place.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                File.Copy(file, Path.Combine(destDir, Path.GetFileName(file)));
            }

            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(subDir, Path.Combine(destDir, Path.GetFileName(subDir)));
            }
        }

        /// <summary>
        /// Candidates are tried in a fixed order: code.cmd, code.exe and bare "code" on PATH, then
        /// the per-user, Program Files and Program Files (x86) install folders. The first existing
        /// path wins, and null means none was found.
        /// </summary>
        private static string FindVSCode()
        {
            if (FindOnPath("code.cmd") is string byPath)
            {
                return byPath;
            }

            if (FindOnPath("code.exe") is string exe)
            {
                return exe;
            }

            if (FindOnPath("code") is string any)
            {
                return any;
            }

            string[] candidates =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Microsoft VS Code\Code.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft VS Code\Code.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft VS Code\Code.exe")
            };

            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first PATH directory that holds fileName, or null when PATH is unset, empty
        /// or has no match.
        /// </summary>
        private static string FindOnPath(string fileName)
        {
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(pathEnv))
            {
                return null;
            }

            // Quotes are stripped because PATH entries may be quoted. An entry with characters
            // Path.Combine rejects is logged and skipped, so one malformed entry does not end the
            // search.
            foreach (string dir in pathEnv.Split(Path.PathSeparator))
            {
                try
                {
                    string candidate = Path.Combine(dir.Trim('"'), fileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (Exception ex)
                {
                    ex.LogError();
                }
            }

            return null;
        }
    }
}

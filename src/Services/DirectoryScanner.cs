using System;
using System.Collections.Generic;
using System.IO;

namespace FileView.Services
{
    /// <summary>
    /// Background-safe directory reader. It touches the file system and
    /// nothing else: no tree nodes, no WPF, no editor services, so it is
    /// safe on the thread pool.
    /// </summary>
    internal static class DirectoryScanner
    {
        /// <summary>
        /// Enumerates one directory, ordered for display: directories first
        /// (alphabetically), then files (alphabetically), matching Explorer.
        /// Empty on any error, so a single unreadable folder never breaks
        /// expansion.
        /// </summary>
        public static IReadOnlyList<DirectoryEntry> Scan(string directory)
        {
            var entries = new List<DirectoryEntry>();
            // A null or empty path gives an empty list instead of an exception.
            if (string.IsNullOrEmpty(directory))
            {
                return entries;
            }

            try
            {
                var info = new DirectoryInfo(directory);
                if (!info.Exists)
                {
                    return entries;
                }

                var folders = new List<DirectoryEntry>();
                foreach (DirectoryInfo sub in info.EnumerateDirectories())
                {
                    // Reparse points are skipped so that a link back to an ancestor cannot cause
                    // endless recursion or duplicate subtrees.
                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue; // never follow junctions/symlinks
                    }

                    folders.Add(new DirectoryEntry(sub.FullName, sub.Name, isDirectory: true));
                }

                var files = new List<DirectoryEntry>();
                foreach (FileInfo file in info.EnumerateFiles())
                {
                    files.Add(new DirectoryEntry(file.FullName, file.Name, isDirectory: false));
                }

                // Ordinal ignore-case keeps the order stable whatever the culture; "a.txt" and
                // "A.txt" compare equal and keep no fixed order.
                folders.Sort(CompareByName);
                files.Sort(CompareByName);

                entries.Capacity = folders.Count + files.Count;
                entries.AddRange(folders);
                entries.AddRange(files);
            }
            catch (Exception ex)
            {
                // A failure partway through leaves entries empty, because the lists are merged
                // only after both enumerations succeed.
                ex.LogError();
            }

            return entries;
        }

        private static int CompareByName(DirectoryEntry a, DirectoryEntry b)
            => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
    }
}

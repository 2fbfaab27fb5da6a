using System;
using System.Collections.Generic;
using System.Linq;

namespace FileView.Services
{
    /// <summary>
    /// Finds files and folders by pattern within the browsed folders, walking the always-present
    /// file system directly (never the expansion-dependent in-memory tree, which only holds what
    /// the user has expanded).
    /// </summary>
    internal static class FileSearch
    {
        /// <summary>Cap on matches so a vague pattern over e.g. C:\windows can't return an unbounded list.</summary>
        public const int DefaultMaxResults = 1000;

        /// <summary>Directories skipped wholesale during a search for performance.</summary>
        public static readonly IReadOnlyCollection<string> ExcludedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".git", ".vs", ".svn", ".hg", "node_modules", "bin", "obj", "packages"
        };

        /// <summary>
        /// Walks each root recursively and returns the full path of every file or folder whose
        /// name OR path matches <paramref name="query"/>. Breadth-first, capped at
        /// <paramref name="maxResults"/>.
        /// </summary>
        public static IReadOnlyList<string> Find(IEnumerable<string> roots, string query,
                                                 bool matchCase,
                                                 int maxResults = DefaultMaxResults,
                                                 System.Threading.CancellationToken cancellationToken = default)
        {
            var results = new List<string>();
            if (roots == null || string.IsNullOrWhiteSpace(query) || maxResults <= 0)
            {
                return results;
            }

            SearchPattern pattern = SearchPattern.Create(query, matchCase);

            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each queued directory carries its path relative to the root being searched, with '/'
            // separators, e.g. "src/app". A root carries "".
            var queue = new Queue<KeyValuePair<string, string>>(); // directory path -> its folders-relative path
            foreach (string root in roots)
            {
                // Case-insensitive dedupe, so the same root listed twice, or a folder reached
                // twice, is scanned only once.
                if (!string.IsNullOrEmpty(root) && visited.Add(root))
                {
                    queue.Enqueue(new KeyValuePair<string, string>(root, string.Empty));
                }
            }

            // The cap is checked both here and per entry, so the results never exceed maxResults.
            while (queue.Count > 0 && results.Count < maxResults)
            {
                cancellationToken.ThrowIfCancellationRequested();

                KeyValuePair<string, string> current = queue.Dequeue();
                foreach (DirectoryEntry entry in Scan(current.Key))
                {
                    if (results.Count >= maxResults)
                    {
                        break;
                    }

                    string relativePath = current.Value.Length == 0
                        ? entry.Name
                        : current.Value + '/' + entry.Name;

                    // Excluded folders can still match by name; only their contents are skipped.
                    if (pattern.IsMatch(entry.Name, relativePath))
                    {
                        results.Add(entry.FullPath);
                    }

                    if (entry.IsDirectory && !ExcludedDirectories.Contains(entry.Name) && visited.Add(entry.FullPath))
                    {
                        queue.Enqueue(new KeyValuePair<string, string>(entry.FullPath, relativePath));
                    }
                }
            }

            return results;
        }

        /// <summary>The directory's entries, or empty if it can't be read (permissions, vanished).</summary>
        private static IReadOnlyList<DirectoryEntry> Scan(string directory)
        {
            try
            {
                return DirectoryScanner.Scan(directory);
            }
            catch (Exception ex)
            {
                ex.LogError();
                return Array.Empty<DirectoryEntry>();
            }
        }

        /// <summary>
        /// Splits a search's matches into everything to keep visible and every ancestor folder to
        /// expand. Each match and its ancestors stay visible; ancestors are expanded up to and
        /// including the root that holds them.
        /// </summary>
        public static void BuildVisibility(IEnumerable<string> matches, IEnumerable<string> roots,
                                           out HashSet<string> visiblePaths, out HashSet<string> expandPaths)
        {
            // Every match and each ancestor up to its root is visible; only the ancestors are
            // expanded.
            visiblePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            expandPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Roots are trimmed the same way as the ancestors, so "C:\src\" and "C:\src" compare
            // equal.
            var rootSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots)
            {
                if (!string.IsNullOrEmpty(root))
                {
                    rootSet.Add(PathHelper.TrimTrailingSeparator(root));
                }
            }

            foreach (string match in matches)
            {
                if (string.IsNullOrEmpty(match))
                {
                    continue;
                }

                visiblePaths.Add(match);

                string? parent = GetParent(match);
                // A match outside every root walks up to the drive root, where GetDirectoryName
                // returns null.
                while (!string.IsNullOrEmpty(parent))
                {
                    string trimmed = PathHelper.TrimTrailingSeparator(parent);
                    visiblePaths.Add(trimmed);

                    // Stop once this ancestor was already expanded (so shared ancestors are
                    // walked only once) or once a root is reached.
                    if (!expandPaths.Add(trimmed) || rootSet.Contains(trimmed))
                    {
                        break;
                    }

                    parent = GetParent(trimmed);
                }
            }
        }

        private static string? GetParent(string path)
        {
            try
            {
                return System.IO.Path.GetDirectoryName(PathHelper.TrimTrailingSeparator(path));
            }
            catch (Exception ex)
            {
                ex.LogError();
                return null;
            }
        }
    }
}

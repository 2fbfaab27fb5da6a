/*
 * Turns the NUL-separated output of git's porcelain v1 status into a GitStatusMap for one work
 * tree. Parse reads each entry's two status letters and path, maps them to a GitStatus, and merges
 * that status into the entry and its ancestor folders, keeping the greater GitStatus value. An
 * ignored entry stays on that path alone. Untracked or ignored directories reported without their
 * contents also become prefixes. GetStatus looks up a path exactly and otherwise falls back to the
 * longest matching prefix.
 */
using System;
using System.Collections.Generic;
using FileView.Models;

namespace FileView.Services
{
    /// <summary>Status entries for one work-tree root, keyed by repo-relative path.</summary>
    internal sealed class GitStatusMap
    {
        /// <summary>Immutable; reads need no lock.</summary>
        internal GitStatusMap(Dictionary<string, GitStatus> statuses, IReadOnlyList<DirectoryPrefix> directoryPrefixes)
        {
            // The dictionary and list are kept as given; Parse builds them with a case-insensitive
            // comparer and normalized forward-slash keys.
            _statuses = statuses;
            _directoryPrefixes = directoryPrefixes;
        }

        /// <summary>True when no path has a status (every path is clean).</summary>
        public bool IsEmpty => _statuses.Count == 0 && _directoryPrefixes.Count == 0;

        /// <summary>Status of a path made relative to this map's work-tree root, anchored at the root.</summary>
        public GitStatus GetStatus(string relativePath)
        {
            // An empty key is the work-tree root itself, which reports Unmodified unless a status
            // was recorded directly.
            string key = GitStatusParser.Normalize(relativePath);
            if (key.Length == 0)
            {
                return GitStatus.Unmodified;
            }

            if (_statuses.TryGetValue(key, out GitStatus status))
            {
                return status;
            }

            // Without an exact entry, the longest matching directory prefix decides. For example,
            // with prefixes "build/" Ignored and "build/out/" Untracked, "build/out/a.dll" gets
            // Untracked. Prefixes end in '/', so "buildx/a" never matches "build/".
            GitStatus best = GitStatus.Unmodified;
            var bestLength = 0;
            foreach (DirectoryPrefix prefix in _directoryPrefixes)
            {
                if (prefix.Path.Length > bestLength && key.StartsWith(prefix.Path, StringComparison.OrdinalIgnoreCase))
                {
                    best = prefix.Status;
                    bestLength = prefix.Path.Length;
                }
            }

            return best;
        }

        /// <summary>A directory entry whose contents were not enumerated; the longest matching prefix wins.</summary>
        internal readonly struct DirectoryPrefix
        {
            public DirectoryPrefix(string path, GitStatus status)
            {
                Path = path;
                Status = status;
            }

            public string Path { get; }
            public GitStatus Status { get; }
        }

        private readonly Dictionary<string, GitStatus> _statuses;
        private readonly IReadOnlyList<DirectoryPrefix> _directoryPrefixes;

        /// <summary>
        /// Shared result for empty output; an empty map reports Unmodified for every path.
        /// </summary>
        public static readonly GitStatusMap Empty = new GitStatusMap(
            new Dictionary<string, GitStatus>(StringComparer.OrdinalIgnoreCase),
            new List<DirectoryPrefix>());
    }

    /// <summary>
    /// Parses <c>git status --porcelain=v1 -z --untracked-files=all</c> output, promoting each
    /// parent directory up to the most severe status of its descendants so folder rows can be
    /// badged the way Explorer does.
    /// </summary>
    internal static class GitStatusParser
    {
        public static GitStatusMap Parse(string output)
        {
            if (string.IsNullOrEmpty(output))
            {
                return GitStatusMap.Empty;
            }

            var statuses = new Dictionary<string, GitStatus>(StringComparer.OrdinalIgnoreCase);
            var directoryPrefixes = new List<GitStatusMap.DirectoryPrefix>();

            var index = 0;
            while (index < output.Length)
            {
                // Each -z entry ends at a NUL. The last entry may end at the end of the string
                // instead.
                int nul = output.IndexOf('\0', index);
                if (nul < 0)
                {
                    nul = output.Length;
                }

                int entryLength = nul - index;
                index = nul + 1;

                // An entry needs two status letters, a space and at least one path character.
                // Shorter fragments, such as an empty string between doubled NULs, are skipped.
                if (entryLength < 4)
                {
                    continue;
                }

                char x = output[nul - entryLength];
                char y = output[nul - entryLength + 1];
                // For an entry "MM src/a.cs", x is 'M', y is 'M' and path is "src/a.cs".
                string path = output.Substring(nul - entryLength + 3, entryLength - 3);

                // Renames (and copies) carry the original path as a second NUL-terminated entry.
                if (x == 'R' || x == 'C')
                {
                    // This skips the following original-path entry so it is not parsed as a status
                    // line of its own.
                    int originalEnd = output.IndexOf('\0', index);
                    index = originalEnd < 0 ? output.Length : originalEnd + 1;
                }

                GitStatus status = MapStatus(x, y);
                if (status == GitStatus.None)
                {
                    continue;
                }

                string normalized = Normalize(path);
                if (normalized.Length == 0)
                {
                    continue;
                }

                // A trailing slash marks a directory git collapsed. Only untracked or ignored ones
                // become prefixes, and "tmp/" is stored as "tmp/" after normalization.
                if (path.EndsWith("/", StringComparison.Ordinal) || path.EndsWith("\\", StringComparison.Ordinal))
                {
                    // Untracked or ignored directory reported without its contents.
                    if (status == GitStatus.Untracked || status == GitStatus.Ignored)
                    {
                        directoryPrefixes.Add(new GitStatusMap.DirectoryPrefix(normalized + '/', status));
                    }
                }

                if (status == GitStatus.Ignored)
                {
                    // Ignored entries are not promoted to their ancestors.
                    Promote(statuses, normalized, GitStatus.Ignored);
                    continue;
                }

                // The entry and then each ancestor take the status if it compares greater than
                // what is already there. For example, "src/ui/a.cs" Added marks "src/ui" and "src"
                // with Added unless they already hold a greater status.
                Promote(statuses, normalized, status);

                foreach (string ancestor in EnumerateAncestors(normalized))
                {
                    Promote(statuses, ancestor, status);
                }
            }

            return new GitStatusMap(statuses, directoryPrefixes);
        }

        /// <summary>Normalizes a path to forward-slash, repo-anchored form.</summary>
        public static string Normalize(string path)
        {
            // Backslashes become slashes and leading or trailing slashes are trimmed, so
            // "\\src\\a.cs/" becomes "src/a.cs".
            return string.IsNullOrEmpty(path) ? string.Empty : path.Replace('\\', '/').Trim('/');
        }

        private static void Promote(Dictionary<string, GitStatus> statuses, string path, GitStatus status)
        {
            // Severity is the ordering of the GitStatus values: a new status replaces the stored
            // one only when it compares greater, so the order of entries does not change the
            // result.
            if (!statuses.TryGetValue(path, out GitStatus existing) || status > existing)
            {
                statuses[path] = status;
            }
        }

        /// <summary>Enumerates each containing directory from nearest to farthest.</summary>
        private static IEnumerable<string> EnumerateAncestors(string path)
        {
            // For "a/b/c.txt" this yields "a/b" and then "a". A path without a slash yields
            // nothing.
            int slash = path.LastIndexOf('/');
            while (slash > 0)
            {
                path = path.Substring(0, slash);
                yield return path;
                slash = path.LastIndexOf('/');
            }
        }

        private static GitStatus MapStatus(char x, char y)
        {
            // Checks run in order, so the earlier case wins: "AA" and "DD" are Conflicted before
            // the Added or Modified checks, and "AM" is Added.
            if (x == '?' && y == '?')
            {
                return GitStatus.Untracked;
            }

            if (x == '!' && y == '!')
            {
                return GitStatus.Ignored;
            }

            if (x == 'U' || y == 'U' || (x == 'A' && y == 'A') || (x == 'D' && y == 'D'))
            {
                return GitStatus.Conflicted;
            }

            if (x == 'A' || y == 'A')
            {
                return GitStatus.Added;
            }

            if (x == 'M' || x == 'R' || x == 'C' || x == 'T' || x == 'D' ||
                y == 'M' || y == 'R' || y == 'C' || y == 'T' || y == 'D')
            {
                return GitStatus.Modified;
            }

            // Any other letter pair, such as two spaces, maps to None, and Parse drops that entry.
            return GitStatus.None;
        }
    }
}

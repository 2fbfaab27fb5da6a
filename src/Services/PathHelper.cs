using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FileView.Services
{
    /// <summary>
    /// Path and name rules. Visual Studio runs on Windows, so these are Windows rules whatever the
    /// OS: paths compare case-insensitively, and both '\' and '/' separate segments.
    /// </summary>
    internal static class PathHelper
    {
        private static readonly char[] Separators = { '\\', '/' };

        private static readonly char[] InvalidNameChars =
            "<>:\"/\\|?*".Concat(Enumerable.Range(0, 32).Select(c => (char)c)).ToArray();

        private static readonly HashSet<string> ReservedNames = new(
            new[] { "CON", "PRN", "AUX", "NUL" }
                .Concat(Enumerable.Range(1, 9).Select(n => "COM" + n))
                .Concat(Enumerable.Range(1, 9).Select(n => "LPT" + n)),
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Drops trailing separators, but a root ("C:\", "/") stays whole so that
        /// Path.GetDirectoryName of it still gives null.
        /// </summary>
        public static string TrimTrailingSeparator(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            string trimmed = path.TrimEnd(Separators);
            if (trimmed.Length == 0)
            {
                return path.Substring(0, 1);
            }

            // A drive root keeps its separator: "C:\" stays "C:\".
            return trimmed.Length == 2 && trimmed[1] == ':' && path.Length > 2
                ? path.Substring(0, 3)
                : trimmed;
        }

        /// <summary>
        /// The answers of .NET's Path.GetRelativePath, which net48 lacks: "." for the folder itself,
        /// "sub\x" below it, "..\shared" beside it; the path unchanged when the roots differ.
        /// </summary>
        public static string GetRelativePath(string basePath, string path)
        {
            string[] from = SplitSegments(basePath);
            string[] to = SplitSegments(path);

            var common = 0;
            while (common < from.Length && common < to.Length
                && string.Equals(from[common], to[common], StringComparison.OrdinalIgnoreCase))
            {
                common++;
            }

            // No shared root segment ("C:" against "D:") means there is no relative form.
            if (common == 0)
            {
                return path;
            }

            var segments = Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)).ToList();
            return segments.Count == 0 ? "." : string.Join(Path.DirectorySeparatorChar.ToString(), segments);
        }

        /// <summary>
        /// True for the same path or one beneath it, on whole segments ("C:\src" is no ancestor of
        /// "C:\src2").
        /// </summary>
        public static bool IsDescendantOrSelf(string ancestor, string path)
        {
            if (string.IsNullOrEmpty(ancestor) || string.IsNullOrEmpty(path))
            {
                return false;
            }

            string a = TrimTrailingSeparator(ancestor);
            string p = TrimTrailingSeparator(path);
            if (string.Equals(a, p, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A root such as "C:\" already ends in a separator.
            return p.Length > a.Length
                && p.StartsWith(a, StringComparison.OrdinalIgnoreCase)
                && (IsSeparator(p[a.Length]) || IsSeparator(a[a.Length - 1]));
        }

        /// <summary>The last segment of the path: "C:\a\b\" gives "b".</summary>
        public static string GetLeafName(string path)
        {
            string trimmed = TrimTrailingSeparator(path);
            if (string.IsNullOrEmpty(trimmed))
            {
                return trimmed;
            }

            int separator = trimmed.LastIndexOfAny(Separators);
            // A root is its own name.
            return separator < 0 || separator == trimmed.Length - 1 ? trimmed : trimmed.Substring(separator + 1);
        }

        /// <summary>
        /// The path itself when nothing is there; otherwise the first free "name (2).ext",
        /// "name (3).ext", ... beside it. A folder has no extension part.
        /// </summary>
        public static string GetUniquePath(string path)
        {
            if (!Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(TrimTrailingSeparator(path)) ?? string.Empty;
            string name = GetLeafName(path);
            string stem = Directory.Exists(path) ? name : Path.GetFileNameWithoutExtension(name);
            // A name that is all extension, such as ".gitignore", is numbered as a whole.
            if (stem.Length == 0)
            {
                stem = name;
            }

            string extension = name.Substring(stem.Length);
            for (var number = 2; ; number++)
            {
                string candidate = Path.Combine(directory, $"{stem} ({number}){extension}");
                if (!Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>A path for a new item called <paramref name="name"/> in <paramref name="directory"/> that nothing uses yet.</summary>
        public static string GetUniqueNewPath(string directory, string name) =>
            GetUniquePath(Path.Combine(directory, name));

        /// <summary>
        /// False, with a message for the user, for a name that Windows does not allow for a file or
        /// folder.
        /// </summary>
        public static bool IsValidName(string name, out string? error)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                error = "A name is required.";
            }
            else if (name.IndexOfAny(InvalidNameChars) >= 0)
            {
                error = "A name can't contain any of these characters: \\ / : * ? \" < > |";
            }
            else if (name == "." || name == "..")
            {
                error = $"'{name}' is not a valid name.";
            }
            else if (name.EndsWith(" ", StringComparison.Ordinal) || name.EndsWith(".", StringComparison.Ordinal))
            {
                error = "A name can't end with a space or a period.";
            }
            else if (ReservedNames.Contains(name.Split('.')[0].TrimEnd()))
            {
                // Windows reserves the device names with any extension too: "con.txt" is CON.
                error = $"'{name}' is reserved by Windows.";
            }
            else
            {
                error = null;
            }

            return error is null;
        }

        private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        private static bool IsSeparator(char c) => c == '\\' || c == '/';

        // "C:\a\b" gives ["C:", "a", "b"] and "/a/b" gives ["", "a", "b"], so the first segment
        // stands for the root.
        private static string[] SplitSegments(string path)
        {
            string[] segments = TrimTrailingSeparator(path).Split(Separators);
            return segments.Length > 1 && segments[segments.Length - 1].Length == 0
                ? segments.Take(segments.Length - 1).ToArray()
                : segments;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileView.Services
{
    /// <summary>
    /// Reads and writes the user-curated folder list, backed by a <c>.folders.json</c> file in
    /// the open workspace so it can be shared via source control. Entries are stored as paths
    /// relative to that root (falling back to the absolute path for folders outside it), with
    /// forward slashes for a stable file format.
    /// </summary>
    internal static class FoldersConfig
    {
        public const string FileName = ".folders.json";

        private static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);

        /// <summary>
        /// Lenient reading lets hand-edited files keep comments, trailing commas and any casing of
        /// "folders".
        /// </summary>
        private static readonly JsonSerializerOptions ReadOptions = new()
        {
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            PropertyNameCaseInsensitive = true
        };

        private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

        /// <summary>
        /// Shape of the file: { "folders": [ "src", "../shared", "D:/other" ] }.
        /// </summary>
        private sealed class FoldersDocument
        {
            [JsonPropertyName("folders")]
            public List<string>? Folders { get; set; }
        }

        public static string GetConfigPath(string baseRoot) => Path.Combine(baseRoot, FileName);

        /// <summary>Reads the stored (relative) folder paths from <c>&lt;baseRoot&gt;\.folders.json</c>.</summary>
        public static IReadOnlyList<string> LoadRelativePaths(string baseRoot)
        {
            try
            {
                string path = GetConfigPath(baseRoot);
                if (!File.Exists(path))
                {
                    return Array.Empty<string>();
                }

                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return Array.Empty<string>();
                }

                FoldersDocument? doc = JsonSerializer.Deserialize<FoldersDocument>(json, ReadOptions);
                if (doc?.Folders == null)
                {
                    return Array.Empty<string>();
                }

                // Blank entries are dropped and whitespace is trimmed; the rest is returned in
                // file order.
                return doc.Folders
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Select(p => p.Trim())
                    .ToList();
            }
            catch (Exception ex)
            {
                ex.LogError();
                return Array.Empty<string>();
            }
        }

        /// <summary>Writes (overwriting) the full, ordered list of folder paths to the config file.</summary>
        public static void SaveRelativePaths(string baseRoot, IEnumerable<string> relativePaths)
        {
            // The workspace root is created if missing, so the write below cannot fail on an
            // absent directory.
            Directory.CreateDirectory(baseRoot);

            // Entries are deduplicated case-insensitively and keep the caller's order, so the
            // roots load back in the order the user arranged them.
            var list = relativePaths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Replace('\\', '/'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var doc = new FoldersDocument { Folders = list };
            string json = JsonSerializer.Serialize(doc, WriteOptions);
            File.WriteAllText(GetConfigPath(baseRoot), json, Utf8NoBom);
        }

        /// <summary>
        /// Converts an absolute folder path to the form to store: relative to
        /// <paramref name="baseRoot"/> when it lives under it, otherwise the absolute path.
        /// </summary>
        public static string ToStoragePath(string baseRoot, string absoluteFolder)
        {
            try
            {
                string rel = PathHelper.TrimTrailingSeparator(PathHelper.GetRelativePath(baseRoot, absoluteFolder));
                // "." means the folder is the root itself; it is stored absolute so an entry never
                // reads ".".
                if (string.IsNullOrEmpty(rel) || rel == ".")
                {
                    return absoluteFolder;
                }

                return rel;
            }
            catch (Exception ex)
            {
                ex.LogError();
                return absoluteFolder;
            }
        }

        /// <summary>
        /// Converts a stored path back to a full path: relative entries are combined with
        /// <paramref name="baseRoot"/>; rooted (absolute) entries are returned normalized.
        /// </summary>
        public static string? ToAbsolutePath(string baseRoot, string storedPath)
        {
            if (string.IsNullOrWhiteSpace(storedPath))
            {
                return null;
            }

            try
            {
                string normalized = storedPath.Replace('/', Path.DirectorySeparatorChar);
                // GetFullPath collapses "..", so "../shared" under "C:\ws" becomes "C:\shared".
                return Path.IsPathRooted(normalized)
                    ? Path.GetFullPath(normalized)
                    : Path.GetFullPath(Path.Combine(baseRoot, normalized));
            }
            catch (Exception ex)
            {
                ex.LogError();
                return null;
            }
        }
    }
}

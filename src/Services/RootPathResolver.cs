using System;
using System.IO;
using System.Threading.Tasks;

namespace FileView.Services
{
    /// <summary>Finds the folder the tree shows, and the git repositories around folders.</summary>
    internal static class RootPathResolver
    {
        /// <summary>
        /// The folder of <paramref name="solution"/>, the one just opened, or with null the folder
        /// of what the shell has open now: a solution's folder, or the folder opened in Open Folder
        /// mode. Null when nothing is open.
        /// </summary>
        public static async Task<string?> ResolveAsync(Solution? solution)
        {
            solution ??= await VS.Solutions.GetCurrentSolutionAsync();
            string? path = solution?.FullPath;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // The file system is touched off the UI thread.
            return await Task.Run(() =>
            {
                try
                {
                    string full = Path.GetFullPath(path);
                    if (File.Exists(full))
                    {
                        return Path.GetDirectoryName(full);
                    }

                    return Directory.Exists(full) ? PathHelper.TrimTrailingSeparator(full) : null;
                }
                catch (Exception ex)
                {
                    ex.LogError();
                    return null;
                }
            });
        }

        /// <summary>
        /// The nearest folder at or above <paramref name="path"/> holding a ".git" folder, or a
        /// ".git" file as worktrees and submodules have; null outside any repository.
        /// </summary>
        public static string? FindGitRoot(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            try
            {
                for (string? directory = PathHelper.TrimTrailingSeparator(path);
                    !string.IsNullOrEmpty(directory);
                    directory = Path.GetDirectoryName(directory))
                {
                    string git = Path.Combine(directory, ".git");
                    if (Directory.Exists(git) || File.Exists(git))
                    {
                        return PathHelper.TrimTrailingSeparator(directory);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }

            return null;
        }
    }
}

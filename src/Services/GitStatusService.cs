using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FileView.Models;
using Microsoft.VisualStudio.Shell;

namespace FileView.Services
{
    /// <summary>
    /// Obtains Git working tree status with the user Git installation. A single
    /// `git status --porcelain -z` pass covers tracked, untracked and ignored
    /// entries for each repository.
    /// </summary>
    internal sealed class GitStatusService : IGitStatusResolver
    {
        /// <summary>
        /// Process-wide instance. Status data is loaded off the main thread with
        /// timeout and awaited asynchronously.
        /// </summary>
        public static GitStatusService Instance { get; } = new GitStatusService();

        /// <summary>
        /// Upper bound for one `git status` process. A hung process cannot block
        /// forever. On timeout the process is killed and its repository is skipped.
        /// </summary>
        private static readonly TimeSpan ProcessTimeout = TimeSpan.FromSeconds(20);
        private static readonly char[] Separators = new[]
        {
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar,
        };

        private volatile IReadOnlyList<Repository> _repositories = Array.Empty<Repository>();

        /// <summary>Resolves the aggregated Git status for an absolute path.</summary>
        public GitStatus GetStatus(string fullPath, bool isDirectory)
        {
            // Read the volatile field once so the whole lookup uses one consistent snapshot even
            // if a refresh swaps the list meanwhile.
            var repositories = _repositories;
            if (repositories.Count == 0 || string.IsNullOrEmpty(fullPath))
            {
                return GitStatus.None;
            }

            Repository? owner = null;
            foreach (var repository in repositories)
            {
                if (!PathHelper.IsDescendantOrSelf(repository.Root, fullPath))
                {
                    continue;
                }

                // Nested repositories: the longest matching root wins, so a path inside a
                // submodule under /src/app resolves against /src/app rather than /src.
                if (owner == null || repository.Root.Length > owner.Root.Length)
                {
                    owner = repository;
                }
            }

            if (owner == null)
            {
                return GitStatus.None;
            }

            // Root has no trailing separator, so the remainder starts with one; e.g. root C:\r and
            // path C:\r\a\b.cs give "a\b.cs". For the root itself the result is empty.
            var relativePath = fullPath.Substring(owner.Root.Length).TrimStart(Separators);
            return owner.Map.GetStatus(relativePath);
        }

        /// <summary>
        /// Discovers distinct Git repositories for root paths and loads their
        /// status. Equivalent status output reports no change.
        /// </summary>
        public Task<bool> RefreshAsync(IReadOnlyList<string> rootPaths, CancellationToken cancellationToken)
        {
            if (rootPaths.Count == 0)
            {
                return ClearAndReportAsync();
            }

            return ReplaceCacheAsync(LoadFromTreeRootsAsync(rootPaths, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Loads status for already-known repository roots. Used by Git metadata
        /// watchers to avoid recursive root discovery, because the roots did not
        /// change when repository-internal metadata did.
        /// </summary>
        public Task<bool> RefreshGitRootsAsync(IReadOnlyList<string> gitRoots, CancellationToken cancellationToken)
        {
            if (gitRoots.Count == 0)
            {
                return ClearAndReportAsync();
            }

            return ReplaceCacheAsync(LoadFromGitRootsAsync(gitRoots, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// Clears the cache when no Tree root is active, without spawning Git.
        /// </summary>
        private Task<bool> ClearAndReportAsync()
        {
            // Reports a change only when something was actually cached before.
            var changed = _repositories.Count > 0;
            _repositories = Array.Empty<Repository>();
            return Task.FromResult(changed);
        }

        private async Task<bool> ReplaceCacheAsync(
            Task<IReadOnlyList<Repository>> load,
            CancellationToken cancellationToken)
        {
            var repositories = await load.ConfigureAwait(false);
            // A load that finishes after cancellation must not overwrite the cache with results
            // the caller no longer wants.
            cancellationToken.ThrowIfCancellationRequested();
            // Equal content keeps the old list and reports false, so the caller can skip
            // redrawing.
            if (IsSameAs(_repositories, repositories))
            {
                return false;
            }

            // The list is replaced whole, never mutated, which lets readers use it without
            // locking.
            _repositories = repositories;
            return true;
        }

        /// <summary>
        /// Repositories include root order and a parsed-status signature so a
        /// watcher wakeup that finds identical output can avoid a UI refresh.
        /// </summary>
        private static bool IsSameAs(IReadOnlyList<Repository> current, IReadOnlyList<Repository> candidate)
        {
            if (current.Count != candidate.Count)
            {
                return false;
            }

            for (var i = 0; i < current.Count; i++)
            {
                // Order matters: the same roots in a different order count as a change.
                if (!string.Equals(current[i].Root, candidate[i].Root, StringComparison.OrdinalIgnoreCase)
                    || !current[i].Signature.Equals(candidate[i].Signature))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Force-clears the cache without initiating a refresh.
        /// </summary>
        public void Clear()
        {
            _repositories = Array.Empty<Repository>();
        }

        /// <summary>
        /// Orchestrates root discovery and status loading off the main thread.
        /// </summary>
        private static Task<IReadOnlyList<Repository>> LoadFromTreeRootsAsync(
            IReadOnlyList<string> rootPaths,
            CancellationToken cancellationToken) => Task.Run(() =>
                LoadOffUIAsync(DiscoverGitRoots(rootPaths, cancellationToken), cancellationToken),
            cancellationToken);

        private static Task<IReadOnlyList<Repository>> LoadFromGitRootsAsync(
            IReadOnlyList<string> gitRoots,
            CancellationToken cancellationToken) => Task.Run(() =>
                LoadOffUIAsync(DedupeGitRoots(gitRoots, cancellationToken), cancellationToken),
            cancellationToken);

        /// <summary>
        /// Resolves the enclosing Git work tree for every root, preserving root
        /// order and removing duplicates case-insensitively.
        /// </summary>
        private static List<string> DiscoverGitRoots(
            IReadOnlyList<string> rootPaths,
            CancellationToken cancellationToken)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var gitRoots = new List<string>();
            foreach (var rootPath in rootPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var gitRoot = RootPathResolver.FindGitRoot(rootPath);
                // Roots outside any repository yield null and are dropped; several roots in one
                // repository collapse to one git run.
                if (gitRoot != null && seen.Add(gitRoot))
                {
                    gitRoots.Add(gitRoot);
                }
            }

            return gitRoots;
        }

        /// <summary>
        /// Normalizes signalled repository roots before asking Git for status.
        /// </summary>
        private static List<string> DedupeGitRoots(
            IReadOnlyList<string> gitRoots,
            CancellationToken cancellationToken)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<string>(gitRoots.Count);
            foreach (var gitRoot in gitRoots)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(gitRoot))
                {
                    continue;
                }

                // Trimmed so "C:\r\" and "C:\r" count as the same root.
                var normalized = PathHelper.TrimTrailingSeparator(gitRoot);
                if (seen.Add(normalized))
                {
                    unique.Add(normalized);
                }
            }

            return unique;
        }

        /// <summary>
        /// Runs status for every Git root with bounded parallelism. Failures are
        /// contained per root so one failing repository does not poison the rest
        /// of the Tree.
        /// </summary>
        private static async Task<IReadOnlyList<Repository>> LoadOffUIAsync(
            IReadOnlyList<string> gitRoots,
            CancellationToken cancellationToken)
        {
            // Several repositories are resolved together instead of serially.
            using var gate = new SemaphoreSlim(4);
            var repositories = await Task.WhenAll(gitRoots.Select(async gitRoot =>
            {
                // At most four git processes run at once; the wait honours cancellation so queued
                // roots stop early.
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var raw = await RunGitStatusAsync(gitRoot, cancellationToken).ConfigureAwait(false);
                    // A null result means this root failed or timed out; it is filtered out below
                    // rather than failing the batch.
                    return raw == null
                        ? null
                        : new Repository(gitRoot, GitStatusParser.Parse(raw), StatusSignature.Create(raw));
                }
                finally
                {
                    // Released in finally so a throwing root does not starve the others.
                    gate.Release();
                }
            })).ConfigureAwait(false);

            // Result order follows the input root order, which IsSameAs relies on.
            return repositories.Where(repository => repository != null).Cast<Repository>().ToList();
        }

        /// <summary>
        /// Invokes the `git` executable in the repository root. Output is
        /// decoded as UTF-8 without a byte order mark.
        /// </summary>
        private static async Task<string?> RunGitStatusAsync(
            string workingDirectory,
            CancellationToken cancellationToken)
        {
            // -z keeps every filename distinct. normal/traditional makes the
            // output cover ordinary files, untracked entries (with collapsed
            // untracked directories) and the ignored set.
            var startInfo = new ProcessStartInfo
            {
                FileName = "git",
                Arguments = "status --porcelain -z --untracked-files=normal --ignored=traditional",
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            };

            try
            {
                using var process = Process.Start(startInfo);
                if (process == null)
                {
                    return null;
                }

                // Both streams are drained concurrently before waiting for exit; reading them one
                // after another could stall once git fills the other pipe's buffer.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                var exited = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnExited(object? sender, EventArgs e) => exited.TrySetResult(null);
                process.EnableRaisingEvents = true;
                process.Exited += OnExited;
                // Exited can fire before the handler is attached, so an already-finished process
                // completes the wait here; TrySetResult tolerates both paths setting it.
                if (process.HasExited)
                {
                    exited.TrySetResult(null);
                }

                try
                {
                    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    var timeout = Task.Delay(ProcessTimeout, timeoutCts.Token);
                    if (await Task.WhenAny(exited.Task, timeout).ConfigureAwait(false) != exited.Task)
                    {
                        // Timeout or host shutdown: kill the process instead
                        // of orphaning it.
                        var killed = false;
                        try
                        {
                            process.Kill();
                            killed = true;
                        }
                        catch (Exception ex)
                        {
                            await ex.LogAsync().ConfigureAwait(false);
                        }

                        if (killed)
                        {
                            // After Kill the streams close and the readers finish, so these awaits
                            // do not hang; awaiting them also observes any read fault instead of
                            // leaving it unobserved.
                            await exited.Task.ConfigureAwait(false);
                            try
                            {
                                await Task.WhenAll(outputTask, errorTask).ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                await ex.LogAsync().ConfigureAwait(false);
                            }
                        }

                        // A caller cancellation surfaces as OperationCanceledException; a plain
                        // timeout returns null so only this repository is skipped.
                        cancellationToken.ThrowIfCancellationRequested();
                        return null;
                    }

                    // Cancels the pending delay so its timer does not outlive a process that
                    // exited in time.
                    timeoutCts.Cancel();

                    var output = await outputTask.ConfigureAwait(false);
                    var error = await errorTask.ConfigureAwait(false);
                    if (process.ExitCode == 0)
                    {
                        return output;
                    }

                    // Repositories without commits or with unsupported options
                    // fail here; warn and clear without blocking the UI.
                    await new InvalidOperationException(
                        $"git status exited with {process.ExitCode} in '{workingDirectory}'. {error.Trim()}").LogAsync()
                        .ConfigureAwait(false);
                    return null;
                }
                finally
                {
                    process.Exited -= OnExited;
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation is not swallowed by the general catch below and logged
                // as a failure.
                throw;
            }
            catch (Exception ex)
            {
                await ex.LogAsync().ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>
        /// Status plus the normalized repository root used to prefix-match
        /// and convert absolute node paths to repository-relative query paths.
        /// </summary>
        private sealed class Repository
        {
            public Repository(string root, GitStatusMap map, StatusSignature signature)
            {
                // Trimming here keeps the prefix match and the Substring offset in GetStatus
                // consistent.
                Root = PathHelper.TrimTrailingSeparator(root);
                Map = map;
                Signature = signature;
            }

            public string Root { get; }

            public GitStatusMap Map { get; }

            public StatusSignature Signature { get; }
        }

        /// <summary>
        /// Cheap equality proxy for one porcelain snapshot. Remembering two
        /// hashes and length keeps idle watcher wakeups from rebuilding
        /// FileView Tree nodes.
        /// </summary>
        private readonly struct StatusSignature : IEquatable<StatusSignature>
        {
            private StatusSignature(int length, int hash1, int hash2)
            {
                Length = length;
                Hash1 = hash1;
                Hash2 = hash2;
            }

            private int Length { get; }

            private int Hash1 { get; }

            private int Hash2 { get; }

            public static StatusSignature Create(string value)
            {
                var hash1 = 5381;
                var hash2 = 52711;
                foreach (var character in value)
                {
                    // Two independent hashes plus the length make an accidental match between
                    // different outputs unlikely; the arithmetic wraps by design.
                    hash1 = unchecked((hash1 * 33) ^ character);
                    hash2 = unchecked((hash2 * 31) + character);
                }

                return new StatusSignature(value.Length, hash1, hash2);
            }

            /// <summary>
            /// Equality compares only the length and the two hashes, never the text itself, so a
            /// collision would suppress one refresh.
            /// </summary>
            public bool Equals(StatusSignature other) =>
                Length == other.Length && Hash1 == other.Hash1 && Hash2 == other.Hash2;
        }
    }
}

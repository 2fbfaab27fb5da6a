/*
 * Watches the loaded tree on disk and applies changes in debounced batches. Watcher callbacks on
 * worker threads record the parent directory of each change under a lock and post to the UI
 * dispatcher, which restarts a timer, so a burst of events produces one tick. The tick drains the
 * batch (or, after an overflow or error, takes everything loaded), maps paths to loaded directory
 * items, rescans them on the thread pool and applies the results on the UI thread before raising
 * Changed. A newer tick cancels the previous scan, and Dispose stops the timer, cancels the scan
 * and tears down the watcher.
 */
using FileView.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;

namespace FileView.Services
{
    /// <summary>
    /// Watches the whole loaded subtree and keeps it in sync with the disk.
    /// FileSystemWatcher events are debounced so an event burst (git
    /// checkout, build output) coalesces into one refresh that rescans only
    /// the touched, already-loaded directories on the thread pool. Created
    /// and disposed on the UI thread (the tree control's lifecycle).
    /// </summary>
    internal sealed class DirectoryWatcher : IDisposable
    {
        /// <summary>
        /// The tick fires only after this much time passes with no new post restarting the timer;
        /// events every 100 ms keep pushing it out until a 400 ms gap occurs.
        /// </summary>
        private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// A larger buffer makes overflow less likely; an overflow reaches OnError and forces a
        /// full rescan.
        /// </summary>
        private const int BufferSize = 64 * 1024;
        /// <summary>
        /// Once this many distinct directories are pending, the set is dropped and the next tick
        /// rescans every loaded directory.
        /// </summary>
        private const int MaxPendingDirectories = 256;

        private readonly FileSystemItem _root;
        private readonly Dispatcher _dispatcher;
        private FileSystemWatcher _watcher;
        private DispatcherTimer _debounceTimer;
        private CancellationTokenSource _refreshCts;
        /// <summary>
        /// True while a dispatcher post is queued but not yet run, so a burst of events causes one
        /// post instead of one per event.
        /// </summary>
        private bool _refreshScheduled;
        /// <summary>
        /// OR-accumulated so a restart request is never lost while a post is pending.
        /// </summary>
        private bool _restartWatcher;
        private bool _refreshAll;
        private bool _disposed;
        /// <summary>
        /// Case-insensitive, so paths differing only in case count once.
        /// </summary>
        private readonly HashSet<string> _pendingDirs = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _pendingDirs, _refreshAll, _refreshScheduled and _restartWatcher, which watcher
        /// threads and the UI thread both touch.
        /// </summary>
        private readonly object _gate = new();

        public DirectoryWatcher(FileSystemItem root, Dispatcher dispatcher)
        {
            _root = root;
            _dispatcher = dispatcher;
        }

        public event EventHandler Changed;

        public void Start()
        {
            if (_disposed)
            {
                return;
            }

            _debounceTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = DebounceInterval
            };
            _debounceTimer.Tick += OnDebounceTick;

            CreateWatcher();
        }

        private void CreateWatcher()
        {
            try
            {
                // The whole root is watched recursively; events under unloaded directories are
                // discarded at tick time when no loaded item matches.
                var watcher = new FileSystemWatcher(_root.FullPath)
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = BufferSize,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                };

                watcher.Created += OnChanged;
                watcher.Deleted += OnChanged;
                watcher.Changed += OnFileChanged;
                watcher.Renamed += OnRenamed;
                watcher.Error += OnError;
                // Events are enabled only after every handler is attached, and _watcher is
                // assigned only on success, so a failed creation leaves it null.
                watcher.EnableRaisingEvents = true;

                _watcher = watcher;
            }
            catch (Exception ex)
            {
                // Not fatal: the tree just won't live-update.
                ex.LogError();
            }
        }

        private void DisposeWatcher()
        {
            FileSystemWatcher watcher = _watcher;
            _watcher = null;

            // Null when creation failed or the watcher is already gone, which makes repeated calls
            // harmless.
            if (watcher == null)
            {
                return;
            }

            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Created -= OnChanged;
                watcher.Deleted -= OnChanged;
                watcher.Changed -= OnFileChanged;
                watcher.Renamed -= OnRenamed;
                watcher.Error -= OnError;
                watcher.Dispose();
            }
            catch (Exception ex)
            {
                ex.LogError();
            }
        }

        /// <summary>
        /// A create or delete changes its parent's child list, so the parent is queued; creating
        /// C:\repo\src\a.cs queues C:\repo\src.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
            => QueueRefresh(Path.GetDirectoryName(e.FullPath));

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Among content changes, only .gitignore edits trigger a refresh.
            if (string.Equals(Path.GetFileName(e.FullPath), ".gitignore", StringComparison.OrdinalIgnoreCase))
            {
                QueueRefresh(Path.GetDirectoryName(e.FullPath));
            }
        }

        private void OnRenamed(object sender, RenamedEventArgs e)
        {
            // Both parents are queued; a rename inside one directory yields a single entry because
            // the set ignores duplicates.
            QueueRefresh(Path.GetDirectoryName(e.FullPath));
            QueueRefresh(Path.GetDirectoryName(e.OldFullPath));
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            e.GetException().LogError();

            if (_disposed)
            {
                return;
            }

            // Individual events may have been lost, so the specific paths are no longer enough and
            // every loaded directory is rescanned.
            lock (_gate)
            {
                _refreshAll = true;
                _pendingDirs.Clear();
            }

            // The buffer overflowed or the watcher died, so rebuild it.
            ScheduleTick(restartWatcher: true);
        }

        private void QueueRefresh(string directory)
        {
            if (string.IsNullOrEmpty(directory) || _disposed)
            {
                return;
            }

            lock (_gate)
            {
                // The directory that hits the cap is dropped with the rest, since the full rescan
                // covers it; while _refreshAll is set, later paths are not recorded.
                if (_pendingDirs.Count >= MaxPendingDirectories)
                {
                    _refreshAll = true;
                    _pendingDirs.Clear();
                }
                else if (!_refreshAll)
                {
                    _pendingDirs.Add(directory);
                }
            }

            ScheduleTick(restartWatcher: false);
        }

        private void ScheduleTick(bool restartWatcher)
        {
            lock (_gate)
            {
                // A restart asked for while a post is pending is kept for that post to carry out.
                _restartWatcher |= restartWatcher;
                if (_refreshScheduled)
                {
                    return;
                }

                _refreshScheduled = true;
            }

            // Marshalled onto the UI thread, where the debounce timer lives.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared under the lock before anything else, so events arriving from
                // here on schedule a fresh post.
                bool restart;
                lock (_gate)
                {
                    _refreshScheduled = false;
                    restart = _restartWatcher;
                    _restartWatcher = false;
                }

                if (_disposed)
                {
                    return;
                }

                if (restart)
                {
                    DisposeWatcher();
                    CreateWatcher();
                }

                // Stop then Start restarts the interval, which is what defers the tick during a
                // burst; the timer is null before Start and after Dispose.
                _debounceTimer?.Stop();
                _debounceTimer?.Start();
            }));
        }

        private void OnDebounceTick(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();

            // Stopping here makes each restart fire a single tick.
            _debounceTimer?.Stop();

            if (_disposed)
            {
                return;
            }

            bool refreshAll;
            List<string> pending;
            lock (_gate)
            {
                // Snapshot and reset under the lock, so events arriving during the scan form the
                // next batch.
                refreshAll = _refreshAll;
                _refreshAll = false;
                pending = [.. _pendingDirs];
                _pendingDirs.Clear();
            }

            // A newer burst supersedes the previous scan.
            CancellationTokenSource previous = _refreshCts;
            // The new source is installed before the old one is cancelled, so _refreshCts always
            // refers to the latest scan.
            var cts = new CancellationTokenSource();
            _refreshCts = cts;
            previous?.Cancel();

            List<FileSystemItem> targets;
            if (refreshAll)
            {
                targets = new List<FileSystemItem> { _root };
                targets.AddRange(_root.EnumerateLoadedDescendants().Where(item => item.IsDirectory && item.ChildrenLoaded));
            }
            else
            {
                // Distinct collapses paths that resolve to the same item; only directories whose
                // children are loaded are rescanned.
                targets = pending
                    .Select(dir => _root.FindLoadedDirectory(dir))
                    .Where(item => item != null && item.ChildrenLoaded)
                    .Distinct()
                    .Cast<FileSystemItem>()
                    .ToList();
            }

            ThreadHelper.JoinableTaskFactory.RunAsync(() => RefreshAsync(targets, cts)).FireAndForget();
        }

        private async Task RefreshAsync(IReadOnlyList<FileSystemItem> targets, CancellationTokenSource cts)
        {
            try
            {
                // Scan off the UI thread.
                RefreshData[] results = await Task.Run(
                    () => targets.Select(item => new RefreshData(item, DirectoryScanner.Scan(item.FullPath))).ToArray(),
                    cts.Token);

                // Results are applied on the main thread; a cancellation before this point
                // discards the scanned data.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cts.Token);

                foreach (RefreshData result in results)
                {
                    result.Item.RefreshChildren(result.Entries);
                }

                // Raised on the UI thread, and only after every result has been applied.
                Changed?.Invoke(this, EventArgs.Empty);
            }
            catch (OperationCanceledException)
            {
                // superseded or disposed — nothing to report
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
            }
            finally
            {
                // Returns to the main thread so _refreshCts is compared on the same thread as
                // OnDebounceTick and Dispose; it is cleared only if no newer tick replaced it.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (_refreshCts == cts)
                {
                    _refreshCts = null;
                }
                cts.Dispose();
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set first so watcher callbacks and already-queued posts see it and drop their work.
            _disposed = true;

            // Cancelled but not disposed here; the running RefreshAsync disposes it in its finally
            // block.
            _refreshCts?.Cancel();
            _refreshCts = null;

            if (_debounceTimer != null)
            {
                _debounceTimer.Stop();
                _debounceTimer.Tick -= OnDebounceTick;
                _debounceTimer = null;
            }

            DisposeWatcher();
        }

        /// <summary>
        /// Keeps each item paired with its scan result between the thread-pool scan and the
        /// UI-thread apply.
        /// </summary>
        private sealed class RefreshData
        {
            public RefreshData(FileSystemItem item, IReadOnlyList<DirectoryEntry> entries)
            {
                Item = item;
                Entries = entries;
            }

            public FileSystemItem Item { get; }
            public IReadOnlyList<DirectoryEntry> Entries { get; }
        }
    }
}

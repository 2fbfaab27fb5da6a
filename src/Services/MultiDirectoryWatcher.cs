using System;
using System.Collections.Generic;
using System.Windows.Threading;
using FileView.Models;

namespace FileView.Services
{
    /// <summary>
    /// One DirectoryWatcher per root of the tree, their changes raised as one event. Created,
    /// reset and disposed on the UI thread with the tree control.
    /// </summary>
    internal sealed class MultiDirectoryWatcher : IDisposable
    {
        private readonly Dispatcher _dispatcher;
        private readonly List<DirectoryWatcher> _watchers = new();

        public MultiDirectoryWatcher(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        /// <summary>Raised after a watcher has folded a change on disk into the tree.</summary>
        public event EventHandler? Changed;

        /// <summary>Replaces the watchers with one for each of <paramref name="roots"/>.</summary>
        public void Reset(IEnumerable<FileSystemItem> roots)
        {
            DisposeWatchers();
            foreach (FileSystemItem root in roots)
            {
                var watcher = new DirectoryWatcher(root, _dispatcher);
                watcher.Changed += OnWatcherChanged;
                _watchers.Add(watcher);
                watcher.Start();
            }
        }

        public void Dispose() => DisposeWatchers();

        private void OnWatcherChanged(object sender, EventArgs e) => Changed?.Invoke(this, e);

        private void DisposeWatchers()
        {
            foreach (DirectoryWatcher watcher in _watchers)
            {
                watcher.Changed -= OnWatcherChanged;
                watcher.Dispose();
            }

            _watchers.Clear();
        }
    }
}

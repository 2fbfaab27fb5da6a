/*
 * Hosts the File View tree: it shows the solution's root folder, folders listed in the
 * per-solution config and folders added by the user. It scans folder contents lazily, keeps git
 * status on loaded nodes, and handles multi-selection, inline rename, clipboard, drag-and-drop and
 * search filtering. LoadRoot cancels earlier work, resolves and scans roots off the UI thread,
 * then builds root nodes, starts a directory watcher and lets its events queue git refreshes.
 * Background work starts through RunFireAndForget and switches to the main thread before it
 * touches nodes or _roots. Attach registers the instance and the save event; Detach undoes that
 * and cancels pending work.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Community.VisualStudio.Toolkit;
using FileView.Models;
using FileView.Services;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using MessageBox = System.Windows.MessageBox;
using Task = System.Threading.Tasks.Task;
using TextBox = System.Windows.Controls.TextBox;

namespace FileView.ToolWindows
{
    public partial class FileViewControl : UserControl
    {
        // Clipboard formats Visual Studio uses for project items dragged from
        // Solution Explorer.
        private const string VsStgProjectItemsFormat = "CF_VSSTGPROJECTITEMS";
        private const string VsRefProjectItemsFormat = "CF_VSREFPROJECTITEMS";

        // The attached instance; the control shows the active solution's root,
        // its configured folders, and additional folders added via "Add Folder".
        internal static FileViewControl Instance { get; private set; }

        /// <summary>
        /// Root nodes bound as the tree's ItemsSource. LoadRootAsync adds the primary root first,
        /// then configured folders; AddAdditionalRootAsync appends user-added folders after them.
        /// </summary>
        private readonly ObservableCollection<FileSystemItem> _roots = new();

        // Additional folders to show alongside the primary solution root, stored
        // as absolute paths (persisted per solution).
        private readonly List<string> _additionalAbsoluteRoots = new();

        // Current multi-selection.
        private readonly List<FileSystemItem> _selection = new();

        // Prevents two config writes from racing each other onto the disk.
        // Everything else here is main-thread only.
        private readonly SemaphoreSlim _configWriteGate = new(1, 1);

        // Folders whose children are currently being enumerated, keyed by folder.
        // Concurrent expansion of the same folder shares one background scan instead
        // of racing to add duplicate child nodes.
        private readonly Dictionary<FileSystemItem, Task<IReadOnlyList<DirectoryEntry>>> _loadingChildren = new();

        // Guards CommitEdit against re-entry when ending the edit hides the
        // rename box and it loses keyboard focus.
        private bool _isCommittingEdit;

        /// <summary>
        /// Identifies the latest git-status refresh. A run whose source no longer matches this
        /// field discards its results, and a run clears the field only if the field still holds its
        /// own source.
        /// </summary>
        private CancellationTokenSource? _gitStatusCts;

        /// <summary>
        /// Identifies the latest root load, with the same ownership rule as _gitStatusCts: a load
        /// whose source was replaced or cleared drops its scanned results.
        /// </summary>
        private CancellationTokenSource? _rootLoadCts;
        /// <summary>
        /// Pointer position at left-button down, taken relative to the window root by
        /// GetPosition(null) and compared against the system drag thresholds in OnPreviewMouseMove.
        /// </summary>
        private Point _dragStartPoint;
        /// <summary>
        /// True while DoDragDrop runs. It stops a second drag from starting and tells mouse-up not
        /// to collapse a deferred selection.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Created only after a root load completes, re-pointed whenever the set of roots changes,
        /// and disposed on reload, clear or detach. Its Changed event queues a git-status refresh.
        /// </summary>
        private MultiDirectoryWatcher? _watcher;

        /// <summary>
        /// Node under the last right-click. Any left press clears it. TargetItem prefers it over
        /// the tree selection, so context-menu commands act on the clicked row.
        /// </summary>
        private FileSystemItem? _rightClickedNode;

        // The inline rename box currently in edit mode, if any.
        private FileSystemItem? _editingItem;

        // Anchor for shift-click range selection.
        private FileSystemItem? _selectionAnchor;

        // A plain click on an already-multi-selected item defers collapsing the
        // selection until mouse-up, in case it turns out to be the start of a drag.
        private FileSystemItem? _pendingSingleSelect;

        /// <summary>
        /// Expanded folder paths recorded when a search starts, so ClearSearch can restore them.
        /// Null means no search is active. Later queries in the same search keep the first record
        /// because of the ??= assignment.
        /// </summary>
        private HashSet<string>? _preSearchExpanded;
        /// <summary>
        /// Set while handlers change IsSelected themselves, so OnSelectedItemChanged doesn't
        /// collapse the multi-selection they just built into a single item.
        /// </summary>
        private bool _suppressSelectionSync;

        /// <summary>
        /// Whether ignored files are shown. It is applied to each root when the root is created and
        /// again on every toggle.
        /// </summary>
        private bool _showAllFiles;

        // The primary folder the view was loaded for.
        private string? _baseRootPath;

        // Bumped on every config write; lets a save that lost the race to a
        // newer one bail out instead of overwriting it.
        private int _configVersion;

        /// <summary>
        /// Wires the mouse, keyboard and drag handlers on the tree. Expanded is a routed event
        /// raised by each TreeViewItem, so one AddHandler on the tree catches the expansion of any
        /// nested node. The final UpdateEmptyState shows the empty message, because _roots starts
        /// empty.
        /// </summary>
        public FileViewControl()
        {
            InitializeComponent();
            FileTree.ItemsSource = _roots;
            FileTree.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            FileTree.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
            FileTree.PreviewMouseMove += OnPreviewMouseMove;
            FileTree.PreviewMouseRightButtonDown += OnPreviewMouseRightButtonDown;
            FileTree.PreviewMouseRightButtonUp += OnPreviewMouseRightButtonUp;
            FileTree.MouseDoubleClick += OnMouseDoubleClick;
            FileTree.SelectedItemChanged += OnSelectedItemChanged;
            FileTree.DragOver += OnDragOver;
            FileTree.Drop += OnDrop;
            FileTree.KeyDown += OnKeyDown;
            FileTree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(OnItemExpanded));
            UpdateEmptyState();
        }

        internal FileSystemItem? RightClickedNode => _rightClickedNode;
        /// <summary>
        /// The one item the TreeView itself marks selected. The click and keyboard handlers keep it
        /// on the most recently clicked or extended row, while the full multi-selection lives in
        /// _selection.
        /// </summary>
        internal FileSystemItem? SelectedNode => FileTree.SelectedItem as FileSystemItem;

        internal string? RootPath => _baseRootPath;

        /// <summary>
        /// Publishes this control as Instance and subscribes to document saves, which trigger a
        /// git-status refresh. Pair it with Detach so the event subscription is dropped.
        /// </summary>
        public void Attach()
        {
            Instance = this;
            VS.Events.DocumentEvents.Saved += OnDocumentSaved;
        }

        /// <summary>
        /// Clears Instance only if it still points at this control, so detaching an older control
        /// cannot null out a newer one. Then it cancels root loading and git refresh and disposes
        /// the watcher.
        /// </summary>
        public void Detach()
        {
            VS.Events.DocumentEvents.Saved -= OnDocumentSaved;
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }

            CancelGitStatusRefresh();
            CancelRootLoad();
            DisposeWatcher();
        }

        /// <summary>
        /// Any saved document may change git status, so the file argument is not used and the whole
        /// tree is refreshed.
        /// </summary>
        private void OnDocumentSaved(string file)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnDocumentSaved));
            QueueGitStatusRefresh();
        }

        private void OnWatchedFilesChanged(object? sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnWatchedFilesChanged));
            QueueGitStatusRefresh();
        }

        /// <summary>
        /// Restarts git status. It cancels the running refresh, then asks GitStatusService to
        /// refresh for the current root paths. If RefreshAsync returns false, nothing is applied.
        /// Otherwise it collects every root and loaded descendant on the main thread, computes
        /// their statuses on a pool thread, and writes them back on the main thread only if this
        /// run is still current. With no roots, the service is cleared instead.
        /// </summary>
        private void QueueGitStatusRefresh()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(QueueGitStatusRefresh));
            CancelGitStatusRefresh();
            if (_roots.Count == 0)
            {
                GitStatusService.Instance.Clear();
                return;
            }

            // Snapshot taken on the main thread; the background lambda reads this array instead of
            // _roots.
            var rootPaths = _roots.Select(r => r.FullPath).ToArray();
            var cts = new CancellationTokenSource();
            _gitStatusCts = cts;
            RunFireAndForget(async () =>
            {
                try
                {
                    if (!await GitStatusService.Instance.RefreshAsync(rootPaths, cts.Token))
                    {
                        return;
                    }

                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cts.Token);
                    // Only nodes that exist now get a status. items and statuses are parallel
                    // arrays, so statuses[i] belongs to items[i] when written back.
                    var items = _roots.SelectMany(root => new[] { root }.Concat(root.EnumerateLoadedDescendants())).ToArray();
                    var statuses = await Task.Run(
                        () => items.Select(item => GitStatusService.Instance.GetStatus(item.FullPath, item.IsDirectory)).ToArray(),
                        cts.Token);
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cts.Token);
                    // A newer refresh started while statuses were computed. Its results win, so
                    // this run writes nothing.
                    if (!ReferenceEquals(_gitStatusCts, cts))
                    {
                        return;
                    }

                    for (var i = 0; i < items.Length; i++)
                    {
                        // Comparing first skips the write for nodes whose status did not change.
                        if (items[i].GitStatus != statuses[i])
                        {
                            items[i].GitStatus = statuses[i];
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                finally
                {
                    // Clears the field only if it still points at this run, because a newer
                    // refresh may already own it. The source is disposed in every case, including
                    // after cancellation.
                    if (ReferenceEquals(_gitStatusCts, cts))
                    {
                        _gitStatusCts = null;
                    }

                    cts.Dispose();
                }
            });
        }

        /// <summary>
        /// Detaches the current source before cancelling, so the cancelled run's finally block sees
        /// a mismatch and leaves the field alone. An exception from Cancel is logged rather than
        /// thrown to the caller.
        /// </summary>
        private void CancelGitStatusRefresh()
        {
            var cts = _gitStatusCts;
            _gitStatusCts = null;
            if (cts is null)
            {
                return;
            }

            try
            {
                cts.Cancel();
            }
            catch (Exception ex)
            {
                ex.LogError();
            }
        }

        /// <summary>
        /// Starts over for a new primary root. It cancels loading, git refresh and the watcher,
        /// clears the selection, roots and in-memory extra roots, then starts LoadRootAsync in the
        /// background. An empty path leaves the tree empty and clears cached git status.
        /// LoadRootAsync rebuilds roots and the watcher once scanning finishes.
        /// </summary>
        internal void LoadRoot(string rootPath)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(LoadRoot));
            CancelRootLoad();
            CancelGitStatusRefresh();
            DisposeWatcher();
            _baseRootPath = rootPath;
            // Any search snapshot describes the old tree, so it is discarded.
            _preSearchExpanded = null;
            ResetSelection();
            _roots.Clear();
            _additionalAbsoluteRoots.Clear();
            UpdateEmptyState();
            if (string.IsNullOrEmpty(rootPath))
            {
                GitStatusService.Instance.Clear();
                return;
            }

            var cts = new CancellationTokenSource();
            _rootLoadCts = cts;
            RunFireAndForget(() => LoadRootAsync(rootPath, cts));
        }

        /// <summary>
        /// Loads roots in stages: resolve paths, run git discovery and directory scans
        /// concurrently, then build nodes on the main thread. Cancellation at any await ends the
        /// load quietly, and other exceptions are logged. The finally block clears _rootLoadCts
        /// only if the field still belongs to this run, and it always disposes cts.
        /// </summary>
        private async Task LoadRootAsync(string rootPath, CancellationTokenSource cts)
        {
            try
            {
                // Index 0 is the primary root. If that folder doesn't exist, the array is empty:
                // every later stage then runs over no paths, the tree stays empty and a watcher is
                // still created.
                var roots = await Task.Run(() => ResolveRootPaths(rootPath, cts.Token), cts.Token);
                var discoveryTask = Task.Run(() => DiscoverGit(roots, cts.Token), cts.Token);
                RootLoadData[] scanned;
                // At most four directory scans run at once. Task.WhenAll waits for every scan,
                // even when one fails, so the semaphore is disposed only after all of them have
                // released it.
                using (var gate = new SemaphoreSlim(4))
                {
                    // Every root after index 0 is marked as additional.
                    var scanTasks = roots
                        .Select((path, index) => ScanRootAsync(path, index > 0, gate, cts.Token))
                        .ToArray();
                    // Git roots go to the service as soon as discovery finishes, overlapping with
                    // the scans. Awaiting gitTask afterwards lets its failure or cancellation
                    // surface here.
                    var gitTask = ApplyGitDiscoveryAsync(discoveryTask, cts.Token);
                    scanned = await Task.WhenAll(scanTasks);
                    await gitTask;
                }

                // discoveryTask has already completed, because gitTask awaited it, so this only
                // reads the result. UnderGit lines up with scanned by index: Select keeps the
                // order of roots, and WhenAll returns results in task order.
                var discovery = await discoveryTask;
                for (var i = 0; i < scanned.Length; i++)
                {
                    scanned[i].ShowsGitStatusGutter = discovery.UnderGit[i];
                }
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cts.Token);
                // LoadRoot, Clear or Detach replaced or cleared the source meanwhile, so these
                // scanned results are dropped.
                if (!ReferenceEquals(_rootLoadCts, cts))
                {
                    return;
                }

                foreach (var data in scanned)
                {
                    var item = CreateRootItem(data.Path, data.IsAdditionalRoot, data.ShowsGitStatusGutter);
                    // The entries scanned in the background are handed over, so each root shows
                    // its children without a second scan.
                    item.EnsureChildrenLoaded(data.Entries);
                    item.IsExpanded = true;
                    _roots.Add(item);

                    if (data.IsAdditionalRoot)
                    {
                        _additionalAbsoluteRoots.Add(data.Path);
                    }
                }

                // The watcher receives the Dispatcher, and its Changed handler requires the UI
                // thread. It is created only after the roots exist, so Reset covers all of them.
                _watcher = new MultiDirectoryWatcher(Dispatcher);
                _watcher.Changed += OnWatchedFilesChanged;
                _watcher.Reset(_roots);
                UpdateEmptyState();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
            }
            finally
            {
                if (ReferenceEquals(_rootLoadCts, cts))
                {
                    _rootLoadCts = null;
                }

                cts.Dispose();
            }
        }

        /// <summary>
        /// Runs on a pool thread. For each path it records whether a git repository encloses it,
        /// and it gathers distinct repository roots, compared case-insensitively, in first-seen
        /// order. Example: if C:\src\app and C:\src\app\lib both resolve to the same repository
        /// root, the result is underGit {true, true} with one git root.
        /// </summary>
        private static GitDiscovery DiscoverGit(IReadOnlyList<string> paths, CancellationToken cancellationToken)
        {
            var underGit = new bool[paths.Count];
            var gitRootSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var gitRoots = new List<string>();
            for (var i = 0; i < paths.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var gitRoot = RootPathResolver.FindGitRoot(paths[i]);
                underGit[i] = gitRoot is not null;
                if (gitRoot is not null && gitRootSet.Add(gitRoot))
                {
                    gitRoots.Add(gitRoot);
                }
            }

            return new GitDiscovery(underGit, gitRoots);
        }

        /// <summary>
        /// Waits for discovery, then hands its git roots to the service, honoring the load's
        /// cancellation token.
        /// </summary>
        private static async Task ApplyGitDiscoveryAsync(Task<GitDiscovery> discoveryTask, CancellationToken cancellationToken)
        {
            var discovery = await discoveryTask;
            await GitStatusService.Instance.RefreshGitRootsAsync(discovery.GitRoots, cancellationToken);
        }

        /// <summary>
        /// Holds a gate slot for the whole scan and releases it in finally, even when the scan
        /// throws. WaitAsync takes the token, so a cancelled load stops queued scans from starting.
        /// </summary>
        private static async Task<RootLoadData> ScanRootAsync(
            string path,
            bool isAdditionalRoot,
            SemaphoreSlim gate,
            CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                return await Task.Run(
                    () => new RootLoadData(path, isAdditionalRoot, DirectoryScanner.Scan(path)),
                    cancellationToken);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>
        /// Returns the primary root followed by each configured folder that resolves to an existing
        /// directory. Duplicates are skipped case-insensitively, including a configured folder
        /// equal to the primary root. A missing primary root yields no roots at all, so configured
        /// folders are never shown on their own.
        /// </summary>
        private static string[] ResolveRootPaths(string rootPath, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(rootPath))
            {
                return Array.Empty<string>();
            }

            var result = new List<string> { rootPath };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { rootPath };
            foreach (var relative in FoldersConfig.LoadRelativePaths(rootPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var absolute = FoldersConfig.ToAbsolutePath(rootPath, relative);
                if (absolute is not null && Directory.Exists(absolute) && seen.Add(absolute))
                {
                    result.Add(absolute);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Clears the field before cancelling, so the cancelled run's finally block leaves
        /// _rootLoadCts alone. The run disposes its own source.
        /// </summary>
        private void CancelRootLoad()
        {
            var cts = _rootLoadCts;
            _rootLoadCts = null;
            if (cts is null)
            {
                return;
            }

            cts.Cancel();
        }

        /// <summary>
        /// Empties the view, as when no solution is open. It does the same teardown as LoadRoot and
        /// also forgets the base path, the right-click target and the cached git status.
        /// </summary>
        internal void Clear()
        {
            CancelRootLoad();
            CancelGitStatusRefresh();
            DisposeWatcher();
            ResetSelection();
            _roots.Clear();
            _additionalAbsoluteRoots.Clear();
            _baseRootPath = null;
            _rightClickedNode = null;
            _preSearchExpanded = null;
            GitStatusService.Instance.Clear();
            UpdateEmptyState();
        }

        // Nothing selected and no rename pending; called when the displayed
        // tree changes identity (reload, clear, show/hide ignored) since any
        // of those invalidate what the current selection points at.
        private void ResetSelection()
        {
            SetSelection(Array.Empty<FileSystemItem>());
            _selectionAnchor = null;
            _pendingSingleSelect = null;
            _editingItem = null;
        }

        /// <summary>
        /// Reloads from scratch through LoadRoot. That also drops extra roots held in memory; they
        /// return from the folders config that ResolveRootPaths reads.
        /// </summary>
        internal void Refresh()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Refresh));
            if (!string.IsNullOrEmpty(_baseRootPath))
            {
                LoadRoot(_baseRootPath);
            }
        }

        // Whether the tree currently shows anything.
        internal bool HasItems => _roots.Count > 0;

        internal bool ShowAllFiles => _showAllFiles;

        /// <summary>
        /// Flips the flag and pushes it to every root. When ignored files become hidden, a
        /// selection containing a now-invisible node is reset, so commands don't act on items the
        /// user can't see.
        /// </summary>
        internal void ToggleShowAllFiles()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToggleShowAllFiles));
            _showAllFiles = !_showAllFiles;
            foreach (var root in _roots)
            {
                root.SetShowIgnoredFiles(_showAllFiles);
            }

            if (!_showAllFiles && _selection.Any(item => !item.IsVisible))
            {
                ResetSelection();
            }
        }

        /// <summary>
        /// Collapses the loaded folders below each root. Roots stay expanded because only their
        /// descendants are visited.
        /// </summary>
        internal void CollapseAll()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CollapseAll));
            foreach (var root in _roots)
            {
                foreach (var item in root.EnumerateLoadedDescendants())
                {
                    if (item.IsDirectory)
                    {
                        item.IsExpanded = false;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a WinForms folder picker that starts at the solution root. A cancelled dialog or a
        /// blank path does nothing; otherwise AddAdditionalRoot validates and adds the folder in
        /// the background.
        /// </summary>
        internal void AddFolder()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AddFolder));
            if (string.IsNullOrEmpty(_baseRootPath))
            {
                VS.MessageBox.ShowError("File View", "Open a solution before adding folders.");
                return;
            }

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select a folder to add to File View";
                dialog.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(_baseRootPath))
                {
                    dialog.SelectedPath = _baseRootPath;
                }

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK
                    || string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    return;
                }

                AddAdditionalRoot(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Only extra roots can be removed; any other node is ignored. It removes the path
        /// case-insensitively, drops the node, saves the new list and re-points the watcher at the
        /// remaining roots. Nothing is deleted on disk.
        /// </summary>
        internal void RemoveAdditionalRoot(FileSystemItem item)
        {
            if (!item.IsAdditionalRoot)
            {
                return;
            }

            _additionalAbsoluteRoots.RemoveAll(p => string.Equals(p, item.FullPath, StringComparison.OrdinalIgnoreCase));
            _roots.Remove(item);
            // The removed root's nodes may be selected or right-clicked, so both references are
            // reset.
            ResetSelection();
            _rightClickedNode = null;
            PersistAdditionalRoots();
            _watcher?.Reset(_roots);
            UpdateEmptyState();
        }

        // The single node right-click/selection/paste/rename commands act on.
        // Right-click takes priority; otherwise falls back to the tree's
        // left-click selection.
        internal FileSystemItem? TargetItem => _rightClickedNode ?? SelectedNode;

        // The nodes a command/drag should act on: the clicked item's full
        // selection if it's part of one, otherwise just that item.
        internal IReadOnlyList<FileSystemItem> SelectedNodes
        {
            // Returns a copy of the selection, so callers can iterate while it changes. Example:
            // with A and B multi-selected, right-clicking C returns only C, while right-clicking B
            // returns A and B.
            get
            {
                var target = TargetItem;
                if (target is null)
                {
                    return Array.Empty<FileSystemItem>();
                }

                return _selection.Contains(target)
                    ? _selection.ToList()
                    : new[] { target };
            }
        }

        // Clears the old selection and marks the new one, without going through
        // the selection model's click/keyboard handling.
        private void SetSelection(IEnumerable<FileSystemItem> items)
        {
            // Clears the flag on old items first, then adds each new item once; duplicates in
            // items are skipped.
            foreach (var item in _selection)
            {
                item.IsMultiSelected = false;
            }

            _selection.Clear();
            foreach (var item in items)
            {
                if (!_selection.Contains(item))
                {
                    item.IsMultiSelected = true;
                    _selection.Add(item);
                }
            }
        }

        /// <summary>
        /// A single selection also moves the shift-click anchor to this item.
        /// </summary>
        private void SelectSingle(FileSystemItem item)
        {
            SetSelection(new[] { item });
            _selectionAnchor = item;
        }

        /// <summary>
        /// Flips membership without touching the anchor; callers set the anchor themselves.
        /// </summary>
        private void ToggleSelection(FileSystemItem item)
        {
            if (_selection.Remove(item))
            {
                item.IsMultiSelected = false;
            }
            else
            {
                item.IsMultiSelected = true;
                _selection.Add(item);
            }
        }

        /// <summary>
        /// Selects every visible item between from and to inclusive, in either order. Example: with
        /// visible [A, B, C, D], from D to B gives indexes 3 and 1, which are swapped, so B, C and
        /// D are selected. If either end is missing from the visible list, only to is selected.
        /// </summary>
        private void SelectRange(FileSystemItem from, FileSystemItem to)
        {
            var visible = GetVisibleItems();
            var fromIndex = visible.IndexOf(from);
            var toIndex = visible.IndexOf(to);
            if (fromIndex < 0 || toIndex < 0)
            {
                SelectSingle(to);
                return;
            }

            if (fromIndex > toIndex)
            {
                (fromIndex, toIndex) = (toIndex, fromIndex);
            }

            SetSelection(visible.GetRange(fromIndex, toIndex - fromIndex + 1));
        }

        // All currently-displayed nodes, in tree order. Only visible/loaded ones
        // participate in range selection, so unexpanded folders' contents are
        // skipped rather than lazily loaded just to make a range.
        private List<FileSystemItem> GetVisibleItems() =>
            _roots.SelectMany(r => r.EnumerateVisibleSubtree()).ToList();

        /// <summary>
        /// Mirrors selection changes made by the tree itself, such as plain clicks and arrow keys,
        /// into a single-item selection and anchor. It is skipped while the handlers set IsSelected
        /// themselves.
        /// </summary>
        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_suppressSelectionSync)
            {
                return;
            }

            if (e.NewValue is FileSystemItem item)
            {
                SelectSingle(item);
            }
            else
            {
                SetSelection(Array.Empty<FileSystemItem>());
                _selectionAnchor = null;
            }
        }

        /// <summary>
        /// Folder that new items and pastes go into: the target itself if it is a folder, otherwise
        /// its parent. With nothing targeted, it is the first root, which is the primary root after
        /// a load, or null when the tree is empty.
        /// </summary>
        internal FileSystemItem? TargetFolder
        {
            get
            {
                var target = TargetItem;
                if (target is null)
                {
                    return _roots.FirstOrDefault();
                }

                return target.IsDirectory ? target : target.Parent;
            }
        }

        /// <summary>
        /// Roots can't be renamed, and a null target also gives false.
        /// </summary>
        internal bool CanRename => TargetItem is { IsRoot: false };

        internal bool CanPaste => TargetFolder is not null && ClipboardOperations.HasPaths();

        /// <summary>
        /// TargetFolder is captured now, because the right-click target or the selection may change
        /// before the background work runs.
        /// </summary>
        internal void CreateNewItem(bool isDirectory)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CreateNewItem));
            var folder = TargetFolder;
            if (folder is null)
            {
                return;
            }

            RunFireAndForget(() => CreateNewItemAsync(folder, isDirectory));
        }

        /// <summary>
        /// Loads and expands the folder, then takes a unique name based on NewFolder or NewFile.txt
        /// and creates the item on a pool thread. After the folder is rescanned, the new child is
        /// found by path and put straight into rename mode. Failures are logged and shown in a
        /// message box.
        /// </summary>
        private async Task CreateNewItemAsync(FileSystemItem folder, bool isDirectory)
        {
            try
            {
                await EnsureChildrenLoadedAsync(folder, CancellationToken.None);
                folder.IsExpanded = true;
                var createdPath = await Task.Run(() =>
                {
                    var leafName = PathHelper.GetLeafName(PathHelper.GetUniqueNewPath(
                        folder.FullPath,
                        isDirectory ? "NewFolder" : "NewFile.txt"));
                    return isDirectory
                        ? FileOperations.CreateFolder(folder.FullPath, leafName)
                        : FileOperations.CreateFile(folder.FullPath, leafName);
                });
                // FindChild searches only the children present after this rescan; if the path
                // isn't among them, BeginEdit receives null and does nothing.
                await RefreshChildrenAsync(folder, CancellationToken.None);
                BeginEdit(FindChild(folder, createdPath));
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
                await VS.MessageBox.ShowErrorAsync("File View", ex.Message);
            }
        }

        internal void BeginRename()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(BeginRename));
            var target = TargetItem;
            if (target is { IsRoot: false })
            {
                BeginEdit(target);
            }
        }

        /// <summary>
        /// Both clipboard commands leave out root nodes, because GetTransferablePaths filters them.
        /// </summary>
        internal void CutToClipboard() => ClipboardOperations.Cut(GetTransferablePaths());

        internal void CopyToClipboard() => ClipboardOperations.Copy(GetTransferablePaths());

        /// <summary>
        /// Pastes clipboard paths into TargetFolder, as a move when they were cut. The source
        /// folders are computed before the background work, so after a move the loaded nodes for
        /// those folders can be rescanned to drop the moved entries.
        /// </summary>
        internal void PasteFromClipboard()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PasteFromClipboard));
            var folder = TargetFolder;
            if (folder is null)
            {
                return;
            }

            var paths = ClipboardOperations.GetPaths(out var isMove);
            if (paths.Count == 0)
            {
                return;
            }

            folder.IsExpanded = true;

            // Example: C:\a\b\ trims to C:\a\b, whose folder is C:\a. Duplicate folders collapse
            // case-insensitively. A path at a drive root has no parent folder and is dropped.
            var sourceDirectories = paths
                .Select(p => Path.GetDirectoryName(PathHelper.TrimTrailingSeparator(p)))
                .Where(d => !string.IsNullOrEmpty(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            RunFireAndForget(async () =>
            {
                await TransferItemsAsync(paths, folder, copy: !isMove);
                if (isMove)
                {
                    foreach (var directory in sourceDirectories)
                    {
                        await RefreshDirectoryAsync(directory!);
                    }
                }
            });
        }

        private IReadOnlyList<string> GetTransferablePaths() =>
            SelectedNodes
                .Where(i => !i.IsRoot)
                .Select(i => i.FullPath)
                .ToList();

        /// <summary>
        /// Rescans every loaded node matching the directory. Each root is searched, since one
        /// folder can sit under more than one root when roots nest.
        /// </summary>
        private async Task RefreshDirectoryAsync(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }

            // Only fold in children that were already loaded; expanding sets
            // up its own enumeration.
            foreach (var root in _roots)
            {
                var loaded = root.FindLoadedDirectory(directory);
                if (loaded is not null)
                {
                    await RefreshChildrenAsync(loaded, CancellationToken.None);
                }
            }
        }

        /// <summary>
        /// Rescans a folder and merges the result into its loaded children. Folders whose children
        /// were never loaded are skipped, because their first expansion scans them anyway. The scan
        /// runs on a pool thread, while the node is read and updated on the main thread.
        /// </summary>
        private async Task RefreshChildrenAsync(FileSystemItem item, CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            if (!item.ChildrenLoaded)
            {
                return;
            }

            var entries = await Task.Run(() => DirectoryScanner.Scan(item.FullPath), cancellationToken);
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            item.RefreshChildren(entries);
        }

        /// <summary>
        /// Matches full paths case-insensitively and searches only children that are already
        /// loaded.
        /// </summary>
        private static FileSystemItem? FindChild(FileSystemItem parent, string fullPath) =>
            parent.Children.FirstOrDefault(c => string.Equals(c.FullPath, fullPath, StringComparison.OrdinalIgnoreCase));

        // Starts an in-place rename of item: turns its label into an editable box
        // pre-filled with the current name. No-op for the root. Shared with
        // create-file/folder so a new item lands straight in rename mode.
        private void BeginEdit(FileSystemItem? item)
        {
            if (item is null || item.IsRoot)
            {
                return;
            }

            // Only one edit runs at a time; an earlier edit is abandoned without being committed.
            CancelEdit();
            // Expanding the ancestors and selecting the node puts the edited row on screen. The
            // editor becoming visible then triggers OnNameEditorVisibleChanged, which focuses it.
            item.ExpandAncestors();
            item.IsSelected = true;
            _editingItem = item;
            item.IsEditing = true;
        }

        /// <summary>
        /// Abandons the edit and discards the typed text; only CommitEdit renames.
        /// </summary>
        private void CancelEdit()
        {
            var item = _editingItem;
            _editingItem = null;
            if (item is not null)
            {
                item.IsEditing = false;
            }
        }

        // Finishes the inline edit for item: applies a real rename if the new name
        // is valid and different, otherwise
        // just turns the label back to plain text. Reached from both Enter (which
        // first moves focus to the tree) and losing focus, hence the _isCommittingEdit
        // guard against running twice per edit.
        private void CommitEdit(FileSystemItem item, string? newName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CommitEdit));
            if (!item.IsEditing || _isCommittingEdit)
            {
                return;
            }

            _isCommittingEdit = true;
            try
            {
                item.IsEditing = false;
                _editingItem = null;
            }
            finally
            {
                _isCommittingEdit = false;
            }

            // Example: "  Foo.cs " trims to "Foo.cs". An empty result ends without renaming, and
            // so does the unchanged name. The comparison is case-sensitive, so changing Foo.cs to
            // foo.cs still renames.
            var trimmed = (newName ?? string.Empty).Trim();
            if (trimmed.Length == 0 || string.Equals(trimmed, item.Name, StringComparison.Ordinal))
            {
                return;
            }

            if (!PathHelper.IsValidName(trimmed, out var validationError))
            {
                VS.MessageBox.ShowError("File View", validationError ?? "The name is not valid.");
                return;
            }

            // The parent is captured before the background rename. After the rename it is
            // rescanned, and the node at the path returned by RenameAsync is selected; a null
            // result skips the reselection.
            var parent = item.Parent;
            RunFireAndForget(async () =>
            {
                var renamed = await FileOperations.RenameAsync(item.FullPath, trimmed);
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (parent is not null)
                {
                    await RefreshChildrenAsync(parent, CancellationToken.None);
                }

                if (renamed is not null && parent is not null)
                {
                    var newItem = FindChild(parent, renamed);
                    if (newItem is not null)
                    {
                        newItem.IsSelected = true;
                    }
                }
            });
        }

        // Fires whenever the inline editor becomes visible, which is exactly when
        // a rename edit begins. Grabs keyboard focus and pre-selects the stem so
        // typing replaces the name without clobbering the extension.
        private void OnNameEditorVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not TextBox box || !box.IsVisible)
            {
                return;
            }

            // Deferred at Input priority, so focus and selection are applied after the box has
            // finished becoming visible.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() =>
                {
                    box.Focus();
                    SelectEditableNamePart(box);
                }));
        }

        /// <summary>
        /// Example: in NewFile.txt the last dot is at index 7, so "NewFile" is selected and ".txt"
        /// is kept. Folders, names without a dot and names starting with a dot such as .gitignore
        /// (dot at 0) select the whole text.
        /// </summary>
        private static void SelectEditableNamePart(TextBox box)
        {
            var text = box.Text ?? string.Empty;
            var dot = text.LastIndexOf('.');
            if (box.Tag is FileSystemItem { IsDirectory: false } && dot > 0)
            {
                box.Select(0, dot);
            }
            else
            {
                box.SelectAll();
            }
        }

        /// <summary>
        /// Enter commits and then moves focus to the tree; the LostKeyboardFocus that follows calls
        /// CommitEdit, which finds IsEditing already false and returns. Escape cancels before
        /// moving focus for the same reason, since otherwise the focus loss would commit the typed
        /// text. Both keys are marked handled so the tree doesn't act on them.
        /// </summary>
        private void OnNameEditorPreviewKeyDown(object sender, KeyEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnNameEditorPreviewKeyDown));
            if (sender is not TextBox { Tag: FileSystemItem item } box)
            {
                return;
            }

            if (e.Key == Key.Return)
            {
                CommitEdit(item, box.Text);
                FileTree.Focus();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                CancelEdit();
                FileTree.Focus();
                e.Handled = true;
            }
        }

        // If the edit box loses keyboard focus without Enter/Escape (e.g. the
        // user clicks elsewhere), commit whatever was typed rather than leaving
        // the label stuck in edit mode.
        private void OnNameEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnNameEditorLostKeyboardFocus));
            if (sender is not TextBox { Tag: FileSystemItem item } box)
            {
                return;
            }
            CommitEdit(item, box.Text);
        }

        /// <summary>
        /// Filters the tree to nodes that match the query; a blank query restores the state before
        /// the search. Matching runs on a pool thread, capped at FileSearch.DefaultMaxResults.
        /// BuildVisibility turns the matches into paths to show and folders to expand.
        /// ApplyFilterAsync then walks each root on the main thread, loading folders as needed.
        /// </summary>
        internal async Task ApplySearchFilterAsync(string query, bool matchCase, CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            if (_roots.Count == 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(query))
            {
                ClearSearch();
                return;
            }

            var trimmed = query.Trim();
            var rootPaths = _roots.Select(r => r.FullPath).ToArray();
            _preSearchExpanded ??= CaptureExpandedPaths();

            // Search runs off the UI thread; the tree walk below must stay on it.
            var matchPaths = await Task.Run(() => FileSearch.Find(rootPaths, trimmed, matchCase, FileSearch.DefaultMaxResults, cancellationToken), cancellationToken);
            FileSearch.BuildVisibility(matchPaths, rootPaths, out var visiblePaths, out var expandPaths);

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // Throws if this query was cancelled while matching ran, so a stale result never
            // reaches the tree.
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var root in _roots)
            {
                await ApplyFilterAsync(root, visiblePaths, expandPaths, true, cancellationToken);
            }
        }

        /// <summary>
        /// Makes every loaded node visible again and restores the recorded expansion. With no
        /// record, because no search ran, only visibility is reset.
        /// </summary>
        internal void ClearSearch()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ClearSearch));
            var savedExpansion = _preSearchExpanded;
            _preSearchExpanded = null;
            foreach (var root in _roots)
            {
                RestoreNode(root, savedExpansion);
            }
        }

        /// <summary>
        /// Records the full path of each expanded root and expanded loaded descendant, compared
        /// case-insensitively.
        /// </summary>
        private HashSet<string> CaptureExpandedPaths()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in _roots)
            {
                if (root.IsExpanded)
                {
                    set.Add(root.FullPath);
                }

                foreach (var descendant in root.EnumerateLoadedDescendants())
                {
                    if (descendant.IsExpanded)
                    {
                        set.Add(descendant.FullPath);
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Recurses only through loaded children. A folder that was never loaded has no child nodes
        /// to restore.
        /// </summary>
        private static void RestoreNode(FileSystemItem node, HashSet<string>? expandedBeforeSearch)
        {
            node.IsVisible = true;
            if (!node.ChildrenLoaded)
            {
                return;
            }

            // Roots keep their current expansion; only loaded subfolders are set back.
            if (expandedBeforeSearch is not null && !node.IsRoot && node.IsDirectory)
            {
                // The search-time expansion (and anything the user expanded while
                // searching) is transient; go back to exactly what existed before.
                node.IsExpanded = expandedBeforeSearch.Contains(node.FullPath);
            }

            foreach (var child in node.Children)
            {
                RestoreNode(child, expandedBeforeSearch);
            }
        }

        /// <summary>
        /// Shows a node if it is a root or is in visiblePaths. A folder not in expandPaths stays
        /// unscanned and is collapsed if it was loaded. A folder in expandPaths is loaded, filtered
        /// recursively and expanded. Example: if BuildVisibility puts root\src in expandPaths and
        /// root\src\a.cs in visiblePaths, src is scanned and a.cs is shown, while its siblings are
        /// hidden.
        /// </summary>
        private async Task ApplyFilterAsync(
            FileSystemItem node,
            HashSet<string> visiblePaths,
            HashSet<string> expandPaths,
            bool isRoot,
            CancellationToken cancellationToken)
        {
            var shouldShow = isRoot || visiblePaths.Contains(node.FullPath);
            node.IsVisible = shouldShow;

            if (!node.IsDirectory)
            {
                return;
            }

            if (!isRoot && !expandPaths.Contains(node.FullPath))
            {
                // Nothing of substance under here; leave children uninspected
                // (lazy scanning isn't wasted work this way) and collapse so a
                // narrower query shows a minimal matched path.
                if (node.ChildrenLoaded)
                {
                    node.IsExpanded = false;
                }

                return;
            }

            await EnsureChildrenLoadedAsync(node, cancellationToken);
            // Iterates over a copy, because other UI work can change the children while the
            // recursive await is pending.
            foreach (var child in node.Children.ToList())
            {
                await ApplyFilterAsync(child, visiblePaths, expandPaths, false, cancellationToken);
            }

            if (!isRoot)
            {
                node.IsExpanded = true;
            }
        }

        private void AddAdditionalRoot(string folderPath)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AddAdditionalRoot));
            RunFireAndForget(() => AddAdditionalRootAsync(folderPath));
        }

        /// <summary>
        /// Adds one folder as an extra root. The full path is resolved on a pool thread. A missing
        /// folder, the primary root or an existing extra root each show a message and stop.
        /// Otherwise the folder is scanned and checked for git while git status refreshes for all
        /// roots including it; the node is then added, saved to the config and watched.
        /// </summary>
        private async Task AddAdditionalRootAsync(string folderPath)
        {
            // The solution the folder is added to, so a scan that outlives it adds nothing.
            var baseRootPath = _baseRootPath;
            // Path.GetFullPath resolves relative input against the process's current directory
            // before the existence check.
            var absolute = await Task.Run(() =>
            {
                var full = Path.GetFullPath(folderPath);
                return Directory.Exists(full) ? full : null;
            });

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (absolute is null)
            {
                await VS.MessageBox.ShowErrorAsync("File View", "Folder does not exist.");
                return;
            }

            if (string.Equals(absolute, _baseRootPath, StringComparison.OrdinalIgnoreCase))
            {
                await VS.MessageBox.ShowAsync("File View", "That folder is already the primary root.",
                    OLEMSGICON.OLEMSGICON_INFO);
                return;
            }

            if (_additionalAbsoluteRoots.Any(p => string.Equals(p, absolute, StringComparison.OrdinalIgnoreCase)))
            {
                await VS.MessageBox.ShowAsync("File View", "That folder is already in File View.",
                    OLEMSGICON.OLEMSGICON_INFO);
                return;
            }

            // Includes the new folder, so the git refresh covers it before its node exists.
            var updatedRoots = _roots.Select(r => r.FullPath).Append(absolute).ToArray();
            var buildRootItemTask = Task.Run(() =>
            {
                var scannedEntries = DirectoryScanner.Scan(absolute);
                var showsGitStatusGutter = RootPathResolver.FindGitRoot(absolute) is not null;
                return (scannedEntries, showsGitStatusGutter);
            });
            var gitTask = GitStatusService.Instance.RefreshAsync(updatedRoots, CancellationToken.None);
            var (entries, showsGitStatusGutter) = await buildRootItemTask;
            await gitTask;

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Closing or switching the solution during the scan leaves another tree and another
            // .folders.json in place, which must not receive this folder.
            if (!string.Equals(baseRootPath, _baseRootPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _additionalAbsoluteRoots.Add(absolute);
            var item = CreateRootItem(absolute, isAdditionalRoot: true, showsGitStatusGutter: showsGitStatusGutter);
            item.EnsureChildrenLoaded(entries);
            item.IsExpanded = true;
            _roots.Add(item);
            PersistAdditionalRoots();
            _watcher?.Reset(_roots);
            UpdateEmptyState();
        }

        /// <summary>
        /// Saves the extra roots relative to the solution root, in the background. Each call takes
        /// a new version, and the gate runs writes one at a time; a write that finds a newer
        /// version skips, because a later call saves a newer list. Example: calls 1, 2 and 3 in
        /// quick succession while 1 holds the gate. Call 2 then sees version 3 and skips, and call
        /// 3 writes.
        /// </summary>
        private void PersistAdditionalRoots()
        {
            if (string.IsNullOrEmpty(_baseRootPath))
            {
                return;
            }

            var baseRootPath = _baseRootPath;
            // Snapshot, so changes to the list after this call don't affect this write.
            var roots = _additionalAbsoluteRoots.ToArray();
            var version = ++_configVersion;
            RunFireAndForget(async () =>
            {
                await _configWriteGate.WaitAsync();
                try
                {
                    if (version != _configVersion)
                    {
                        return;
                    }

                    await Task.Run(() =>
                    {
                        var relative = roots
                            .Select(abs => FoldersConfig.ToStoragePath(baseRootPath!, abs))
                            .ToList();
                        FoldersConfig.SaveRelativePaths(baseRootPath!, relative);
                    });
                }
                finally
                {
                    _configWriteGate.Release();
                }
            });
        }

        /// <summary>
        /// Builds a parentless root node on the main thread with the current show-ignored setting.
        /// Extra roots get the linked-folder icons instead of the resolved folder icons. Git status
        /// is resolved once at creation.
        /// </summary>
        private FileSystemItem CreateRootItem(string path, bool isAdditionalRoot, bool showsGitStatusGutter)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CreateRootItem));
            var item = new FileSystemItem(
                path,
                isDirectory: true,
                parent: null,
                isAdditionalRoot: isAdditionalRoot,
                iconResolver: IconProvider.Instance,
                gitStatusResolver: GitStatusService.Instance,
                showsGitStatusGutter: showsGitStatusGutter);
            item.SetShowIgnoredFiles(_showAllFiles);
            item.Icon = isAdditionalRoot ? KnownMonikers.LinkedFolderClosed : IconProvider.Instance.GetIcon(path, item.Name, isDirectory: true);
            item.ExpandedIcon = isAdditionalRoot ? KnownMonikers.LinkedFolderOpened : IconProvider.Instance.GetExpandedIcon(path, item.Name, isDirectory: true);
            item.RefreshGitStatus();
            return item;
        }

        /// <summary>
        /// Expanded bubbles up from nested items, so OriginalSource identifies the node that
        /// actually expanded. Loading runs in the background, and a folder that is already loaded
        /// returns at once.
        /// </summary>
        private void OnItemExpanded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TreeViewItem treeViewItem
                && treeViewItem.DataContext is FileSystemItem item)
            {
                RunFireAndForget(() => EnsureChildrenLoadedAsync(item, CancellationToken.None));
            }
        }

        /// <summary>
        /// Scans a folder's children once. Concurrent callers for the same folder share one scan
        /// task through _loadingChildren, so two expansions don't scan it twice. Cancellation stops
        /// only this caller from applying the result; the shared scan keeps running. The map entry
        /// is removed in finally only if it still holds this scan's task.
        /// </summary>
        private async Task EnsureChildrenLoadedAsync(FileSystemItem item, CancellationToken cancellationToken)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            if (item.ChildrenLoaded)
            {
                return;
            }

            if (!_loadingChildren.TryGetValue(item, out var scanTask))
            {
                scanTask = Task.Run(() => DirectoryScanner.Scan(item.FullPath));
                _loadingChildren.Add(item, scanTask);
            }

            try
            {
                var entries = await scanTask;
                cancellationToken.ThrowIfCancellationRequested();
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
                item.EnsureChildrenLoaded(entries);
            }
            finally
            {
                // No token here, so cleanup moves to the main thread even after cancellation.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (_loadingChildren.TryGetValue(item, out var activeTask)
                    && ReferenceEquals(activeTask, scanTask))
                {
                    _loadingChildren.Remove(item);
                }
            }
        }

        /// <summary>
        /// Shows either the empty message or the tree, never both, based on whether any root
        /// exists.
        /// </summary>
        private void UpdateEmptyState()
        {
            var hasContent = _roots.Count > 0;
            EmptyMessage.Visibility = hasContent ? Visibility.Collapsed : Visibility.Visible;
            FileTree.Visibility = hasContent ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Unhooks before disposing, so this control stops receiving the watcher's Changed events.
        /// </summary>
        private void DisposeWatcher()
        {
            if (_watcher is not null)
            {
                _watcher.Changed -= OnWatchedFilesChanged;
                _watcher.Dispose();
                _watcher = null;
            }
        }

        /// <summary>
        /// Runs the operation as a joinable task. FireAndForget(true) logs an exception it throws
        /// instead of leaving it unobserved.
        /// </summary>
        private static void RunFireAndForget(Func<Task> operation)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(operation).Task.FireAndForget(true);
        }

        /// <summary>
        /// Opens the node under the pointer. Double-clicks inside the rename box are left to the
        /// box. Only the clicked node is opened, not the whole selection.
        /// </summary>
        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (IsWithinNameEditor(e.OriginalSource as DependencyObject))
            {
                return;
            }

            var item = GetItemAt(e.OriginalSource as DependencyObject);
            if (item is null)
            {
                return;
            }

            RunFireAndForget(() => FileOperations.OpenAsync(item));
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnKeyDown));
            // Don't let tree-level shortcuts (rename on F2, delete on Delete, etc.)
            // fire while the user is typing into an inline name editor.
            if (e.OriginalSource is TextBox)
            {
                return;
            }

            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            if (ctrl)
            {
                switch (e.Key)
                {
                    case Key.X:
                        CutToClipboard();
                        e.Handled = true;
                        return;
                    case Key.C:
                        CopyToClipboard();
                        e.Handled = true;
                        return;
                    case Key.V:
                        PasteFromClipboard();
                        e.Handled = true;
                        return;
                    case Key.A:
                        // Selects every visible node without moving the tree's focused item or the
                        // anchor.
                        SetSelection(GetVisibleItems());
                        e.Handled = true;
                        return;
                }
            }

            // Shift+Up/Down grows or shrinks the range by one visible row from the focused item.
            if (shift && (e.Key == Key.Up || e.Key == Key.Down))
            {
                ExtendSelection(e.Key == Key.Down ? 1 : -1);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Delete)
            {
                DeleteSelection();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F2)
            {
                BeginRename();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F5)
            {
                Refresh();
                e.Handled = true;
                return;
            }

            // Enter opens the whole selection when the focused item belongs to it, otherwise only
            // that item, as SelectedNodes decides.
            if (e.Key == Key.Return && SelectedNodes.Count > 0)
            {
                var items = SelectedNodes;
                RunFireAndForget(() => FileOperations.OpenAsync(items));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Extra roots in the selection are only removed from the view; other nodes with a parent
        /// are deleted on disk. The primary root has no parent and is never deleted. Each distinct
        /// parent folder is rescanned once, and only if DeleteAsync returns true.
        /// </summary>
        internal void DeleteSelection()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(DeleteSelection));
            var items = SelectedNodes;
            foreach (var item in items.Where(i => i.IsAdditionalRoot).ToList())
            {
                RemoveAdditionalRoot(item);
            }

            var deletable = items.Where(i => !i.IsAdditionalRoot && i.Parent is not null).ToList();
            if (deletable.Count == 0)
            {
                return;
            }

            var parents = deletable.Select(item => item.Parent!).Distinct().ToList();
            RunFireAndForget(async () =>
            {
                if (await FileOperations.DeleteAsync(deletable))
                {
                    foreach (var parent in parents)
                    {
                        await RefreshChildrenAsync(parent, CancellationToken.None);
                    }
                }
            });
        }

        // Extends the multi-selection from the shift-click anchor to the visible
        // item one above/below the current selection. Without an anchor, the
        // current item becomes the anchor.
        private void ExtendSelection(int direction)
        {
            var current = SelectedNode;
            if (current is null)
            {
                return;
            }

            var visible = GetVisibleItems();
            // Example: with visible [A, B, C] and B focused, direction +1 gives index 2, which is
            // C. At the top or bottom row the key does nothing.
            var index = visible.IndexOf(current) + direction;
            if (index < 0 || index >= visible.Count)
            {
                return;
            }

            _selectionAnchor ??= current;

            var next = visible[index];
            // Setting IsSelected on next would otherwise make OnSelectedItemChanged collapse the
            // range to next alone.
            _suppressSelectionSync = true;
            try
            {
                SelectRange(_selectionAnchor, next);
                next.IsSelected = true;
            }
            finally
            {
                _suppressSelectionSync = false;
            }
        }

        /// <summary>
        /// Records the node under the pointer for context-menu commands and selects it. Handled is
        /// set so the tree doesn't run its own right-button handling. Right-clicking empty space
        /// clears the target, so commands fall back to the tree selection.
        /// </summary>
        private void OnPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsWithinNameEditor(e.OriginalSource as DependencyObject))
            {
                return;
            }

            var treeViewItem = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (treeViewItem is not null)
            {
                _rightClickedNode = treeViewItem.DataContext as FileSystemItem;

                // Right-clicking an item outside the current multi-selection narrows
                // the selection to just that item (matching standard desktop-shell
                // behavior), so the context menu below always acts on something the
                // user can see is selected. Right-clicking within a multi-selection
                // leaves it alone, so bulk commands still apply.
                var clickedInsideSelection = _rightClickedNode is not null
                    && _selection.Count > 1 && _selection.Contains(_rightClickedNode);

                // Suppression applies only inside a multi-selection. Otherwise
                // OnSelectedItemChanged runs and narrows the selection to the clicked item.
                _suppressSelectionSync = clickedInsideSelection;
                try
                {
                    treeViewItem.IsSelected = true;
                }
                finally
                {
                    _suppressSelectionSync = false;
                }

                treeViewItem.Focus();
                e.Handled = true;
                return;
            }

            _rightClickedNode = null;
        }

        /// <summary>
        /// Nodes with a ContextMenuId of 0 get no shell menu; mouse-up then continues to default
        /// handling.
        /// </summary>
        private void OnPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnPreviewMouseRightButtonUp));
            if (_rightClickedNode is null || _rightClickedNode.ContextMenuId == 0)
            {
                return;
            }

            ShowVsContextMenu(_rightClickedNode.ContextMenuId, e);
            e.Handled = true;
        }

        // Hands the raw VS shell context menu ID off to IVsUIShell, so the menu
        // pops up exactly where the user right-clicked.
        private void ShowVsContextMenu(int menuId, MouseButtonEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowVsContextMenu));
            if (Package.GetGlobalService(typeof(SVsUIShell)) is not IVsUIShell uiShell)
            {
                return;
            }

            // Asks the shell to update command states immediately, so menu items reflect the
            // current target.
            uiShell.UpdateCommandUI(1);

            var source = e.OriginalSource as UIElement ?? this;
            var point = source.PointToScreen(e.GetPosition(source));

            var menuPackageGuid = PackageGuids.FileView;
            // Screen coordinates are clamped to short because POINTS holds 16-bit values.
            var location = new[] { new POINTS { x = ToShort(point.X), y = ToShort(point.Y) } };
            uiShell.ShowContextMenu(0, ref menuPackageGuid, menuId, location, null);
        }

        /// <summary>
        /// Example: 40000.4 rounds to 40000 and clamps to 32767, -5.6 rounds to -6, and NaN becomes
        /// 0.
        /// </summary>
        private static short ToShort(double value)
        {
            if (double.IsNaN(value))
            {
                return 0;
            }

            return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(value)));
        }

        /// <summary>
        /// Each left press clears the right-click target, drag state and any deferred selection
        /// before deciding how to select. Plain clicks outside a multi-selection fall through to
        /// the tree's own selection, which OnSelectedItemChanged mirrors.
        /// </summary>
        private void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _rightClickedNode = null;
            _dragStartPoint = e.GetPosition(null);
            _isDragging = false;
            _pendingSingleSelect = null;

            // Inline name editor lives inside a TreeViewItem; let the click
            // fall through normally so the TextBox can be typed into.
            if (IsWithinNameEditor(e.OriginalSource as DependencyObject))
            {
                return;
            }

            var item = GetItemAt(e.OriginalSource as DependencyObject);
            if (item is null)
            {
                return;
            }

            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            if (!ctrl && !shift)
            {
                // A plain click collapses a multi-selection down to just this item, but
                // only once mouse-up happens without a drag, so starting a drag from
                // inside the selection keeps it intact for DoDragDrop.
                if (_selection.Count > 1 && _selection.Contains(item))
                {
                    // Focus moves to the clicked row, but Handled stops the tree from reselecting,
                    // so the multi-selection survives for a possible drag.
                    _pendingSingleSelect = item;
                    FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.Focus();
                    e.Handled = true;
                }
                return;
            }

            // Ctrl+click (toggle) and shift+click (range) never start a drag and
            // shouldn't fall through to the TreeView's single-select/anchor handling.
            FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject)?.Focus();
            _suppressSelectionSync = true;
            try
            {
                // Shift with no anchor falls to the toggle branch, so a first shift-click acts
                // like a ctrl-click and sets the anchor.
                if (shift && _selectionAnchor is not null)
                {
                    SelectRange(_selectionAnchor, item);
                    item.IsSelected = true;
                }
                else
                {
                    ToggleSelection(item);
                    _selectionAnchor = item;
                    // After a ctrl-click that deselects, the tree's selection moves off the removed
                    // item, to the last item still selected or to none, so commands don't act on it.
                    if (item.IsMultiSelected)
                    {
                        item.IsSelected = true;
                    }
                    else if (item.IsSelected)
                    {
                        if (_selection.LastOrDefault() is { } remaining)
                        {
                            remaining.IsSelected = true;
                        }
                        else
                        {
                            item.IsSelected = false;
                        }
                    }
                }
            }
            finally
            {
                _suppressSelectionSync = false;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Completes a deferred plain click: if no drag happened, the selection collapses to the
        /// clicked item.
        /// </summary>
        private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var pending = _pendingSingleSelect;
            _pendingSingleSelect = null;
            if (pending is null || _isDragging)
            {
                return;
            }

            SelectSingle(pending);
            pending.IsSelected = true;
        }

        /// <summary>
        /// Starts a drag once the left button is held and the pointer has moved past the system
        /// drag distance on either axis. Roots, items being renamed and presses inside the editor
        /// never start a drag.
        /// </summary>
        private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _isDragging)
            {
                return;
            }

            var currentPoint = e.GetPosition(null);
            var diff = _dragStartPoint - currentPoint;
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            var item = GetItemAt(e.OriginalSource as DependencyObject);
            if (item is null)
            {
                return;
            }

            if (item.IsRoot || item.IsEditing || IsWithinNameEditor(e.OriginalSource as DependencyObject))
            {
                return;
            }

            // DoDragDrop blocks until the drop ends; the flag stays set meanwhile and is cleared
            // in finally.
            _isDragging = true;
            _pendingSingleSelect = null;
            try
            {
                // Drag whatever's already multi-selected if this item is part of that
                // selection; otherwise it becomes a one-off drag of just this item.
                var dragItems = _selection.Contains(item)
                    ? _selection.Where(i => !i.IsRoot).ToList()
                    : new List<FileSystemItem> { item };
                var itemPaths = dragItems.Select(i => i.FullPath).ToArray();
                var fileDropList = new StringCollection();
                foreach (var path in itemPaths)
                {
                    fileDropList.Add(path);
                }

                // Paths are offered in several formats so shell and editor drop targets can read
                // them. The single-name formats carry only the item under the pointer.
                var dataObject = new DataObject();
                dataObject.SetFileDropList(fileDropList);
                dataObject.SetData(DataFormats.FileDrop, itemPaths);
                dataObject.SetData("FileNameW", item.FullPath);
                dataObject.SetData("FileName", item.FullPath);

                // Carry the actual nodes so a move within the tree can refresh the
                // source folders; see OnDrop's use of GetData("FileViewItems").
                dataObject.SetData("FileViewItems", dragItems);

                DragDrop.DoDragDrop(
                    FileTree,
                    dataObject,
                    DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
            }
            finally
            {
                _isDragging = false;
            }
        }

        /// <summary>
        /// Accepts the drag only when a target folder exists and the data offers a readable path
        /// format. Drops outside any row target the first root.
        /// </summary>
        private void OnDragOver(object sender, DragEventArgs e)
        {
            var target = GetDropTargetFolder(e.OriginalSource as DependencyObject);
            if (target is null || !HasDroppableFiles(e.Data))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            // Ctrl, or a source that doesn't allow moving, means copy.
            var copy = (e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey
                       || (e.AllowedEffects & DragDropEffects.Move) == 0;

            e.Effects = copy ? DragDropEffects.Copy : DragDropEffects.Move;
            e.Handled = true;
        }

        /// <summary>
        /// Uses the same copy-or-move rule as OnDragOver. Collects paths from all supported formats
        /// and transfers them; for moves within the tree it then rescans each distinct source
        /// folder.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnDrop));
            var target = GetDropTargetFolder(e.OriginalSource as DependencyObject);
            if (target is null)
            {
                return;
            }

            var paths = GetDroppedPaths(e.Data);
            if (paths.Length == 0)
            {
                return;
            }

            var copy = (e.KeyStates & DragDropKeyStates.ControlKey) == DragDropKeyStates.ControlKey
                       || (e.AllowedEffects & DragDropEffects.Move) == 0;

            // For moves of nodes dragged from this tree, refresh the folders they
            // came from; shell/cross-app drags don't carry nodes, so this stays
            // empty for them.
            var items = !copy && e.Data.GetDataPresent("FileViewItems")
                ? e.Data.GetData("FileViewItems") as List<FileSystemItem>
                : null;
            var sourceParents = items is not null
                ? items.Where(i => i.Parent is not null).Select(i => i.Parent!).Distinct().ToList()
                : new List<FileSystemItem>();

            RunFireAndForget(async () =>
            {
                await TransferItemsAsync(paths, target, copy);
                foreach (var parent in sourceParents)
                {
                    await RefreshChildrenAsync(parent, CancellationToken.None);
                }
            });

            e.Handled = true;
        }

        private async Task TransferItemsAsync(
            IEnumerable<string> paths,
            FileSystemItem target,
            bool copy)
        {
            var sourcePaths = paths.ToArray();
            // Loading the target first gives the rescan after the transfer loaded children to
            // merge into; RefreshChildrenAsync skips folders that were never loaded.
            await EnsureChildrenLoadedAsync(target, CancellationToken.None);
            // Per-item failures are collected rather than thrown so one locked
            // file doesn't abort the rest of a multi-item transfer.
            var errors = await Task.Run(() =>
            {
                var result = new List<Exception>();
                foreach (var path in sourcePaths)
                {
                    try
                    {
                        // Paths that no longer exist are skipped without an error.
                        if (string.IsNullOrWhiteSpace(path)
                            || (!File.Exists(path) && !Directory.Exists(path)))
                        {
                            continue;
                        }

                        // Dropping a folder onto its own folder, or into one of its
                        // own children, can't succeed; skip silently rather than
                        // surfacing a confusing error dialog for it.
                        if (PathHelper.IsDescendantOrSelf(path, target.FullPath))
                        {
                            continue;
                        }

                        // Moving to the folder it's already in is a no-op, not an error.
                        if (!copy
                            && string.Equals(
                                Path.GetDirectoryName(PathHelper.TrimTrailingSeparator(path)),
                                target.FullPath,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (copy)
                        {
                            FileOperations.Copy(path, target.FullPath);
                        }
                        else
                        {
                            FileOperations.Move(path, target.FullPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        result.Add(ex);
                    }
                }

                return result;
            });

            // The target is rescanned even when some items failed. Each failure is then logged and
            // shown in its own message box.
            await RefreshChildrenAsync(target, CancellationToken.None);
            foreach (var error in errors)
            {
                await error.LogAsync();
                await VS.MessageBox.ShowErrorAsync("File View", error.Message);
            }
        }

        // Accepts shell file drops, Solution Explorer project items and plain
        // file-name formats.
        private static bool HasDroppableFiles(IDataObject data)
        {
            // Any failure while reading the data object is logged and treated as nothing
            // droppable.
            try
            {
                if (data.GetDataPresent(DataFormats.FileDrop, true)
                    || data.GetDataPresent(VsStgProjectItemsFormat)
                    || data.GetDataPresent(VsRefProjectItemsFormat)
                    || data.GetDataPresent("FileNameW")
                    || data.GetDataPresent("FileName"))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }

            return false;
        }

        /// <summary>
        /// Merges paths from every format in this order: FileDrop, the two project-item formats,
        /// FileNameW, then FileName. It then drops blanks, turns paths into full paths where
        /// possible and removes duplicates case-insensitively, so a file offered through several
        /// formats transfers once.
        /// </summary>
        private static string[] GetDroppedPaths(IDataObject data)
        {
            var results = new List<string>();

            TryAddFileDrop(data, results);
            TryAddVsProjectItems(data, VsStgProjectItemsFormat, results);
            TryAddVsProjectItems(data, VsRefProjectItemsFormat, results);
            TryAddFileNameFormat(data, "FileNameW", results);
            TryAddFileNameFormat(data, "FileName", results);

            return results
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p =>
                {
                    try
                    {
                        // A path that can't be normalized is kept as given; TransferItemsAsync
                        // later skips it if it doesn't exist.
                        return Path.GetFullPath(p);
                    }
                    catch
                    {
                        return p;
                    }
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// autoConvert lets the data object supply FileDrop converted from compatible formats. Both
        /// array and single-string payloads are accepted.
        /// </summary>
        private static void TryAddFileDrop(IDataObject data, List<string> results)
        {
            try
            {
                if (!data.GetDataPresent(DataFormats.FileDrop, true))
                {
                    return;
                }

                var raw = data.GetData(DataFormats.FileDrop, true);
                switch (raw)
                {
                    case string[] multiple:
                        results.AddRange(multiple);
                        break;
                    case string single:
                        results.Add(single);
                        break;
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }
        }

        // Shared parsing for the two Solution Explorer formats. Entries are
        // NUL-separated; when an entry holds pipe-separated parts, the last one is
        // the path. Surrounding whitespace and quotes are stripped.
        private static void TryAddVsProjectItems(IDataObject data, string format, List<string> results)
        {
            try
            {
                if (!data.GetDataPresent(format))
                {
                    return;
                }

                var text = ReadDataObjectText(data, format);
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                foreach (var entry in text.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var path = entry;
                    var lastPipe = entry.LastIndexOf('|');
                    // Example: the entry a|b|C:\x\y.cs gives C:\x\y.cs. If the pipe is the last
                    // character, the whole entry stays as the path.
                    if (lastPipe >= 0 && lastPipe < entry.Length - 1)
                    {
                        path = entry.Substring(lastPipe + 1);
                    }

                    path = path.Trim().Trim('"');
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    try
                    {
                        path = Path.GetFullPath(path);
                    }
                    catch (Exception pathEx)
                    {
                        // A path that can't be normalized is logged and still added in its raw
                        // form.
                        pathEx.LogError();
                    }

                    results.Add(path);
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }
        }

        /// <summary>
        /// A string payload is returned as is, and a memory stream is decoded by its length. A byte
        /// array is always read as UTF-16, and anything else falls back to ToString; an empty
        /// stream or a null payload gives null.
        /// </summary>
        private static string? ReadDataObjectText(IDataObject data, string format)
        {
            var raw = data.GetData(format);
            if (raw is string s)
            {
                return s;
            }

            // Some drag sources expose the clipboard format as a raw stream instead
            // of a string; decode based on whether it's UTF-16 (even byte count,
            // likely wide) or ANSI.
            if (raw is MemoryStream ms)
            {
                var bytes = ms.ToArray();
                if (bytes.Length == 0)
                {
                    return null;
                }

                // Example: a 6-byte stream is read as three UTF-16 characters, while a 5-byte
                // stream is read as five bytes in the system default encoding.
                return bytes.Length >= 2 && bytes.Length % 2 == 0
                    ? System.Text.Encoding.Unicode.GetString(bytes)
                    : System.Text.Encoding.Default.GetString(bytes);
            }

            if (raw is byte[] byteArray)
            {
                return System.Text.Encoding.Unicode.GetString(byteArray);
            }

            return raw?.ToString();
        }

        /// <summary>
        /// A trailing W in the format name selects UTF-16 for stream payloads; any other name uses
        /// the default encoding. Trailing NULs, spaces and line breaks are trimmed from decoded
        /// streams, and an all-blank result is not added.
        /// </summary>
        private static void TryAddFileNameFormat(IDataObject data, string format, List<string> results)
        {
            try
            {
                if (!data.GetDataPresent(format))
                {
                    return;
                }

                var raw = data.GetData(format);
                if (raw is string s && !string.IsNullOrWhiteSpace(s))
                {
                    // Trailing NULs are dropped; the path is normalized later in
                    // GetDroppedPaths.
                    results.Add(s.TrimEnd('\0'));
                    return;
                }

                if (raw is MemoryStream ms)
                {
                    var bytes = ms.ToArray();
                    var text = format.EndsWith("W", StringComparison.OrdinalIgnoreCase)
                        ? System.Text.Encoding.Unicode.GetString(bytes)
                        : System.Text.Encoding.Default.GetString(bytes);
                    text = text.TrimEnd('\0', ' ', '\r', '\n');
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        results.Add(text);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }
        }

        /// <summary>
        /// A drop onto a file goes to the file's folder. A drop on empty space goes to the first
        /// root, or nowhere when there are no roots.
        /// </summary>
        private FileSystemItem? GetDropTargetFolder(DependencyObject? source)
        {
            var item = GetItemAt(source);
            if (item is null)
            {
                return _roots.FirstOrDefault();
            }

            return item.IsDirectory ? item : item.Parent;
        }

        /// <summary>
        /// Maps any element inside a tree row to its bound node through the nearest TreeViewItem's
        /// DataContext.
        /// </summary>
        private static FileSystemItem? GetItemAt(DependencyObject? source)
        {
            var treeViewItem = FindAncestor<TreeViewItem>(source);
            return treeViewItem?.DataContext as FileSystemItem;
        }

        // True when the event originated inside the active inline rename TextBox,
        // so the tree's own click-selection/context-menu handling should step
        // aside rather than hijacking focus from the editor.
        private static bool IsWithinNameEditor(DependencyObject? source) =>
            FindAncestor<TextBox>(source) is not null;

        /// <summary>
        /// Walks visual parents upward from current and returns the first T, including current
        /// itself. A null start or no match gives null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current is not null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }

        /// <summary>
        /// UnderGit is indexed like the paths passed to DiscoverGit; GitRoots holds the distinct
        /// repository roots found.
        /// </summary>
        private readonly struct GitDiscovery
        {
            public GitDiscovery(bool[] underGit, IReadOnlyList<string> gitRoots)
            {
                UnderGit = underGit;
                GitRoots = gitRoots;
            }

            public bool[] UnderGit { get; }

            public IReadOnlyList<string> GitRoots { get; }
        }

        /// <summary>
        /// Scan result for one root. ShowsGitStatusGutter is settable because LoadRootAsync fills
        /// it in after git discovery finishes, separately from the scan.
        /// </summary>
        private sealed class RootLoadData
        {
            public RootLoadData(string path, bool isAdditionalRoot, IReadOnlyList<DirectoryEntry> entries)
            {
                Path = path;
                IsAdditionalRoot = isAdditionalRoot;
                Entries = entries;
            }

            public string Path { get; }

            public bool IsAdditionalRoot { get; }

            public IReadOnlyList<DirectoryEntry> Entries { get; }

            public bool ShowsGitStatusGutter { get; set; }
        }
    }
}

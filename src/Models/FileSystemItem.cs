using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FileView.Services;
using Microsoft.VisualStudio.Imaging.Interop;

namespace FileView.Models
{
    /// <summary>
    /// One row of the tree: a file, a folder or a root folder. Folders load their children lazily;
    /// until then they hold a single placeholder child so the tree shows an expander. Main-thread
    /// only, like the tree that binds it.
    /// </summary>
    public sealed class FileSystemItem : INotifyPropertyChanged
    {
        private readonly IIconResolver _iconResolver;
        private readonly IGitStatusResolver _gitStatusResolver;
        private bool _isExpanded;
        private bool _isSelected;
        private bool _isEditing;
        private bool _isMultiSelected;
        private bool _isVisible = true;
        private bool _showIgnoredFiles;
        private ImageMoniker _icon;
        private ImageMoniker _expandedIcon;
        private GitStatus _gitStatus;

        internal FileSystemItem(
            string fullPath,
            bool isDirectory,
            FileSystemItem? parent,
            bool isAdditionalRoot,
            IIconResolver iconResolver,
            IGitStatusResolver gitStatusResolver,
            bool showsGitStatusGutter)
        {
            FullPath = fullPath;
            Name = PathHelper.GetLeafName(fullPath);
            IsDirectory = isDirectory;
            Parent = parent;
            IsAdditionalRoot = isAdditionalRoot;
            ShowsGitStatusGutter = showsGitStatusGutter;
            _iconResolver = iconResolver;
            _gitStatusResolver = gitStatusResolver;

            // The control sets a root's icons and status itself; a child takes them on creation.
            if (parent is not null)
            {
                _showIgnoredFiles = parent._showIgnoredFiles;
                _icon = iconResolver.GetIcon(fullPath, Name, isDirectory);
                _expandedIcon = iconResolver.GetExpandedIcon(fullPath, Name, isDirectory);
                _gitStatus = gitStatusResolver.GetStatus(fullPath, isDirectory);
            }

            if (isDirectory)
            {
                Children.Add(new FileSystemItem(this));
            }
        }

        // The placeholder child of a folder whose children are not loaded yet.
        private FileSystemItem(FileSystemItem parent)
        {
            FullPath = string.Empty;
            Name = string.Empty;
            Parent = parent;
            IsPlaceholder = true;
            _iconResolver = parent._iconResolver;
            _gitStatusResolver = parent._gitStatusResolver;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string FullPath { get; }

        public string Name { get; }

        public bool IsDirectory { get; }

        public FileSystemItem? Parent { get; }

        public bool IsRoot => Parent is null;

        public bool IsAdditionalRoot { get; }

        public bool ShowsGitStatusGutter { get; }

        private bool IsPlaceholder { get; }

        public ObservableCollection<FileSystemItem> Children { get; } = new();

        public bool ChildrenLoaded { get; private set; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set => Set(ref _isExpanded, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        public bool IsEditing
        {
            get => _isEditing;
            set => Set(ref _isEditing, value);
        }

        public bool IsMultiSelected
        {
            get => _isMultiSelected;
            set => Set(ref _isMultiSelected, value);
        }

        public ImageMoniker Icon
        {
            get => _icon;
            set => Set(ref _icon, value);
        }

        public ImageMoniker ExpandedIcon
        {
            get => _expandedIcon;
            set => Set(ref _expandedIcon, value);
        }

        public GitStatus GitStatus
        {
            get => _gitStatus;
            set
            {
                if (Set(ref _gitStatus, value))
                {
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        /// <summary>
        /// The search filter's answer, and false for an ignored item while ignored files are hidden,
        /// so clearing a search never reveals ignored files.
        /// </summary>
        public bool IsVisible
        {
            get => _isVisible && (_showIgnoredFiles || _gitStatus != GitStatus.Ignored);
            set => Set(ref _isVisible, value);
        }

        /// <summary>The id of this row's context menu in the command table; 0 for no menu.</summary>
        public int ContextMenuId =>
            IsPlaceholder ? 0
            : IsRoot ? PackageIds.RootContextMenu
            : IsDirectory ? PackageIds.FolderContextMenu
            : PackageIds.FileContextMenu;

        /// <summary>Shows or hides ignored items in this node and every loaded descendant.</summary>
        internal void SetShowIgnoredFiles(bool show)
        {
            SetShowIgnoredFilesOnSelf(show);
            foreach (FileSystemItem item in EnumerateLoadedDescendants())
            {
                item.SetShowIgnoredFilesOnSelf(show);
            }
        }

        private void SetShowIgnoredFilesOnSelf(bool show)
        {
            if (_showIgnoredFiles != show)
            {
                _showIgnoredFiles = show;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        internal void RefreshGitStatus() => GitStatus = _gitStatusResolver.GetStatus(FullPath, IsDirectory);

        /// <summary>Fills the children from the first scan; later scans go through RefreshChildren.</summary>
        internal void EnsureChildrenLoaded(IReadOnlyList<DirectoryEntry> entries)
        {
            if (ChildrenLoaded)
            {
                return;
            }

            Children.Clear();
            foreach (DirectoryEntry entry in entries)
            {
                Children.Add(CreateChild(entry));
            }

            ChildrenLoaded = true;
        }

        /// <summary>
        /// Merges a new scan into the loaded children: surviving children stay the same objects, so
        /// their expansion, loaded subtrees and selection outlive the refresh.
        /// </summary>
        internal void RefreshChildren(IReadOnlyList<DirectoryEntry> entries)
        {
            if (!ChildrenLoaded)
            {
                return;
            }

            // Matched by exact path, so a rename that only changes letter case gets a new row with
            // the new name.
            var existing = new Dictionary<string, FileSystemItem>(StringComparer.Ordinal);
            foreach (FileSystemItem child in Children)
            {
                existing[child.FullPath] = child;
            }

            var wanted = new List<FileSystemItem>(entries.Count);
            foreach (DirectoryEntry entry in entries)
            {
                wanted.Add(existing.TryGetValue(entry.FullPath, out FileSystemItem? child) && child.IsDirectory == entry.IsDirectory
                    ? child
                    : CreateChild(entry));
            }

            var keep = new HashSet<FileSystemItem>(wanted);
            for (var i = Children.Count - 1; i >= 0; i--)
            {
                if (!keep.Contains(Children[i]))
                {
                    Children.RemoveAt(i);
                }
            }

            // Moves and inserts only where the order differs, so unchanged rows keep their
            // containers in the tree.
            for (var i = 0; i < wanted.Count; i++)
            {
                if (i < Children.Count && ReferenceEquals(Children[i], wanted[i]))
                {
                    continue;
                }

                int current = Children.IndexOf(wanted[i]);
                if (current >= 0)
                {
                    Children.Move(current, i);
                }
                else
                {
                    Children.Insert(i, wanted[i]);
                }
            }
        }

        /// <summary>Every descendant reachable through loaded folders, in tree order.</summary>
        internal IEnumerable<FileSystemItem> EnumerateLoadedDescendants()
        {
            if (!ChildrenLoaded)
            {
                yield break;
            }

            foreach (FileSystemItem child in Children)
            {
                yield return child;
                foreach (FileSystemItem descendant in child.EnumerateLoadedDescendants())
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>The rows a user sees from this node down, in order.</summary>
        internal IEnumerable<FileSystemItem> EnumerateVisibleSubtree()
        {
            if (!IsVisible)
            {
                yield break;
            }

            yield return this;
            if (!IsExpanded || !ChildrenLoaded)
            {
                yield break;
            }

            foreach (FileSystemItem child in Children)
            {
                foreach (FileSystemItem item in child.EnumerateVisibleSubtree())
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// This node or the loaded descendant folder with <paramref name="path"/>, reached only
        /// through loaded folders; null otherwise.
        /// </summary>
        internal FileSystemItem? FindLoadedDirectory(string path)
        {
            if (!IsDirectory || !PathHelper.IsDescendantOrSelf(FullPath, path))
            {
                return null;
            }

            if (string.Equals(
                PathHelper.TrimTrailingSeparator(FullPath),
                PathHelper.TrimTrailingSeparator(path),
                StringComparison.OrdinalIgnoreCase))
            {
                return this;
            }

            if (!ChildrenLoaded)
            {
                return null;
            }

            foreach (FileSystemItem child in Children)
            {
                if (child.IsDirectory && PathHelper.IsDescendantOrSelf(child.FullPath, path))
                {
                    return child.FindLoadedDirectory(path);
                }
            }

            return null;
        }

        internal void ExpandAncestors()
        {
            for (FileSystemItem? ancestor = Parent; ancestor is not null; ancestor = ancestor.Parent)
            {
                ancestor.IsExpanded = true;
            }
        }

        private FileSystemItem CreateChild(DirectoryEntry entry) =>
            new FileSystemItem(
                entry.FullPath,
                entry.IsDirectory,
                this,
                isAdditionalRoot: false,
                _iconResolver,
                _gitStatusResolver,
                ShowsGitStatusGutter);

        private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string? propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

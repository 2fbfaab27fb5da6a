namespace FileView.Services
{
    /// <summary>
    /// One directory entry captured before any tree node exists, so
    /// enumeration and ignore filtering can run without the UI thread.
    /// Name is the bare file name; FullPath is its absolute path.
    /// </summary>
    internal readonly struct DirectoryEntry
    {
        /// <summary>
        /// Read-only value type, so a captured entry cannot change after the scan.
        /// </summary>
        public DirectoryEntry(string fullPath, string name, bool isDirectory)
        {
            FullPath = fullPath;
            Name = name;
            IsDirectory = isDirectory;
        }

        public string FullPath { get; }
        public string Name { get; }
        public bool IsDirectory { get; }
    }
}

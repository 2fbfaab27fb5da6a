namespace FileView.Models
{
    /// <summary>
    /// Git status of one row. Declared from least to most severe: GitStatusParser ranks statuses by
    /// their numeric order, so a folder shows the most severe status among its descendants.
    /// </summary>
    public enum GitStatus
    {
        /// <summary>Not inside a git repository.</summary>
        None,
        Unmodified,
        Ignored,
        Untracked,
        Added,
        Modified,
        Conflicted
    }
}

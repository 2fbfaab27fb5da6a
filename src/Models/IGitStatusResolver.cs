namespace FileView.Models
{
    /// <summary>Answers the git status of a path for the rows of the tree.</summary>
    internal interface IGitStatusResolver
    {
        GitStatus GetStatus(string fullPath, bool isDirectory);
    }
}

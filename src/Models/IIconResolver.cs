using Microsoft.VisualStudio.Imaging.Interop;

namespace FileView.Models
{
    /// <summary>Chooses the icons a row shows, collapsed and expanded.</summary>
    internal interface IIconResolver
    {
        ImageMoniker GetIcon(string fullPath, string name, bool isDirectory);

        ImageMoniker GetExpandedIcon(string fullPath, string name, bool isDirectory);
    }
}

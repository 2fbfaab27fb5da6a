using System;
using FileView.Models;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace FileView.Services
{
    /// <summary>
    /// Icons for the rows: folder icons for folders, and for files the icon Visual Studio itself
    /// uses for that file name. Called on the UI thread, where rows are created.
    /// </summary>
    internal sealed class IconProvider : IIconResolver
    {
        public static IconProvider Instance { get; } = new IconProvider();

        private IVsImageService2? _imageService;

        public ImageMoniker GetIcon(string fullPath, string name, bool isDirectory)
        {
            if (isDirectory)
            {
                return KnownMonikers.FolderClosed;
            }

            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                _imageService ??= Package.GetGlobalService(typeof(SVsImageService)) as IVsImageService2;
                ImageMoniker moniker = _imageService?.GetImageMonikerForFile(name) ?? default;
                // An unknown file type gives an empty moniker; it falls back to the plain document.
                return moniker.Guid == Guid.Empty ? KnownMonikers.Document : moniker;
            }
            catch (Exception ex)
            {
                ex.LogError();
                return KnownMonikers.Document;
            }
        }

        public ImageMoniker GetExpandedIcon(string fullPath, string name, bool isDirectory) =>
            isDirectory ? KnownMonikers.FolderOpened : GetIcon(fullPath, name, isDirectory);
    }
}

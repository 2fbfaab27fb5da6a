using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace FileView.Services
{
    /// <summary>
    /// Cut/copy/paste against the real Windows clipboard. Cut and copy both
    /// publish the file drop list and tag it with a "Preferred DropEffect"
    /// so a paste knows whether to move or duplicate. The form is the
    /// shell-defined one, so anything else pasting file lists can consume it.
    /// </summary>
    internal static class ClipboardOperations
    {
        private const string PreferredDropEffect = "Preferred DropEffect";
        /// <summary>
        /// Copy is advertised as copy plus link; ReadDropEffect treats any value without the move
        /// bit as a copy.
        /// </summary>
        private const int DropEffectCopy = 5;   // DROPEFFECT_COPY | DROPEFFECT_LINK
        private const int DropEffectMove = 2;   // DROPEFFECT_MOVE: move

        /// <summary>
        /// Places the paths on the clipboard, marked as a move (cut). Returns
        /// false when there is nothing to place.
        /// </summary>
        public static bool Cut(IReadOnlyList<string> paths)
            => SetPaths(paths, isMove: true);

        /// <summary>Places the paths on the clipboard, marked as a copy.</summary>
        public static bool Copy(IReadOnlyList<string> paths)
            => SetPaths(paths, isMove: false);

        /// <summary>
        /// Reads the current file drop list. When it carries a move effect
        /// (i.e. it was cut), <paramref name="isMove"/> is set accordingly;
        /// otherwise paste treats the paths as copies.
        /// </summary>
        public static IReadOnlyList<string> GetPaths(out bool isMove)
        {
            isMove = false;
            try
            {
                IDataObject data = Clipboard.GetDataObject();
                // autoConvert lets other clipboard formats that convert to a file list be accepted
                // as well.
                if (data == null || !data.GetDataPresent(DataFormats.FileDrop, autoConvert: true))
                {
                    return Array.Empty<string>();
                }

                if (data.GetData(DataFormats.FileDrop, autoConvert: true) is not string[] paths
                    || paths.Length == 0)
                {
                    return Array.Empty<string>();
                }

                // The drop effect is read only after a non-empty list is found, so isMove stays
                // false for an empty result.
                isMove = ReadDropEffect(data) == DropEffectMove;
                // Blank paths and paths already gone from disk are dropped, so paste only sees
                // existing items; the result may be empty.
                return paths.Where(p => !string.IsNullOrWhiteSpace(p)
                    && (File.Exists(p) || Directory.Exists(p))).ToList();
            }
            catch (Exception ex)
            {
                ex.LogError();
                return Array.Empty<string>();
            }
        }

        /// <summary>True when the clipboard holds a file drop list.</summary>
        public static bool HasPaths()
        {
            try
            {
                return Clipboard.ContainsFileDropList();
            }
            catch (Exception ex)
            {
                ex.LogError();
                return false;
            }
        }

        private static bool SetPaths(IReadOnlyList<string> paths, bool isMove)
        {
            // An empty list leaves the current clipboard content untouched.
            if (paths.Count == 0)
            {
                return false;
            }

            try
            {
                var collection = new System.Collections.Specialized.StringCollection();
                foreach (string path in paths)
                {
                    collection.Add(path);
                }

                var data = new DataObject();
                data.SetFileDropList(collection);
                data.SetData(PreferredDropEffect, CreateDropEffect(isMove
                    ? DropEffectMove
                    : DropEffectCopy));

                // copy: true keeps the data on the clipboard after this process exits.
                Clipboard.SetDataObject(data, copy: true);
                return true;
            }
            catch (Exception ex)
            {
                ex.LogError();
                return false;
            }
        }

        private static MemoryStream CreateDropEffect(int effect)
        {
            // The effect is a 4-byte little-endian DWORD, e.g. move (2) is written as bytes 02 00
            // 00 00.
            var stream = new MemoryStream(4);
            stream.Write(BitConverter.GetBytes(effect), 0, 4);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Reads the DWORD drop effect; any flag other than DROPEFFECT_MOVE
        /// (including the absence of the format) is treated as a copy.
        /// </summary>
        private static int ReadDropEffect(IDataObject data)
        {
            try
            {
                if (!data.GetDataPresent(PreferredDropEffect))
                {
                    return DropEffectCopy;
                }

                if (data.GetData(PreferredDropEffect) is MemoryStream stream)
                {
                    byte[] bytes = stream.ToArray();
                    // Fewer than four bytes cannot hold a DWORD, so the value falls back to copy.
                    if (bytes.Length >= 4)
                    {
                        int effect = BitConverter.ToInt32(bytes, 0);
                        // Only the move bit decides; for example 3 (copy plus move) reads as a
                        // move.
                        return (effect & DropEffectMove) == DropEffectMove
                            ? DropEffectMove
                            : DropEffectCopy;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.LogError();
            }

            return DropEffectCopy;
        }
    }
}

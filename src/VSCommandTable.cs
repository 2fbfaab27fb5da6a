// The GUIDs and ids of VSCommandTable.vsct, number for number.
using System;

namespace FileView
{
    internal sealed partial class PackageGuids
    {
        /// <summary>
        /// The string form is a const so it can be passed in attribute arguments, such as
        /// CommandAttribute, which takes the command set as a string and parses it; the Guid field
        /// beside it serves code that needs a Guid value.
        /// </summary>
        public const string FileViewPackageString = "c8e0fc5a-bede-423b-b835-d4659cf876d4";
        public static Guid FileViewPackage = new Guid(FileViewPackageString);

        public const string FileViewString = "87315c99-90e2-42d9-9243-94e6419dc67f";
        public static Guid FileView = new Guid(FileViewString);
    }

    internal sealed partial class PackageIds
    {
        /// <summary>
        /// Ids fall in ranges: 0x01xx for commands, split by the second hex digit into related
        /// actions (new at 0x011x, clipboard and edit at 0x012x, paths at 0x013x, open at 0x014x),
        /// 0x10xx for the toolbar and its groups, and 0x20xx for the context menus.
        /// </summary>
        public const int ShowToolWindowCommand = 0x0100;
        public const int RefreshCommand = 0x0101;
        public const int CollapseAllCommand = 0x0102;
        public const int ShowAllFilesCommand = 0x0103;
        public const int AddFolderCommand = 0x0104;
        public const int NewFileCommand = 0x0110;
        public const int NewFolderCommand = 0x0111;
        public const int CutCommand = 0x0120;
        public const int CopyCommand = 0x0121;
        public const int PasteCommand = 0x0122;
        public const int RenameCommand = 0x0123;
        public const int DeleteCommand = 0x0124;
        public const int RemoveFolderCommand = 0x0125;
        public const int CopyPathCommand = 0x0130;
        public const int CopyRelativePathCommand = 0x0131;
        public const int OpenInExplorerCommand = 0x0140;
        public const int OpenInVSCodeCommand = 0x0141;
        public const int FileViewToolbar = 0x1000;
        public const int ToolbarGroup = 0x1001;
        public const int NewGroup = 0x1010;
        public const int EditGroup = 0x1011;
        public const int RootGroup = 0x1012;
        public const int PathGroup = 0x1013;
        public const int OpenGroup = 0x1014;
        public const int FileContextMenu = 0x2000;
        public const int FolderContextMenu = 0x2001;
        public const int RootContextMenu = 0x2002;
    }
}

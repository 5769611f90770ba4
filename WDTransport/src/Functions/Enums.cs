/*
 * Defines flag enums for listings, items and journals; because each is marked Flags, values
 * combine by bitwise OR.
 */
using System;

namespace WDTransport.Functions
{
    [Flags]
    public enum FilterBy
    {
        Files = 1,
        Folders = 2,
        /// <summary>
        /// The upper-case names are aliases with the same values as Files and Folders, so either
        /// spelling selects the same entries.
        /// </summary>
        FILES = Files,
        FOLDERS = Folders,
        /// <summary>
        /// FilesAndFolders is 3, and BaseItems.MatchFilter tests each bit on its own, so 3 admits
        /// both kinds.
        /// </summary>
        FilesAndFolders = Files | Folders,
        FilesFolders = FilesAndFolders,
        Default = FilesAndFolders
    }

    /// <summary>
    /// The Win32 file attributes (FILE_ATTRIBUTE_*), so that they marshal as dwFileAttributes.
    /// </summary>
    [Flags]
    public enum ItemAttributes : uint
    {
        AttributeNull = 0,
        Directory = 0x10,
        Archive = 0x20,
        Normal = 0x80
    }

    /// <summary>
    /// Why an item changed: the USN journal's reason flags.
    /// </summary>
    [Flags]
    public enum ChangeReasons : uint
    {
        Unknown = 0,
        DataOverwrite = 0x1,
        DataExtend = 0x2,
        DataTruncation = 0x4,
        NamedDataOverwrite = 0x10,
        NamedDataExtend = 0x20,
        NamedDataTruncation = 0x40,
        FileCreate = 0x100,
        FileDelete = 0x200,
        ExtendedAttributesChange = 0x400,
        SecurityChange = 0x800,
        RenameOldName = 0x1000,
        RenameNewName = 0x2000,
        IndexableChange = 0x4000,
        BasicInfoChange = 0x8000,
        HardLinkChange = 0x10000,
        CompressionChange = 0x20000,
        EncryptionChange = 0x40000,
        ObjectIdChange = 0x80000,
        ReparsePointChange = 0x100000,
        StreamChange = 0x200000,
        /// <summary>
        /// Close sets the top bit, 0x80000000, which fits the enum's uint base but not a positive
        /// int.
        /// </summary>
        Close = 0x80000000
    }
}

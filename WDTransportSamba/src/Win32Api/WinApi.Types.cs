using System;
using System.Runtime.InteropServices;
using WDTransport.Functions;

namespace WDTransportSamba.Win32Api
{
    /// <summary>
    /// The types and constants of the Windows calls (WinApi.cs, or the stand-in of stubs/Win32Api).
    /// </summary>
    public static partial class WinApi
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [Flags]
        public enum FileAccess : uint
        {
            WriteAttributes = 0x100,
            Read = 0x80000000,
            ReadWrite = 0xC0000000
        }

        [Flags]
        public enum FileAttributes : uint
        {
            Normal = 0x80,
            BackupSemantics = 0x02000000,
            DeleteOnClose = 0x04000000,
            SequentialScan = 0x08000000
        }

        [Flags]
        public enum MoveFileFlags : uint
        {
            MOVEFILE_REPLACE_EXISTING = 0x1,
            MOVEFILE_COPY_ALLOWED = 0x2,
            MOVEFILE_WRITE_THROUGH = 0x8
        }

        [Flags]
        public enum FILEOP_FLAGS_ENUM : ushort
        {
            FOF_SILENT = 0x4,
            FOF_NOCONFIRMATION = 0x10,
            FOF_ALLOWUNDO = 0x40,
            FOF_NOCONFIRMMKDIR = 0x200,
            FOF_NOERRORUI = 0x400
        }

        public enum FO_Func : uint
        {
            FO_DELETE = 0x3
        }

        public enum GET_FILEEX_INFO_LEVELS
        {
            GetFileExInfoStandard
        }

        [Flags]
        public enum SECURITY_INFORMATION : uint
        {
            DACL_SECURITY_INFORMATION = 0x4
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public ItemAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WIN32_FILE_ATTRIBUTE_DATA
        {
            public ItemAttributes dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public FO_Func wFunc;
            public IntPtr pFrom;
            public IntPtr pTo;
            public FILEOP_FLAGS_ENUM fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WKSTA_INFO_100
        {
            public int platform_id;
            public string computername;
            public string lan_group;
            public int ver_major;
            public int ver_minor;
        }

        public static DateTime DateFromFileTime(FILETIME fileTime)
        {
            return DateTime.FromFileTimeUtc(((long)fileTime.dwHighDateTime << 32) | fileTime.dwLowDateTime);
        }
    }
}

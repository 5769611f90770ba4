/*
 * Supplies the regular expressions that let the shared path logic recognise two spellings of a
 * network location, both matched case-insensitively. One is an abstract form starting
 * samba:NAME\share\ and the other is a long UNC form starting \\?\UNC\host\share\. It also answers
 * whether a path is a directory and whether it exists, asking the file system through Win32 calls
 * and closing every find handle it opens. GetExists can fill a SambaItem's attributes, times and
 * size from the same query.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using WDTransport.Functions;
using WDTransportSamba.Win32Api;

namespace WDTransportSamba.Functions
{
    public class SambaPath : BasePath
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// A rooted path matches either form, for example samba:MYCLOUD\customerx\ or
        /// \\?\UNC\host\share\. The abstract form needs a backslash after the name and at least one
        /// more backslash-terminated segment.
        /// </summary>
        private static readonly Regex _isRootedExpression = new Regex(@"(?i)(^samba:\w+\\.+\\)|(^\\\\\?\\unc.+?\\.+?\\)", RegexOptions.Compiled);
        private static readonly Regex _isRootedExpressionAbstract = new Regex(@"(?i)^samba:\w+\\.+\\", RegexOptions.Compiled);
        private static readonly Regex _isRootedExpressionAbsolute = new Regex(@"(?i)^\\\\\?\\unc.+?\\.+?\\", RegexOptions.Compiled);
        /// <summary>
        /// The first two alternatives are anchored, so only at the start of a path is the whole
        /// root with its share one match. Elsewhere each match is one segment ending in a
        /// backslash, and text after the last backslash is not matched. For example,
        /// samba:MYCLOUD\customerx\docs\ gives samba:MYCLOUD\customerx\ and docs\.
        /// </summary>
        private static readonly Regex _tokenizeExpression = new Regex(@"(?i)(^samba:\w+\\.+?\\)|(^\\\\\?\\unc.+?\\.+?\\)|(.+?\\)", RegexOptions.Compiled);
        /// <summary>
        /// Matches only the scheme and name, for example samba:MYCLOUD\, leaving the share and
        /// folders after it.
        /// </summary>
        private static readonly Regex _replaceAbstractRootExpression = new Regex(@"(?i)^samba:\w+\\", RegexOptions.Compiled);
        /// <summary>
        /// Lazy matching stops at the backslash after the host, so \\?\UNC\host\share\ yields
        /// \\?\UNC\host\.
        /// </summary>
        private static readonly Regex _replaceAbsoluteRootExpression = new Regex(@"(?i)^\\\\\?\\unc.+?\\", RegexOptions.Compiled);
        /// <summary>
        /// The abstract root takes one segment more than the rooted test:
        /// samba:MYCLOUD\customerx\docs\ is matched whole, while the absolute root stops after host
        /// and share.
        /// </summary>
        private static readonly Regex _rootExpression = new Regex(@"(?i)(^samba:\w+\\.+?\\.+?\\)|(^\\\\\?\\unc.+?\\.+?\\)", RegexOptions.Compiled);
        private static readonly Regex _rootExpressionAbstract = new Regex(@"(?i)(^samba:\w+\\.+?\\.+?\\)", RegexOptions.Compiled);
        private static readonly Regex _rootExpressionAbsolute = new Regex(@"(?i)(^\\\\\?\\unc.+?\\.+?\\)", RegexOptions.Compiled);
        /// <summary>
        /// Greedy matching runs to the last slash or backslash, so the match is everything up to
        /// and including the final separator.
        /// </summary>
        private static readonly Regex _parentExpression = new Regex(@"(?i)(^samba:\w+.+[\\/])", RegexOptions.Compiled);
        private static readonly Regex _filenameExpression = new Regex(@"(?i)(samba:\w+.+[\\/])$", RegexOptions.Compiled);

        protected override Regex IsRootedExpression { get { return _isRootedExpression; } }

        protected override Regex IsRootedExpressionAbstract { get { return _isRootedExpressionAbstract; } }

        protected override Regex IsRootedExpressionAbsolute { get { return _isRootedExpressionAbsolute; } }

        protected override Regex ParentExpression { get { return _parentExpression; } }

        protected override Regex FileNameExpression { get { return _filenameExpression; } }

        protected override Regex TokenizeExpression { get { return _tokenizeExpression; } }

        protected override char DirectorySeparatorChar { get { return Path.DirectorySeparatorChar; } }

        protected override Regex ReplaceAbstractRootExpression { get { return _replaceAbstractRootExpression; } }

        protected override Regex ReplaceAbsoluteRootExpression { get { return _replaceAbsoluteRootExpression; } }

        protected override Regex RootExpression { get { return _rootExpression; } }

        protected override Regex RootExpressionAbstract { get { return _rootExpressionAbstract; } }

        protected override Regex RootExpressionAbsolute { get { return _rootExpressionAbsolute; } }

        /// <summary>
        /// A path equal to its own root counts as a directory without a file system call. Otherwise
        /// the entry is looked up with FindFirstFile and its Directory attribute is tested, and a
        /// path that cannot be found gives false.
        /// </summary>
        public bool IsDirectory(string path)
        {
            if (string.Equals(GetPathRoot(path), path, StringComparison.InvariantCultureIgnoreCase))
                return true;

            // FindFirstFile does not match a name ending in a separator, so trailing separators
            // are removed before the lookup.
            path = path.TrimEnd(Path.DirectorySeparatorChar);

            IntPtr invalidHandle = SambaPath.INVALID_HANDLE_VALUE;
            try
            {
                WinApi.WIN32_FIND_DATA info;
                invalidHandle = WinApi.FindFirstFile(path, out info);
                if (SambaPath.INVALID_HANDLE_VALUE != invalidHandle)
                    return ((info.dwFileAttributes & ItemAttributes.Directory) != 0);
            }
            finally
            {
                // The find handle is closed here whether the lookup returned early or fell
                // through.
                if (SambaPath.INVALID_HANDLE_VALUE != invalidHandle)
                {
                    WinApi.FindClose(invalidHandle);
                    invalidHandle = SambaPath.INVALID_HANDLE_VALUE;
                }
            }

            return (false);
        }

        /// <summary>
        /// Returns true when either lookup finds the path. When item is given, its attribute, time
        /// and size fields are filled from whichever lookup succeeded; when both fail, the item is
        /// left unchanged.
        /// </summary>
        public bool GetExists(string path, SambaItem item = null)
        {
            var exists = false;

            WinApi.WIN32_FILE_ATTRIBUTE_DATA info = new WinApi.WIN32_FILE_ATTRIBUTE_DATA();
            // GetFileAttributesEx is tried first, and the FindFirstFile lookup below is the
            // fallback when it fails.
            if (WinApi.GetFileAttributesEx(path, WinApi.GET_FILEEX_INFO_LEVELS.GetFileExInfoStandard, out info))
            {
                if (item != null)
                {
                    item._attributes = info.dwFileAttributes;
                    item._creationTimeUTC = WinApi.DateFromFileTime(info.ftCreationTime);
                    item._lastAccessTimeUTC = WinApi.DateFromFileTime(info.ftLastAccessTime);
                    item._lastWriteTimeUTC = WinApi.DateFromFileTime(info.ftLastWriteTime);
                    // The 64-bit size joins the two 32-bit halves: high 1 and low 5 give
                    // 4,294,967,301 bytes.
                    item._size = ((ulong)info.nFileSizeHigh << 32) | info.nFileSizeLow;
                }
                exists = true;
            }
            else
            {
                // Same trailing-separator removal as in IsDirectory, needed only for the find
                // lookup.
                path = path.TrimEnd(Path.DirectorySeparatorChar);

                IntPtr invalidHandle = SambaPath.INVALID_HANDLE_VALUE;
                try
                {
                    WinApi.WIN32_FIND_DATA info2;
                    invalidHandle = WinApi.FindFirstFile(path, out info2);
                    if (SambaPath.INVALID_HANDLE_VALUE != invalidHandle)
                    {
                        if (item != null)
                        {
                            item._attributes = info2.dwFileAttributes;
                            item._creationTimeUTC = WinApi.DateFromFileTime(info2.ftCreationTime);
                            item._lastAccessTimeUTC = WinApi.DateFromFileTime(info2.ftLastAccessTime);
                            item._lastWriteTimeUTC = WinApi.DateFromFileTime(info2.ftLastWriteTime);
                            item._size = ((ulong)info2.nFileSizeHigh << 32) | info2.nFileSizeLow;
                        }
                        exists = true;
                    }
                    else
                    {
                        Console.WriteLine(Marshal.GetLastWin32Error());
                    }

                }
                finally
                {
                    if (SambaPath.INVALID_HANDLE_VALUE != invalidHandle)
                    {
                        WinApi.FindClose(invalidHandle);
                        invalidHandle = SambaPath.INVALID_HANDLE_VALUE;
                    }
                }
            }

            return exists;
        }
    }
}

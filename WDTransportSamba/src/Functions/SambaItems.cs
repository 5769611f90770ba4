/*
 * Enumerates a folder's direct entries with the Win32 FindFirstFile/FindNextFile search and wraps
 * each matching entry as a SambaFolder or SambaFile built from its find data. MoveNext opens the
 * search on its first call and advances it after that. It skips the . and .. entries, names that
 * fail the Pattern check, and kinds excluded by FilterBy. Reset and Dispose close the search
 * handle, so the next MoveNext starts over.
 */
using System;

using System.IO;

using WDTransport;
using WDTransport.Functions;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using WDTransportSamba.Win32Api;

namespace WDTransportSamba.Functions
{
    using Win32 = WDTransportSamba.Win32Api.WinApi;

    ///<summary>The enumeration of items. Used to return folders or files.</summary>
    public class SambaItems : BaseItems
    {
        /// <summary>
        /// Holds the open search handle, or INVALID_HANDLE_VALUE when no search is running;
        /// MoveNext uses this to decide between starting and continuing the search.
        /// </summary>
        protected IntPtr hFind { get; set; }
        protected string Enumerate { get; set; }

        /// <summary>Create the a local session related item.</summary>
        /// <param name="folder">The session folder to enumerate.</param>
        /// <param name="by">Items to enumerate.</param>
        public SambaItems(IFolder folder, FilterBy by = FilterBy.FOLDERS | FilterBy.FILES, string find = "*")
            : base()
        {
            base.Init(folder, by, find);

            hFind = Win32.INVALID_HANDLE_VALUE;
            // Every entry is requested here, and filtering happens per entry through Pattern. For
            // example, a folder FullName of X:\dir\ gives X:\dir\*, which relies on folder paths
            // ending in a separator.
            Enumerate = String.Format(@"{0}*", folder.FullName);
        }

        ~SambaItems()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {
                    Item = null;
                }

                // The handle is closed on both paths, including finalization, because it is an
                // unmanaged resource that the garbage collector will not release.
                if (Win32.INVALID_HANDLE_VALUE != hFind)
                {
                    Win32.FindClose(hFind);
                    hFind = Win32.INVALID_HANDLE_VALUE;
                }
            }

            Disposed = true;

            return;
        }

        /// <summary>
        /// The name-only factories are refused; entries are built only through the overloads that
        /// take find data.
        /// </summary>
        protected override IItem CreateFolderItem(string name)
        {
            throw new NotSupportedException();
        }

        protected override IItem CreateFileItem(string name, ulong size)
        {
            throw new NotSupportedException();
        }

        protected IItem CreateFolderItem(string name, Win32.WIN32_FIND_DATA data)
        {
            return (new SambaFolder(this.Folder, data));
        }

        protected IItem CreateFileItem(string name, Win32.WIN32_FIND_DATA data)
        {
            return (new SambaFile(this.Folder, data));
        }

        private bool MatchFilter(ref Win32.WIN32_FIND_DATA findData)
        {
            // Cleared first so that any false return leaves Item null.
            base.Item = null;

            if (findData.cFileName.Equals(".") || findData.cFileName.Equals(".."))
                return (false);

            // The Directory attribute bit alone decides whether an entry is a folder or a file.
            bool isFolder = (0 != (findData.dwFileAttributes & ItemAttributes.Directory));

            if (Pattern.IsMatch(findData.cFileName))
            {
                if (isFolder)
                {
                    if ((FilterBy & FilterBy.FOLDERS) == FilterBy.FOLDERS)
                    {
                        base.Item = this.CreateFolderItem(findData.cFileName, findData);
                        return (true);
                    }
                }
                else
                {
                    if ((FilterBy & FilterBy.FILES) == FilterBy.FILES)
                    {
                        base.Item = this.CreateFileItem(findData.cFileName, findData);
                        return (true);
                    }
                }
            }

            return (false);
        }

        public override bool MoveNext()
        {
            bool foundItem = false;
            int lastError = 0;
            
            Win32.WIN32_FIND_DATA findData;
            // The first call after construction or Reset opens the search, and the first entry
            // arrives together with the handle.
            if (Win32.INVALID_HANDLE_VALUE == hFind)
            {
                
                hFind = Win32.FindFirstFile(Enumerate, out findData);

                if (Win32.INVALID_HANDLE_VALUE == hFind)
                {
                    lastError = Marshal.GetLastWin32Error();
                    return (false);
                }
            }
            else if (!Win32.FindNextFile(hFind, out findData))
            {
                lastError = Marshal.GetLastWin32Error();
                return (false);
            }

            // 18 (0x12) is ERROR_NO_MORE_FILES. This can happen on an empty volume, or it hit the end.
            if (18 != lastError)
            {
                // Keeps pulling entries until one passes MatchFilter. When the search runs out,
                // false is returned and the handle stays open until Reset or Dispose.
                while (!(foundItem = this.MatchFilter(ref findData)))
                {
                    if (!Win32.FindNextFile(hFind, out findData))
                    {
                        lastError = Marshal.GetLastWin32Error();
                        return (false);
                    }
                }
            }

            // True only when a filtered entry was found and stored in Item.
            return ((foundItem && (null != Item)));
        }

        public override void Reset()
        {
            // Closing the handle makes the next MoveNext restart from the first entry.
            if (Win32.INVALID_HANDLE_VALUE != hFind)
            {
                Win32.FindClose(hFind);
                hFind = Win32.INVALID_HANDLE_VALUE;
            }

            Item = null;

            return;
        }
    }
}

using System;

using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

using System.Security.AccessControl;

using WDTransport;
using WDTransport.Factories;
using WDTransport.Functions;
using System.Threading.Tasks;
using WDTransportSamba.Win32Api;
using System.Threading;

namespace WDTransportSamba.Functions
{
    using Win32 = WDTransportSamba.Win32Api.WinApi;

    ///<summary>Class used to manage a folders and items in a folder.</summary>
    public class SambaFolder : SambaItem, IFolder2
    {
        /// <summary>Create a "concrete" sambaFolder Item. This only verifies the information provide, 
        /// it does not verify if the sambaFolder exists locally.</summary>
        /// <param name="parent">SambaFolder that corresponds to the Parent folder.</param>
        /// <param name="data">Find data of the folder.</param>
        internal SambaFolder(IFolder parent, Win32.WIN32_FIND_DATA data)
        {
            // The folder constructors reject a missing parent for the same reason as the file
            // constructors.
            if (parent == null)
                throw new NullReferenceException("IFolder parent cannot be null.");

            this.Session = parent.Session;
            // Combine is given '\\' as the separator, so paths use backslashes.
            this.TransportPath = PathHelper.Combine(parent.TransportPath, data.cFileName, '\\');

            // All folders must end with a directory separator.
            if (!(this.TransportPath.EndsWith(Path.DirectorySeparatorChar.ToString()) || (this.TransportPath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))))
                this.TransportPath = this.TransportPath + Path.DirectorySeparatorChar;

            this.FullName = this.PathHelper.GetAbsolutePath(this.TransportPath);
            this.Name = this.PathHelper.GetFileName(this.TransportPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // TransportName is the name with a trailing separator, the form used for folders.
            this.TransportName = this.Name + Path.DirectorySeparatorChar;

            // Copy the attributes.
            _attributes = data.dwFileAttributes;
            _creationTimeUTC = Win32.DateFromFileTime(data.ftCreationTime);
            _lastAccessTimeUTC = Win32.DateFromFileTime(data.ftLastAccessTime);
            _lastWriteTimeUTC = Win32.DateFromFileTime(data.ftLastWriteTime);
        }

        /// <summary>Create a "concrete" sambaFolder Item. This only verifies the information provide, 
        /// it does not verify if the sambaFolder exists locally.</summary>
        /// <param name="path">path to add to parent to get this folder.</param>
        /// <param name="parent">SambaFolder that corresponds to the Parent folder.</param>
        internal SambaFolder(string path, IFolder parent)
        {
            if (parent == null)
                throw new NullReferenceException("IFolder parent cannot be null.");
            if (path == null)
                throw new NullReferenceException("path cannot be null.");
            if (String.IsNullOrEmpty(path))
                throw new NullReferenceException("path not specified.");
            // Only a backslash counts here. A path ending in '/' gets another separator added.
            if (!path.EndsWith(@"\"))
                path = path + Path.DirectorySeparatorChar;

            this.Session = parent.Session;
            // Catch the case that the path is within the object.
            if (PathHelper.IsRooted(path))
                this.TransportPath = path;
            else
                this.TransportPath = PathHelper.Combine(parent.TransportPath, path, '\\');

            this.FullName = this.PathHelper.GetAbsolutePath(this.TransportPath);
            this.Name = this.PathHelper.GetFileName(this.TransportPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            this.TransportName = this.Name + Path.DirectorySeparatorChar;
        }

        /// <summary>Create a "concrete" sambaFolder Item. This only verifies the information provide, 
        /// it does not verify if the sambaFolder exists locally.</summary>
        /// <param name="path">rooted path of this folder.</param>
        /// <param name="session">Session the folder belongs to.</param>
        internal SambaFolder(string path, ISession session)
        {
            if (session == null)
                throw new NullReferenceException("ISession session cannot be null.");

            this.Session = session;
            // Catch the case that the path is within the object.
            if (!PathHelper.IsRooted(path))
                throw new FileNotFoundException(path);
            else
                this.TransportPath = path;

            this.FullName = this.PathHelper.GetAbsolutePath(this.TransportPath);
            this.Name = this.PathHelper.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            this.TransportName = this.Name + Path.DirectorySeparatorChar;
        }

        // Helper variable to get the LocalSession
        internal SambaSession LocalSession
        {
            get { return (this.Session as SambaSession); }
        }

        /// <summary>Create the folder this item refers to.</summary>
        public void Create()
        {
            // An existing folder is no error (ERROR_ALREADY_EXISTS, 183); any other failure is.
            if (!Win32.CreateDirectory(this.FullName, IntPtr.Zero) && Marshal.GetLastWin32Error() != 183)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        #region IItem Methods and Properties

        /// <summary>Delete the item.</summary>
        public override void Delete()
        {
            // remove any subitems first.
            foreach (IItem i in Items())
            {
                if (i is IFolder)
                    ((IFolder)i).Delete();
                else if (i is IFile)
                    ((IFile)i).Delete();
            }

            // An error partway through the children leaves the folder partly emptied.
            if (!Win32.RemoveDirectory(this.FullName))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        /// <summary>Move the item.</summary>
        /// <param name="path">New path wanted.</param>
        /// <param name="overwrite">Overwrite the file if one is at the end of the destination path.</param>
        /// <param name="modifiedTimeUTC">Last write time to set before moving, if given.</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = default(DateTime?))
        {
            // The same move rules apply here as for files, and the destination is always replaced
            // once the check passes.
            if (!overwrite && (PathHelper is SambaPath) && ((SambaPath)PathHelper).GetExists(PathHelper.GetAbsolutePath(path), null))
            {
                // HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS)
                ThrowAlreadyExistsException();
            }

            if (modifiedTimeUTC.HasValue)
                this.LastWriteTimeUTC = modifiedTimeUTC.Value;


            // Across volumes, a directory move with COPY_ALLOWED fails, because Windows copies
            // only files this way.
            if (!Win32.MoveFileEx(this.FullName, PathHelper.GetAbsolutePath(path), Win32.MoveFileFlags.MOVEFILE_REPLACE_EXISTING | Win32.MoveFileFlags.MOVEFILE_COPY_ALLOWED | Win32.MoveFileFlags.MOVEFILE_WRITE_THROUGH))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        #endregion

        #region IFolder Methods

        /// <summary>File this Item.</summary>
        /// <param name="name">Name of the file.</param>
        /// <returns>A concrete IFile.</returns>
        public IFile File(string name)
        {
            return (new SambaFile(name, this));
        }

        /// <summary>Folder this Item.</summary>
        /// <param name="name">Name of the folder.</param>
        /// <returns>A concrete IFolder.</returns>
        public IFolder Folder(string name)
        {
            return (new SambaFolder(name, this));
        }

        /// <summary>Items within this Item.</summary>
        /// <param name="by">What to enumerate.</param>
        /// <param name="find">The string to use, with wild cards, to filter the results.</param>
        /// <returns>A concrete IItems.</returns>
        public IItems<IItem> Items(FilterBy by = FilterBy.FOLDERS | FilterBy.FILES, string find = "*")
        {
            return (new SambaItems(this, by, find));
        }

        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.FOLDERS | FilterBy.FILES, string find = "*")
        {
            // The token only stops the task from starting. Enumeration itself runs lazily when the
            // result is iterated.
            return (Task.Factory.StartNew(() => { return (this.Items(by, find)); }, cancellationToken));
        }
        #endregion

        #region IFolder2 Methods

        public bool CursorSupported
        {
            get { return (false); }
        }

        public IItems2<IItem> ItemsFromCursor(string cursor = null, FilterBy by = FilterBy.FOLDERS | FilterBy.FILES, string find = "*")
        {
            // CursorSupported is false, so the cursor is only stored on the enumerator.
            return (new SambaItems2(this, by, find) { Cursor = cursor });
        }
        #endregion
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using Microsoft.Win32.SafeHandles;

using WDTransport;
using WDTransport.Functions;
using WDTransportSamba.Win32Api;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using System.Security.AccessControl;

namespace WDTransportSamba.Functions
{
    using Win32 = WDTransportSamba.Win32Api.WinApi;

    ///<summary>Class used to manage the situation upon the local filesystem.</summary>
    public class SambaFile : SambaItem, IFile
    {
        /// <summary>Create a "concrete" sambaFile Item. This only verifies the information provide, 
        /// it does not verify if the sambaFolder exists locally.</summary>
        /// <param name="parent">SambaFolder that corresponds to the Parent folder.</param>
        /// <param name="data">Find data of the file.</param>
        internal SambaFile(IFolder parent, Win32.WIN32_FIND_DATA data)
        {
            // Both constructors reject a missing parent, because the session and the base path
            // come from it.
            if (parent == null) 
                throw new NullReferenceException("IFolder parent cannot be null.");

            this.Session = parent.Session;
            this.TransportPath = PathHelper.Combine(parent.TransportPath, data.cFileName, '\\');
            this.FullName = this.PathHelper.GetAbsolutePath(this.TransportPath);
            // Separators are trimmed so GetFileName returns the last segment and not an empty
            // string.
            this.Name = this.PathHelper.GetFileName(this.TransportPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            // Copy the attributes.
            _attributes = data.dwFileAttributes;
            _creationTimeUTC = Win32.DateFromFileTime(data.ftCreationTime);
            _lastAccessTimeUTC = Win32.DateFromFileTime(data.ftLastAccessTime);
            _lastWriteTimeUTC = Win32.DateFromFileTime(data.ftLastWriteTime);
            // The 64-bit size is built from the two halves. For example, high 1 and low 0 gives
            // 4294967296.
            _size = (ulong)(((long)data.nFileSizeHigh << 32) | data.nFileSizeLow);
        }

        /// <summary>Create a "concrete" sambaFile Item. This only verifies the information provide, 
        /// it does not verify if the sambaFolder exists locally.</summary>
        /// <param name="path">path to add to folder which points to the file.</param>
        /// <param name="parent">SambaFolder that corresponds to the Parent folder.</param>
        internal SambaFile(string path, IFolder parent)
        {
            if (parent == null) 
                throw new NullReferenceException("IFolder parent cannot be null.");
            if (path == null) 
                throw new NullReferenceException("path cannot be null.");
            // An empty path is rejected as well, since combining it would point at the parent
            // folder.
            if (String.IsNullOrEmpty(path)) 
                throw new NullReferenceException("path not specified.");

            this.Session = parent.Session;
            // Catch the case that the path is within the object.
            if (PathHelper.IsRooted(path))
                this.TransportPath = path;
            else
                this.TransportPath = PathHelper.Combine(parent.TransportPath, path, '\\');

            this.FullName = this.PathHelper.GetAbsolutePath(this.TransportPath);
            this.Name = this.PathHelper.GetFileName(this.TransportPath);
        }

        // Helper variable to get the LocalSession
        internal SambaSession LocalSession
        {
            get { return (this.Session as SambaSession); }
        }

        public string Extension
        {
            get { return (this.PathHelper.GetFileExtension(this.Name)); }
        }

        #region IItem Methods and Properties

        /// <summary>Delete the item.</summary>
        public override void Delete()
        {
            if (!Win32.DeleteFile(this.FullName))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        /// <summary>Move the item.</summary>
        /// <param name="path">New path wanted.</param>
        /// <param name="overwrite">Overwrite the file if one is at the end of the destination path.</param>
        /// <param name="modifiedTimeUTC">Last write time to set before moving, if given.</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = default(DateTime?))
        {
            // The check runs only when overwriting is refused. The destination is tested with a
            // null item, so no cache is filled.
            if (!overwrite && (PathHelper is SambaPath) && ((SambaPath)PathHelper).GetExists(PathHelper.GetAbsolutePath(path), null))
            {
                // HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS)
                ThrowAlreadyExistsException();
            }

            // The time is stamped before the move, so it travels with the file even if the move
            // copies across volumes.
            if (modifiedTimeUTC.HasValue)
                this.LastWriteTimeUTC = modifiedTimeUTC.Value;


            // REPLACE_EXISTING is always set, and the earlier check is the only place overwrite is
            // enforced. COPY_ALLOWED lets the move work across volumes, and WRITE_THROUGH returns
            // only after the data is flushed.
            if (!Win32.MoveFileEx(this.FullName, PathHelper.GetAbsolutePath(path), Win32.MoveFileFlags.MOVEFILE_REPLACE_EXISTING| Win32.MoveFileFlags.MOVEFILE_COPY_ALLOWED | Win32.MoveFileFlags.MOVEFILE_WRITE_THROUGH))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        #endregion

        #region IFile Methods

        public void Copy(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = default(FileCopyProgressDelegate<IItem, ulong, ulong>))
        {
            // The source stream is disposed after the copy, whether the copy succeeds or fails.
            using (IStream stream = source.OpenRead())
                Copy(source, stream, cancellationToken, overwrite, notify);
        }

        public void Copy(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = default(FileCopyProgressDelegate<IItem, ulong, ulong>))
        {
            bool wrote = false;
            try
            {
                // notifyItem.Size presizes the new file when it is overwritten.
                using (IStream stream = this.OpenWrite(notifyItem.Size, overwrite))
                {
                    // This is set only once the destination opened, so a failed open never deletes
                    // a file that already existed.
                    wrote = true;
                    CopyProgressDelegate<ulong, ulong> n = null;
                    if (notify != null)
                    {
                        if (n == null)
                            n = (ulong copied, ulong total) => { notify(notifyItem, copied, total); };
                    }
                    stream.Write(sourceStream, cancellationToken, n, null);
                }
            }
            catch 
            {
                // A partly written destination is removed before the error is rethrown. A failure
                // in Delete replaces the original exception.
                if (wrote)
                    Delete();

                throw;
            }
        }

        public Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = default(FileCopyProgressDelegate<IItem, ulong, ulong>))
        {
            // The token only stops a task that has not started yet. Once the copy is running,
            // cancellation is up to stream.Write.
            return (Task.Factory.StartNew(() => Copy(source, cancellationToken, overwrite, notify), cancellationToken));
        }

        public Task CopyAsync(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = default(FileCopyProgressDelegate<IItem, ulong, ulong>))
        {
            return (Task.Factory.StartNew(() => Copy(notifyItem, sourceStream, cancellationToken, overwrite, notify), cancellationToken));
        }

        public IStream OpenRead()
        {
            Win32.FileAttributes additional = Win32.FileAttributes.Normal | Win32.FileAttributes.SequentialScan;

            // BackupSemantics is needed for access under backup privileges, and is added only for
            // SambaSession.
            if (this.Session is SambaSession)
                additional |= Win32.FileAttributes.BackupSemantics;

            return (SambaStream.Open(this, FileMode.Open, Win32.FileAccess.Read, FileShare.ReadWrite, additional));
        }

        // This will create the stream and copy the attributes from this object. 
        // This can be overridden to create a specific stream type.
        protected virtual IStream OpenWrite(ulong size, bool overwrite = false)
        {
            Win32.FileAttributes additional = Win32.FileAttributes.Normal | Win32.FileAttributes.SequentialScan;
            if (this.Session is SambaSession)
                additional |= Win32.FileAttributes.BackupSemantics;

            // Write file with the default permissions if just to write the stream. Without
            // overwrite an existing file is refused and left as it is.
            if (overwrite)
                return (SambaStream.CreateNew(this, Win32.FileAccess.ReadWrite, FileShare.ReadWrite, additional, size));
            else
                return (SambaStream.OpenReadWrite(this, FileMode.CreateNew, FileShare.ReadWrite, additional));
        }

        public IStream OpenWrite(bool overwrite = false)
        {
            return (OpenWrite(0, overwrite));
        }

        #endregion
    }
}

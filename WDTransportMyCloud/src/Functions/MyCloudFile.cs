using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WDTransport;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransport.Helpers;
using WDTransportMyCloud.Factories;

namespace WDTransportMyCloud.Functions
{
    /// <summary>
    /// Represents MyCloud file
    /// </summary>
    public class MyCloudFile : MyCloudItem, IFile
    {
        /// <summary>
        /// Creates new instance of MyCloud file
        /// </summary>
        /// <param name="parent">Parent folder</param>
        /// <param name="name">File's name</param>
        /// <exception cref="NullReferenceException">IFolder parent cannot be null. File name cannot be null or empty string.</exception>
        public MyCloudFile(IFolder parent, string name)
        {
            if (parent == null)
            {
                throw new NullReferenceException("IFolder parent cannot be null.");
            }
            // Null and empty names are both rejected with NullReferenceException rather than an
            // argument exception, so callers must catch that type.
            if (name == null)
            {
                throw new NullReferenceException("File name cannot be null.");
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new NullReferenceException("File name not specified.");
            }
            // Session must be set before the delegate lookups below, because MyCloudSession is
            // just Session cast to MyCloudSession.
            Session = parent.Session;

            // FullName joins the parent and the name with '\'. TransportPath stays in MyCloud
            // form, and each channel gets its own translation through MyCloudPath.
            this.FullName = PathHelper.Combine(parent.FullName, name, '\\');
            this.TransportPath = this.FullName;
            this.Name = PathHelper.GetFileName(this.FullName);


            // A delegate is bound only for the channels whose session exists. The parent's session
            // must be a MyCloudSession: otherwise the cast gives null and this line throws.
            if (MyCloudSession.OrionSession != null)
                OrionDelegate = MyCloudSession.OrionSession.Folder.File(MyCloudPath.ToOrionPath(this.TransportPath));

            if (MyCloudSession.SambaSession != null)
                SambaDelegate = MyCloudSession.SambaSession.Folder.File(MyCloudPath.ToSambaPath(this.TransportPath));

            if (MyCloudSession.WebDAVSession != null)
                WebDAVDelegate = MyCloudSession.WebDAVSession.Folder.File(MyCloudPath.ToWebDAVPath(this.TransportPath));
        }

        /// <summary>
        /// Wraps a file already obtained from the Orion channel. Its path is converted back to
        /// MyCloud form, and the given object is reused as the Orion delegate. file must not be
        /// null because it is read without a check.
        /// </summary>
        public MyCloudFile(IFolder parent, IFile file)
        {
            if (parent == null)
            {
                throw new NullReferenceException("IFolder parent cannot be null.");
            }

            Session = parent.Session;
            this.FullName = MyCloudPath.ToMyCloudPath(file.TransportPath);
            this.TransportPath = this.FullName;
            this.Name = PathHelper.GetFileName(this.FullName);

            // The given object is kept only while an Orion session exists. Otherwise the Orion
            // delegate stays null.
            if (MyCloudSession.OrionSession != null)
                OrionDelegate = file;

            if (MyCloudSession.SambaSession != null)
                SambaDelegate = MyCloudSession.SambaSession.Folder.File(MyCloudPath.ToSambaPath(this.TransportPath));

            if (MyCloudSession.WebDAVSession != null)
                WebDAVDelegate = MyCloudSession.WebDAVSession.Folder.File(MyCloudPath.ToWebDAVPath(this.TransportPath));
        }

        /// <summary>
        /// Creates new instance of MyCloud file. On GetRoot perspective.
        /// </summary>
        /// <param name="session">Current session</param>
        /// <param name="path">File's path</param>
        /// <exception cref="NullReferenceException">ISession session cannot be null. File name cannot be null or empty string.</exception>
        public MyCloudFile(ISession session, string path, string orionTransportPath)
        {
            // path is relative to session.BasePath. orionTransportPath is passed to the Orion
            // lookup unchanged, so the caller must supply it already in Orion form.
            if (session == null)
            {
                throw new NullReferenceException("ISession session cannot be null.");
            }
            Session = session;
            if (path == null)
            {
                throw new NullReferenceException("File name cannot be null.");
            }
            if (string.IsNullOrEmpty(path))
            {
                throw new NullReferenceException("File name not specified.");
            }
            this.Session = session;
            this.FullName = PathHelper.Combine(session.BasePath, path, '\\');
            this.TransportPath = this.FullName;
            // Trailing separators are trimmed first, so a path ending in a separator still gives
            // its last segment as Name instead of an empty string.
            this.Name = PathHelper.GetFileName(this.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            if (MyCloudSession.OrionSession != null)
                OrionDelegate = MyCloudSession.OrionSession.Folder.File(orionTransportPath);

            if (MyCloudSession.SambaSession != null)
                SambaDelegate = MyCloudSession.SambaSession.Folder.File(MyCloudPath.ToSambaPath(this.TransportPath));

            if (MyCloudSession.WebDAVSession != null)
                WebDAVDelegate = MyCloudSession.WebDAVSession.Folder.File(MyCloudPath.ToWebDAVPath(this.TransportPath));
        }

        #region Delegate

        private IFile _orionDelegate;

        /// <summary>
        /// Created on first read from TransportPath when an Orion session exists. A cleared
        /// delegate is therefore built again on the next read.
        /// </summary>
        private IFile OrionDelegate
        {
            get
            {
                if (this._orionDelegate == null && MyCloudSession.OrionSession != null)
                {
                    this._orionDelegate = MyCloudSession.OrionSession.Folder.File(MyCloudPath.ToOrionPath(this.TransportPath));
                }
                return this._orionDelegate;
            }
            set
            {
                this._orionDelegate = value;
            }
        }

        /// <summary>
        /// Unlike the Orion and Samba delegates, this one is never recreated. It stays null if no
        /// WebDAV session existed at construction or after Dispose.
        /// </summary>
        private IFile WebDAVDelegate;

        private IFile _sambaDelegate;

        private IFile SambaDelegate
        {
            get
            {
                if (this._sambaDelegate == null && MyCloudSession.SambaSession != null)
                {
                    this._sambaDelegate = MyCloudSession.SambaSession.Folder.File(MyCloudPath.ToSambaPath(this.TransportPath));
                }
                return this._sambaDelegate;
            }
            set
            {
                this._sambaDelegate = value;
            }
        }
        #endregion
        /// <summary>
        /// This is null when Session is not a MyCloudSession.
        /// </summary>
        private MyCloudSession MyCloudSession
        {
            get
            {
                return this.Session as MyCloudSession;
            }
        }

        /// <summary>
        /// Returns True if the item exists
        /// False if not
        /// </summary>
        public override bool Exists
        {
            get
            {
                // Metadata reads prefer Samba and fall back to Orion. WebDAV is never used for
                // them. With neither session present, OrionDelegate is null and this throws.
                if (SambaDelegate != null) return SambaDelegate.Exists;
                else
                    return OrionDelegate.Exists;
            }
            set
            {
                // Writes always go to Orion, even when reads come from Samba.
                OrionDelegate.Exists = value;
            }
        }

        /// <summary>
        /// Returns True if the item is blacklisted.
        /// </summary>
        public override bool IsBlacklisted
        {
            get
            {
                // Only the Orion channel reports blacklisting, so this needs an Orion session.
                return OrionDelegate.IsBlacklisted;
            }
        }
        /// <summary>
        /// IPath helper interface. 
        /// Must be implemented in WDTransport module and working with file system paths (Local or UPnP)
        /// </summary>
        public override IPath PathHelper
        {
            get
            {
                return this.Session.PathHelper;
            }
        }

        /// <summary>
        /// Gets or sets the access control for an entry.
        /// Note: Please use converter from IAccessControlHelper, when there is need to convert specific OS AccessControl made by
        /// client to platform independent array of bytes.
        /// </summary>
        public override byte[] AccessControl
        {
            get
            {
                if (SambaDelegate != null) return SambaDelegate.AccessControl;
                else
                    return OrionDelegate.AccessControl;
            }
            set
            {
                if (SambaDelegate != null) SambaDelegate.AccessControl = value; else OrionDelegate.AccessControl = value;
            }
        }

        /// <summary>
        /// Returns filesystem entries size, expressed as the byte array size
        /// </summary>
        public override ulong Size
        {
            get
            {
                if (SambaDelegate != null) return SambaDelegate.Size;
                else
                    return OrionDelegate.Size;
            }
            set
            {
                if (SambaDelegate != null) SambaDelegate.Size = value; else OrionDelegate.Size = value;
            }
        }

        /// <summary>
        /// Returns the file's attributes.
        /// </summary>
        /// <returns>ItemAttributes enumeration value</returns>
        public override ItemAttributes Attributes
        {
            get
            {
                if (SambaDelegate != null) return SambaDelegate.Attributes;
                else
                    return OrionDelegate.Attributes;
            }
            set
            {
                if (SambaDelegate != null) SambaDelegate.Attributes = value; else OrionDelegate.Attributes = value;
            }
        }

        /// <summary>
        /// Returns filesystem entries creation date and time, expressed as the UTC time.
        /// </summary>
        public override DateTime CreationTimeUTC
        {
            get
            {
                if (SambaDelegate != null) return SambaDelegate.CreationTimeUTC;
                else
                    return OrionDelegate.CreationTimeUTC;
            }
            set
            {
                if (SambaDelegate != null) SambaDelegate.CreationTimeUTC = value; else OrionDelegate.CreationTimeUTC = value;
            }
        }

        /// <summary>
        /// Gets or sets the date and time that the last access on the entry.
        /// </summary>
        public override DateTime LastAccessTimeUTC
        {
            get
            {
                if (SambaDelegate != null) return SambaDelegate.LastAccessTimeUTC;
                else
                    return OrionDelegate.LastAccessTimeUTC;
            }
            set
            {
                if (SambaDelegate != null) SambaDelegate.LastAccessTimeUTC = value; else OrionDelegate.LastAccessTimeUTC = value;
            }
        }

        /// <summary>
        /// Gets or sets the date and time when the entry item was last modified.
        /// </summary>
        public override DateTime LastWriteTimeUTC
        {
            get
            {
                if (SambaDelegate != null) return SambaDelegate.LastWriteTimeUTC;
                else
                    return OrionDelegate.LastWriteTimeUTC;
            }
            set
            {
                if (SambaDelegate != null) SambaDelegate.LastWriteTimeUTC = value; else OrionDelegate.LastWriteTimeUTC = value;
            }
        }

        /// <summary>
        /// Deletes an item
        /// </summary>
        public override void Delete()
        {
            if (SambaDelegate != null) SambaDelegate.Delete(); else OrionDelegate.Delete();
        }

        /// <summary>
        ///  Moves a specified file to a new location, providing the option to specify a new file name.
        /// </summary>
        /// <param name="path">Path to be moved</param>
        /// <param name="overwrite">Bool flag to overwrite if file already exists</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            // path is given in MyCloud form and is translated into the syntax of whichever channel
            // performs the move.
            if (SambaDelegate != null) SambaDelegate.Move(MyCloudPath.ToSambaPath(path), overwrite, modifiedTimeUTC); else OrionDelegate.Move(MyCloudPath.ToOrionPath(path), overwrite, modifiedTimeUTC);
        }

        /// <summary>
        /// Get file's Extension
        /// </summary>
        public string Extension
        {
            get
            {
                if (SambaDelegate != null) return SambaDelegate.Extension; else return OrionDelegate.Extension;
            }
        }

        /// <summary>
        /// Opens a file for writing.
        /// </summary>
        /// <param name="overwrite">Indicates if file to be opened for writing must be overwritten or not</param>
        /// <returns>Stream</returns>
        public IStream OpenWrite(bool overwrite = false)
        {
            // Stream and copy operations try Samba first, then WebDAV, then Orion. Metadata and
            // Delete skip WebDAV.
            if (SambaDelegate != null)
                return SambaDelegate.OpenWrite(overwrite);
            else
            if (WebDAVDelegate != null)
                return WebDAVDelegate.OpenWrite(overwrite);
            else
                return OrionDelegate.OpenWrite(overwrite);
        }

        /// <summary>
        /// Opens source Stream for reading
        /// </summary>
        /// <returns></returns>
        public IStream OpenRead()
        {
            if (SambaDelegate != null)
                return SambaDelegate.OpenRead();
            else
            if (WebDAVDelegate != null)
                return WebDAVDelegate.OpenRead();
            else
                return OrionDelegate.OpenRead();
        }

        /// <summary>
        /// Copy file FROM stream source TO live file path
        /// </summary>
        /// <param name="notifyItem">Specified the original item to be copied.</param>
        /// <param name="sourceStream">Specified the stream of the source item.</param>
        /// <param name="overwrite">Indicate overwriting the original item or not.</param>
        /// <param name="notify">Callback for notifying the progress of copying file progress.</param>
        public void Copy(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            if (SambaDelegate != null)
                SambaDelegate.Copy(notifyItem, sourceStream, cancellationToken, overwrite, notify);
            else
            if (WebDAVDelegate != null)
                WebDAVDelegate.Copy(notifyItem, sourceStream, cancellationToken, overwrite, notify);
            else
                OrionDelegate.Copy(notifyItem, sourceStream, cancellationToken, overwrite, notify);
        }

        /// <summary>
        /// Uses the same channel order as Copy and returns the channel's task unchanged.
        /// </summary>
        public Task CopyAsync(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            if (SambaDelegate != null)
                return SambaDelegate.CopyAsync(notifyItem, sourceStream, cancellationToken, overwrite, notify);
            else
            if (WebDAVDelegate != null)
                return WebDAVDelegate.CopyAsync(notifyItem, sourceStream, cancellationToken, overwrite, notify);
            else
                return OrionDelegate.CopyAsync(notifyItem, sourceStream, cancellationToken, overwrite, notify);
        }

        /// <summary>
        /// Copy file FROM IFile source TO live file path
        /// </summary>
        /// <param name="source">Specified the original IFile to be copied.</param>
        /// <param name="overwrite">Indicate overwriting the original item or not.</param>
        /// <param name="notify">Callback for notifying the progress of copying file progress.</param>
        public void Copy(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            if (SambaDelegate != null)
                SambaDelegate.Copy(source, cancellationToken, overwrite, notify);
            else
            if (WebDAVDelegate != null)
                WebDAVDelegate.Copy(source, cancellationToken, overwrite, notify);
            else
                OrionDelegate.Copy(source, cancellationToken, overwrite, notify);
        }

        public Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            if (SambaDelegate != null)
                return SambaDelegate.CopyAsync(source, cancellationToken, overwrite, notify);
            else
            if (WebDAVDelegate != null)
                return WebDAVDelegate.CopyAsync(source, cancellationToken, overwrite, notify);
            else
                return OrionDelegate.CopyAsync(source, cancellationToken, overwrite, notify);

        }

        #region Disposable
        private bool IsDisposed
        {
            get;
            set;
        }
        /// <summary>
        /// Destructor
        /// </summary>
        ~MyCloudFile()
        {
            // false keeps the finalizer from touching the delegates, which are other managed
            // objects.
            Dispose(false);
        }
        /// <summary>
        /// Public Dispose implementation
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Dispose to be handled
        /// </summary>
        /// <param name="isDisposing"></param>
        protected virtual void Dispose(bool isDisposing)
        {
            // Repeated calls do nothing after the first.
            if (IsDisposed == false)
            {
                if (isDisposing == true)
                {
                    // The getters here are the lazy ones, so a delegate not yet created is built
                    // first when its session exists, and then disposed.
                    if (OrionDelegate != null)
                    {
                        OrionDelegate.Dispose();
                        OrionDelegate = null;
                    }
                    if (SambaDelegate != null)
                    {
                        SambaDelegate.Dispose();
                        SambaDelegate = null;
                    }
                    if (WebDAVDelegate != null)
                    {
                        WebDAVDelegate.Dispose();
                        WebDAVDelegate = null;
                    }
                }
                IsDisposed = true;
            }
        }
        #endregion
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WDTransport;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransportMyCloud.Factories;

namespace WDTransportMyCloud.Functions
{
    /// <summary>
    /// Represents MyCloud folder
    /// </summary>
    public class MyCloudFolder : MyCloudItem, IFolder2
    {
        /// <summary>
        /// Holds Name followed by the directory separator, set once in each constructor.
        /// </summary>
        private string _transportName;

        /// <summary>
        /// Creates new instance of MyCloud folder
        /// </summary>
        /// <param name="session">Current session</param>
        /// <param name="path">Folder's path</param>
        /// <exception cref="NullReferenceException">ISession session cannot be null.</exception>
        /// <exception cref="FileNotFoundException">Path is not rooted</exception>
        public MyCloudFolder(ISession session, string path, string orionTransportPath = null)
        {
            if (session == null)
            {
                throw new NullReferenceException("ISession session cannot be null.");
            }
            Session = session;
            if (string.IsNullOrEmpty(path) == false)
            {
                if (PathHelper.IsRooted(path) == false)
                {
                    throw new FileNotFoundException(path);
                }
            }
            // Folder paths always end in a separator. On Windows, "\Public\Photos" becomes
            // "\Public\Photos\".
            if (string.IsNullOrEmpty(path) == false)
            {
                if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) == false
                    && path.EndsWith(Path.AltDirectorySeparatorChar.ToString()) == false)
                {
                    path = path + Path.DirectorySeparatorChar;
                }
            }

            this.FullName = PathHelper.Combine(session.BasePath, path, '\\');
            this.TransportPath = this.FullName;
            // Trimming the separator keeps Name as "Photos" for "...\Photos\", and TransportName
            // then becomes "Photos\".
            this.Name = PathHelper.GetFileName(this.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _transportName = Name + Path.DirectorySeparatorChar;

            // A supplied Orion path is used as is. Otherwise it is derived from TransportPath.
            if (orionTransportPath == null)
                orionTransportPath = MyCloudPath.ToOrionPath(this.TransportPath);

            // The session must be a MyCloudSession. Otherwise the cast gives null and this line
            // throws.
            if (MyCloudSession.OrionSession != null)
                OrionDelegate = MyCloudSession.OrionSession.Folder.Folder(orionTransportPath);

            if (MyCloudSession.SambaSession != null)
                SambaDelegate = MyCloudSession.SambaSession.Folder.Folder(MyCloudPath.ToSambaPath(this.TransportPath));

            if (MyCloudSession.WebDAVSession != null)
                WebDAVDelegate = MyCloudSession.WebDAVSession.Folder.Folder(MyCloudPath.ToWebDAVPath(this.TransportPath));
        }

        /// <summary>
        /// Wraps a folder already obtained from the Orion channel. The path is converted back to
        /// MyCloud form, and the object is reused as the Orion delegate. folder must not be null.
        /// </summary>
        public MyCloudFolder(IFolder parent, IFolder folder)
        {
            if (parent == null)
            {
                throw new NullReferenceException("IFolder parent cannot be null.");
            }
            Session = parent.Session;
            this.FullName = MyCloudPath.ToMyCloudPath(folder.TransportPath);
            this.TransportPath = this.FullName;
            this.Name = PathHelper.GetFileName(this.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _transportName = Name + Path.DirectorySeparatorChar;

            if (MyCloudSession.OrionSession != null)
                OrionDelegate = folder;

            if (MyCloudSession.SambaSession != null)
                SambaDelegate = MyCloudSession.SambaSession.Folder.Folder(MyCloudPath.ToSambaPath(this.TransportPath));

            if (MyCloudSession.WebDAVSession != null)
                WebDAVDelegate = MyCloudSession.WebDAVSession.Folder.Folder(MyCloudPath.ToWebDAVPath(this.TransportPath));
        }

        /// <summary>
        /// Creates new instance of MyCloud folder
        /// </summary>
        /// <param name="ancestorFolder">Parent folder</param>
        /// <param name="path">Folder name</param>
        /// <exception cref="NullReferenceException">IFolder parent cannot be null. Path cannot be null or empty string.</exception>
        public MyCloudFolder(IFolder ancestorFolder, string path)
        {
            // path is relative to ancestorFolder. Null and empty are both rejected with
            // NullReferenceException, and the messages say "File name" even though this is a
            // folder.
            if (ancestorFolder == null)
            {
                throw new NullReferenceException("IFolder parent cannot be null.");
            }
            if (path == null)
            {
                throw new NullReferenceException("File name cannot be null.");
            }
            if (string.IsNullOrEmpty(path))
            {
                throw new NullReferenceException("File name not specified.");
            }
            Session = ancestorFolder.Session;
            // The Root setter discards this value. Root is still derived from TransportPath.
            Root = Session.Folder;
            if (string.IsNullOrEmpty(path) == false)
            {
                if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) == false
                    && path.EndsWith(Path.AltDirectorySeparatorChar.ToString()) == false)
                {
                    path = path + Path.DirectorySeparatorChar;
                }
            }
            // The trailing separator added above keeps FullName in folder form before it is split
            // into Name.
            this.FullName = PathHelper.Combine(ancestorFolder.FullName, path, '\\');
            this.TransportPath = this.FullName;
            this.Name = PathHelper.GetFileName(this.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            _transportName = Name + Path.DirectorySeparatorChar;

            if (MyCloudSession.OrionSession != null)
                OrionDelegate = MyCloudSession.OrionSession.Folder.Folder(MyCloudPath.ToOrionPath(this.TransportPath));

            if (MyCloudSession.SambaSession != null)
                SambaDelegate = MyCloudSession.SambaSession.Folder.Folder(MyCloudPath.ToSambaPath(this.TransportPath));

            if (MyCloudSession.WebDAVSession != null)
                WebDAVDelegate = MyCloudSession.WebDAVSession.Folder.Folder(MyCloudPath.ToWebDAVPath(this.TransportPath));
        }

        #region Delegate Class

        private IFolder _orionDelegate;

        /// <summary>
        /// Created on first read from TransportPath when an Orion session exists, including after
        /// Dispose has cleared it.
        /// </summary>
        private IFolder OrionDelegate
        {
            get
            {
                if (this._orionDelegate == null && MyCloudSession.OrionSession != null)
                {
                    this._orionDelegate = MyCloudSession.OrionSession.Folder.Folder(MyCloudPath.ToOrionPath(this.TransportPath));
                }
                return this._orionDelegate;
            }
            set
            {
                this._orionDelegate = value;
            }
        }

        /// <summary>
        /// Set only by the constructors and never recreated. It stays null without a WebDAV
        /// session.
        /// </summary>
        private IFolder WebDAVDelegate;

        private IFolder _sambaDelegate;

        private IFolder SambaDelegate
        {
            get
            {
                if (this._sambaDelegate == null && MyCloudSession.SambaSession != null)
                {
                    this._sambaDelegate = MyCloudSession.SambaSession.Folder.Folder(MyCloudPath.ToSambaPath(this.TransportPath));
                }
                return this._sambaDelegate;
            }
            set
            {
                this._sambaDelegate = value;
            }
        }
        #endregion

        private MyCloudSession MyCloudSession
        {
            get
            {
                return this.Session as MyCloudSession;
            }
        }

        /// <summary>
        /// Return Transport suffixed name
        /// </summary>
        public override string TransportName
        {
            get
            {
                return _transportName;
            }
        }

        /// <summary>
        /// Returns True if Session opened as ofsset cursor based implementation
        /// </summary>
        public bool CursorSupported
        {
            get
            {
                return true;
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
                // Reads prefer Samba and fall back to Orion. With neither session present,
                // OrionDelegate is null and this throws.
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
                // Only Orion reports blacklisting.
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
        /// client to platform independend array of bytes.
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
            // path is given in MyCloud form and is translated for whichever channel performs the
            // move.
            if (SambaDelegate != null) SambaDelegate.Move(MyCloudPath.ToSambaPath(path), overwrite, modifiedTimeUTC); else OrionDelegate.Move(MyCloudPath.ToOrionPath(path), overwrite, modifiedTimeUTC);
        }

        /// <summary>
        /// Create folder
        /// </summary>
        public void Create()
        {
            // Creation goes through Samba when present, otherwise Orion. WebDAV is never used.
            if (SambaDelegate != null) SambaDelegate.Create(); else
                OrionDelegate.Create();
        }

        /// <summary>
        /// Gets file in current path
        /// </summary>
        /// <param name="name">File name</param>
        /// <returns>IFile object</returns>
        public IFile File(string name)
        {
            // The name is joined under this folder. Null or empty names throw
            // NullReferenceException.
            return new MyCloudFile(this, name);
        }

        /// <summary>
        /// Gets specific folder inside current one
        /// </summary>
        /// <param name="path">Desired folder's name</param>
        /// <returns>IFolder object</returns>
        public IFolder Folder(string path)
        {
            // The child path gets a trailing separator and inherits this folder's session.
            return new MyCloudFolder(this, path);
        }

        /// <summary>
        /// Gets all items inside current folder
        /// </summary>
        /// <param name="find">file name filter.Supports wildcards. Default *</param>
        /// <returns>IItems2 of IItem objects</returns>
        public IItems2<IItem> ItemsFromCursor(string cursor = null, FilterBy by = FilterBy.FILES |
            FilterBy.FOLDERS, string find = "*")
        {
            // Samba is used when it supports cursors, otherwise Orion. 'is' is false for null, so
            // a missing Samba delegate falls through. Results are wrapped with this folder as the
            // parent.
            if (SambaDelegate is IFolder2)
                return new MyCloudItems2((SambaDelegate as IFolder2).ItemsFromCursor(cursor, by, find), this, by, find);
            else
                if (OrionDelegate is IFolder2)
                return new MyCloudItems2((OrionDelegate as IFolder2).ItemsFromCursor(cursor, by, find), this, by, find);
            else
                throw new NotImplementedException("IFolder2.ItemsFromCursor");


        }

        /// <summary>
        /// Gets all items inside current folder
        /// </summary>
        /// <param name="find">file name filter.Supports wildcards. Default *</param>
        /// <returns>IItems of IItem objects</returns>
        public IItems<IItem> Items(FilterBy by = FilterBy.FILES |
            FilterBy.FOLDERS, string find = "*")
        {
            IItems<IItem> myItems = null;
            // Listing prefers Samba over Orion. The raw items are wrapped in MyCloudItems with
            // this folder as the parent.
            if (SambaDelegate != null)
            {
                var items = SambaDelegate.Items(by, find);
                myItems = new MyCloudItems(items, this, by, find);
            }
            else
            {
                var items = OrionDelegate.Items(by, find);
                myItems = new MyCloudItems(items, this, by, find);
            }
            return myItems;
        }

        /// <summary>
        /// Gets all items inside current folder
        /// </summary>
        /// <param name="find">file name filter.Supports wildcards. Default *</param>
        /// <returns>IItems of IItem objects</returns>
        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.FILES |
            FilterBy.FOLDERS, string find = "*")
        {
            // Runs the synchronous listing on a task. The token only stops the task if it has not
            // started yet. It does not interrupt a listing already running.
            return Task.Factory.StartNew<IItems<IItem>>(() =>
            {
                return this.Items(by, find);
            }, cancellationToken);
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
        ~MyCloudFolder()
        {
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
                    // The lazy getters may build a delegate here just so it can be disposed.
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

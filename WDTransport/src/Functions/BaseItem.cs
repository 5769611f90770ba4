using System;
using System.Runtime.InteropServices;
using WDTransport.Factories;

namespace WDTransport.Functions
{
    /// <summary>
    /// What the files and folders of every transport share: their names and the defaults of the
    /// members a transport need not support.
    /// </summary>
    public abstract class BaseItem : IItem
    {
        public virtual string Name { get; protected set; }
        public virtual string FullName { get; protected set; }
        public virtual string TransportPath { get; protected set; }
        public virtual string TransportName { get; protected set; }
        public virtual ISession Session { get; protected set; }
        public virtual IFolder Root { get; protected set; }

        private IFolder _parent;

        /// <summary>
        /// The folder the item is in; an item made without it finds it from its transport path
        /// (a root has none).
        /// </summary>
        public IFolder Parent
        {
            get
            {
                if (_parent == null && Session != null)
                {
                    string parent = PathHelper.GetParentDirectory(TransportPath);
                    if (parent != null && PathHelper.IsRooted(parent))
                        _parent = Session.Folder.Folder(parent);
                }
                return _parent;
            }
            protected set { _parent = value; }
        }

        public abstract IPath PathHelper { get; }
        public abstract bool Exists { get; set; }
        public abstract ulong Size { get; set; }
        public abstract ItemAttributes Attributes { get; set; }
        public abstract DateTime CreationTimeUTC { get; set; }
        public abstract DateTime LastAccessTimeUTC { get; set; }
        public abstract DateTime LastWriteTimeUTC { get; set; }

        public abstract void Delete();
        public abstract void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null);

        /// <summary>
        /// Asks the session's blacklist about the transport path.
        /// </summary>
        public virtual bool IsBlacklisted
        {
            get { return Session.Blacklist != null && Session.Blacklist.IsBlacklisted(TransportPath, Attributes); }
        }

        /// <summary>
        /// The item's security descriptor; a transport without one keeps none.
        /// </summary>
        public virtual byte[] AccessControl
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// Moves the item to a recycle bin; a transport without one recycles nothing.
        /// </summary>
        public virtual bool Recycle()
        {
            return false;
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// The transport name of a folder: its last segment, or the storage name for a root.
        /// </summary>
        protected void InitFolderTransportName()
        {
            string[] segments = TransportPath.Split(new char[] { '\\', '/', ':' }, StringSplitOptions.RemoveEmptyEntries);
            TransportName = segments.Length == 0 ? string.Empty : segments[segments.Length - 1];
        }

        /// <summary>
        /// Throws the Win32 "already exists" error (HRESULT 0x800700B7).
        /// </summary>
        protected void ThrowAlreadyExistsException()
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x800700B7));
        }
    }
}

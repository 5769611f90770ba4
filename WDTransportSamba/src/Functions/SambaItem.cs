/*
 * Base for the Samba file and folder items. It caches attributes, times, size and security bytes,
 * and fills them lazily by asking the session's SambaPath helper to look the item up. Changes are
 * written straight to FullName through Win32 calls before the cache is updated. Subclasses seed
 * the cache from find data, so a value read here may be as old as the enumeration that produced
 * the item. Root is built lazily from the path root, Recycle maps the volume path to a drive
 * letter for the shell, and Dispose drops the session and root references.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

using Microsoft.Win32.SafeHandles;

using WDTransport;
using WDTransport.Functions;

using System.Runtime.InteropServices;
using System.Security.AccessControl;
using WDTransportSamba.Win32Api;


namespace WDTransportSamba.Functions
{
    using Win32 = WDTransportSamba.Win32Api.WinApi;


    public abstract class SambaItem : BaseItem
    {
        /// <summary>
        /// Set once either Dispose path has run; it guards only the release of managed references.
        /// </summary>
        protected bool Disposed { get; set; }

        /// <summary>
        /// Finalizer path: runs Dispose(false), which touches no other managed objects and only
        /// marks the item disposed.
        /// </summary>
        ~SambaItem()
        {
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);

            // Dispose(true) has already cleared everything, so the finalizer need not run.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                // Only an explicit Dispose drops the session and cached root; during finalization
                // those objects may already be collected.
                if (disposing)
                {
                    Session = null;
                    _rootFolder = null;
                }
            }

            Disposed = true;
        }


        #region IItem Methods and Properties

        /// <summary>
        /// Cached root folder. It stays null, and is recomputed on every read, when the item is
        /// itself the root or has no root.
        /// </summary>
        private IFolder _rootFolder = null;
        public override IFolder Root
        {
            get
            {
                if (_rootFolder == null)
                {
                    // If GetPathRoot returns R and R differs from TransportPath ignoring case, a
                    // SambaFolder rooted at R is created with this item's session; if R is empty
                    // or equals the path, Root returns null.
                    string s = PathHelper.GetPathRoot(this.TransportPath);

                    // Don't create the root if the TransportPath is the root.
                    if (!(String.IsNullOrEmpty(s) || String.Equals(s, this.TransportPath, StringComparison.InvariantCultureIgnoreCase)))
                        _rootFolder = new SambaFolder(s, Session);
                }

                return (_rootFolder);
            }
            // The setter discards the value, so Root is always derived from the path.
            protected set
            {
                // Not implemented in samba.
            }
        }

        public override bool Exists
        {
            get
            {
                // Existence is answered only through a SambaPath helper, which is handed this
                // item; per the note in Attributes this also refreshes the cache. Any other helper
                // type makes this throw.
                if (PathHelper is SambaPath)
                    return (((SambaPath)PathHelper).GetExists(this.FullName, this));
                else
                    throw new InvalidOperationException();
            }
            // Writes are ignored.
            set
            {
                // Not implemented in samba.
            }
        }

        public override IPath PathHelper
        {
            // Read through the session on each call, so this and every lazy lookup that needs it
            // fail with NullReferenceException once Dispose has cleared Session.
            get { return (Session.PathHelper); }
        }

        /// <summary>
        /// Sends the item to the recycle bin and reports success. Any exception, a path that
        /// matches no mounted volume, or a nonzero shell result gives false.
        /// </summary>
        public override bool Recycle()
        {
            try
            {
                string path = null;
                // This code gets all the mounted volumes and attempts to find the one
                // that this file is mounted from.
                string[] drives = System.IO.Directory.GetLogicalDrives();

                // Each drive's volume name is tested as a prefix of FullName, and the first match
                // wins. For example, if FullName is that volume name followed by dir\a.txt and the
                // drive is C:\, path becomes C:\dir\a.txt.
                foreach (string drive in drives)
                {
                    // The buffer capacity is passed as the size limit; a drive whose lookup call
                    // fails is skipped.
                    StringBuilder sb = new StringBuilder(261);
                    if (Win32.GetVolumeNameForVolumeMountPoint(drive, sb, sb.Capacity))
                        if (FullName.StartsWith(sb.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            path = drive + FullName.Substring(sb.Length);
                            break;
                        }
                }

                if (!String.IsNullOrEmpty(path))
                {
                    // Found it.
                    Win32.SHFILEOPSTRUCT s = new Win32.SHFILEOPSTRUCT();

                    try
                    {
                        s.wFunc = Win32.FO_Func.FO_DELETE;
                        s.hwnd = IntPtr.Zero;
                        // A trailing separator is trimmed so a folder is recycled as itself. The
                        // extra '\0', together with the terminator added by StringToHGlobalUni,
                        // gives the double-null end that the pFrom list needs.
                        s.pFrom = Marshal.StringToHGlobalUni(path.TrimEnd(Path.DirectorySeparatorChar) + '\0');
                        s.pTo = IntPtr.Zero;

                        // Runs silently with no confirmations and no error UI; FOF_ALLOWUNDO sends
                        // the item to the recycle bin rather than deleting it outright.
                        s.fFlags = Win32.FILEOP_FLAGS_ENUM.FOF_SILENT
                                   | Win32.FILEOP_FLAGS_ENUM.FOF_NOCONFIRMATION
                                   | Win32.FILEOP_FLAGS_ENUM.FOF_ALLOWUNDO
                                   | Win32.FILEOP_FLAGS_ENUM.FOF_NOCONFIRMMKDIR
                                   | Win32.FILEOP_FLAGS_ENUM.FOF_NOERRORUI;

                        return (Win32.SHFileOperation(ref s) == 0);
                    }
                    finally
                    {
                        // Freed whether SHFileOperation succeeds, fails or throws; the return in
                        // the try completes only after this runs.
                        Marshal.FreeHGlobal(s.pFrom);
                    }
                }
            }
            catch { }

            return (false);
        }

        // This use of this FileAttributes is particular to this class.
        internal ItemAttributes? _attributes = null;
        public override ItemAttributes Attributes
        {
            get
            {
                // _attributes is just populated on the first query of this library to the "its" location. 
                // it is not refreshed on each query.
                // this screws up a refresh flow of an item. To fix this, call Exists, which will refresh it.
                // Now, Exists, will do a query of the session and update all information. Subsequent calls
                // to the Attributes can use the cache because it is up to date now.

                // To get the Exists to refresh the data, the _attributes property needs to be null when it is called.
                // The folder CreationTime, LastWriteTimeUTC and Lastupdate time are all tied to the attributes.

                if (!_attributes.HasValue)
                {
                    if (PathHelper is SambaPath)
                        ((SambaPath)PathHelper).GetExists(this.FullName, this);
                    else
                        throw new InvalidOperationException();
                }

                // If the lookup left _attributes unset, .Value throws InvalidOperationException
                // here.
                return (_attributes.Value);
            }
            set
            {
                // The share is updated first, and the cache changes only after SetFileAttributes
                // succeeds, so a failed write leaves the old value in place.
                if (!Win32.SetFileAttributes(this.FullName, value))
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

                _attributes = value;
            }
        }

        /// <summary>
        /// Applies attributes and times in place. A null attributes value skips the attribute
        /// write, and the file is opened only when at least one of the three file-time values is
        /// nonzero.
        /// </summary>
        protected void SetInformation(ItemAttributes? attributes, long creationTime, long lastAccessTime, long lastWriteTime)
        {
            if (attributes.HasValue && !Win32.SetFileAttributes(this.FullName, attributes.Value))
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            if ((creationTime != 0) || (lastAccessTime != 0) || (lastWriteTime != 0))
            {
                // Only WriteAttributes access is asked for, so the file can be stamped while
                // others have it open for read or write. BackupSemantics lets a folder be opened.
                using (SafeFileHandle h = Win32.CreateFile(this.FullName, Win32.FileAccess.WriteAttributes, FileShare.ReadWrite, IntPtr.Zero,
                    FileMode.Open, Win32.FileAttributes.SequentialScan | Win32.FileAttributes.BackupSemantics, IntPtr.Zero))
                {
                    // All three values go to SetFileTime exactly as passed; each property setter
                    // supplies 0 for the two times it does not change.
                    if (!Win32.SetFileTime(h, ref creationTime, ref lastAccessTime, ref lastWriteTime))
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Cached times are filled by find data or by the lookup, and updated by the setters after
        /// a successful write.
        /// </summary>
        internal DateTime? _creationTimeUTC = null;
        public override DateTime CreationTimeUTC
        {
            get
            {
                if (!_creationTimeUTC.HasValue)
                {
                    if (PathHelper is SambaPath)
                        ((SambaPath)PathHelper).GetExists(this.FullName, this);
                    else
                        throw new InvalidOperationException();
                }

                return (_creationTimeUTC.Value);
            }
            set
            {
                // DateTime.ToFileTime treats a value of Local or Unspecified kind as local time
                // before converting it to UTC.
                SetInformation(null, value.ToFileTime(), 0, 0);

                _creationTimeUTC = value;
            }
        }

        internal DateTime? _lastAccessTimeUTC = null;
        public override DateTime LastAccessTimeUTC
        {
            get
            {
                if (!_lastAccessTimeUTC.HasValue)
                {
                    if (PathHelper is SambaPath)
                        ((SambaPath)PathHelper).GetExists(this.FullName, this);
                    else
                        throw new InvalidOperationException();
                }

                return (_lastAccessTimeUTC.Value);
            }
            set
            {
                SetInformation(null, 0, value.ToFileTime(), 0);

                _lastAccessTimeUTC = value;
            }
        }

        internal DateTime? _lastWriteTimeUTC = null;
        public override DateTime LastWriteTimeUTC
        {
            get
            {
                if (!_lastWriteTimeUTC.HasValue)
                {
                    if (PathHelper is SambaPath)
                        ((SambaPath)PathHelper).GetExists(this.FullName, this);
                    else
                        throw new InvalidOperationException();
                }

                return (_lastWriteTimeUTC.Value);
            }
            set
            {
                SetInformation(null, 0, 0, value.ToFileTime());

                _lastWriteTimeUTC = value;
            }
        }

        internal ulong? _size = null;
        public override ulong Size
        {
            get
            {
                if (!_size.HasValue)
                {
                    if (PathHelper is SambaPath)
                        ((SambaPath)PathHelper).GetExists(this.FullName, this);
                    else
                        throw new InvalidOperationException();
                }

                // Unlike the other cached values, a size still unset after the lookup reads as 0
                // instead of throwing; folders built from find data never set it.
                return ((_size.HasValue) ? _size.Value : 0);
            }
            set
            {
                // Only the cache changes; nothing is written to the share.
                _size = value;
            }
        }

        /// <summary>
        /// Cached DACL bytes, fetched on the first read and afterwards returned as they are.
        /// </summary>
        internal byte[] _accessControl = null;
        public override byte[] AccessControl
        {
            get
            {
                if (_accessControl == null)
                {
                    int securityLength;
                    IntPtr pSecurityDescriptor = IntPtr.Zero;


                    // This first call passes a null buffer and length 0 only to learn the needed
                    // size in securityLength; its return value is ignored.
                    Win32.GetFileSecurity(FullName, Win32.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION, pSecurityDescriptor, 0, out securityLength);

                    pSecurityDescriptor = Marshal.AllocHGlobal(securityLength);
                    try
                    {
                        // The second call fills the buffer, and the cache is sized from the length
                        // this call reports.
                        if (Win32.GetFileSecurity(FullName, Win32.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION, pSecurityDescriptor, securityLength, out securityLength))
                        {
                            _accessControl = new byte[securityLength];
                            Marshal.Copy(pSecurityDescriptor, _accessControl, 0, _accessControl.Length);
                        }
                        else
                            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pSecurityDescriptor);
                    }
                }

                return (_accessControl);
            }
            set
            {
                // A null or empty array is ignored and leaves both the share and the cache
                // unchanged.
                if ((value != null) && (value.Length > 0))
                {
                    IntPtr buf = Marshal.AllocHGlobal(value.Length);
                    try
                    {
                        Marshal.Copy(value, 0, buf, value.Length);

                        // Only the DACL is written; the cache takes the new bytes, at their own
                        // length, once the share has accepted them.
                        if (!Win32.SetFileSecurity(FullName, Win32.SECURITY_INFORMATION.DACL_SECURITY_INFORMATION,
                            buf))
                            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

                        _accessControl = new byte[value.Length];
                        Marshal.Copy(buf, _accessControl, 0, _accessControl.Length);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buf);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the transport path, not FullName.
        /// </summary>
        public override string ToString()
        {
            return (this.TransportPath);
        }

        #endregion

    }
}

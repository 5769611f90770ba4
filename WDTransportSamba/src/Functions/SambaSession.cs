/*
 * Represents one connection to a network share named by a samba: path. The constructor splits that
 * path into identifier, share and folder, and the Url setter later switches the path helper to a
 * \\?\UNC\host\ root and rebuilds the root folder. Credentials come from Authorize or from the
 * optional configuration, where the user name and an encrypted auth code are cached and read
 * lazily under a lock on that configuration. Login probes write access to the host root and
 * connects with those credentials only if the probe fails, turning Win32 errors into exceptions.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using WDTransport;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using WDTransportSamba.Win32Api;

namespace WDTransportSamba.Functions
{
    public class SambaSession : ISessionMyCloud
    {
        #region Fields
        private const int FACILITY_WIN32 = 7;
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_INVALID_PASSWORD = 86;
        private const int ERROR_BAD_NETPATH = 53;
        private const int ERROR_BAD_NET_NAME = 67;
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_NETWORK_ACCESS_DENIED = 65;
        private const int ERROR_LOGON_FAILURE = 1326;
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        /// <summary>
        /// Set once per process by the static constructor: the workstation's LAN group, or the
        /// current user's domain name when that is empty or the query throws.
        /// </summary>
        public static readonly string DefaultDomain;
        private IPath _pathHelper;
        protected Uri _url = null;
        private SecureString _deviceUserAuthCode = null;
        private string _deviceUser = null;
        #endregion

        static SambaSession()
        {
            try
            {
                // Buffer filled by NetWkstaGetInfo at information level 100, read as
                // WKSTA_INFO_100 and released in the finally block.
                var dt = IntPtr.Zero;
                try
                {
                    var err = WinApi.NetWkstaGetInfo(null, 100, out dt);
                    var size = Marshal.SizeOf(typeof(WinApi.WKSTA_INFO_100));

                    if (err == ERROR_SUCCESS)
                    {
                        var info = (WinApi.WKSTA_INFO_100)Marshal.PtrToStructure(dt, typeof(WinApi.WKSTA_INFO_100));
                        DefaultDomain = info.lan_group;
                    }
                }
                finally
                {
                    WinApi.NetApiBufferFree(dt);
                }
            }
            catch
            {
            }
            // Any exception above is swallowed, so a failed query only leads to this fallback.
            if (string.IsNullOrEmpty(DefaultDomain))
            {
                DefaultDomain = System.Environment.UserDomainName;
            }
        }

        public string Share { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// Throws FileNotFoundException for a path the path helper does not see as rooted, so no
        /// session is built for an unrecognised path.
        /// </summary>
        public SambaSession(string path)
        {
            _pathHelper = new SambaPath();

            // Check that we understand the session URI (samba:MYCLOUD\customerx\...\
            if (!PathHelper.IsRooted(path))
                throw new System.IO.FileNotFoundException(path);

            UseSnapshot = false;
            Log = new BaseLog();
            BasePath = path;
            Identifier = PathHelper.GetPathRoot(path);
            var tokens = PathHelper.Tokenize(path).ToArray();
            // The root token is split on both separators with empty parts dropped. If it is
            // samba:MYCLOUD\customerx\, that gives samba:MYCLOUD and customerx, which become
            // Identifier and Share.
            var identifierTokens = tokens[0].Split(new[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

            Identifier = identifierTokens[0];
            if (identifierTokens.Length > 1) Share = identifierTokens[1];
            // Token 0 (root and share) is skipped, so the combined path begins at the first folder.
            if (tokens.Length >1) Path = System.IO.Path.Combine(tokens.Skip(1).ToArray());

            // Until Url is set, the absolute root is just a forward slash; the abstract root is
            // the identifier plus a separator, for example samba:MYCLOUD\.
            PathHelper.AbsoluteRootPath = System.IO.Path.AltDirectorySeparatorChar.ToString();
            PathHelper.AbstractRootPath = identifierTokens[0] + System.IO.Path.DirectorySeparatorChar;

            // Built after the path helper roots are set; the Url setter builds it again once the
            // absolute root changes.
            Folder = new SambaFolder(path, this);
        }

        #region Public Properties
        public bool UseSnapshot { get; set; }
        public ILog Log { get; private set; }
        public object Tag { get; set; }
        public string Identifier { get; set; }
        public string FriendlyName { get { return String.Empty; } }
        public string BasePath { get; set; }
        public string DataPath { get; set; }
        public Configuration SessionConfiguration { get; set; }
        public IFolder Folder { get; private set; }

        /// <summary>
        /// Builds a new object on every read. Capacities come from the absolute root of BasePath
        /// and stay zero if BasePath is empty or GetDiskFreeSpaceEx fails.
        /// </summary>
        public IStorageInfo StorageInfo
        {
            get
            {
                var storageInfo = new SambaStorageInfo();
                storageInfo.FolderName = Identifier;
                if (!string.IsNullOrEmpty(BasePath))
                {
                    var root = PathHelper.GetAbsolutePathRoot(BasePath);

                    ulong totalNumberOfFreeBytes;
                    ulong totalNumberOfBytes;
                    ulong freeBytesAvailable;
                    if (WinApi.GetDiskFreeSpaceEx(root, out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes))
                    {
                        storageInfo.TotalCapacity = totalNumberOfBytes;
                        // FreeCapacity is the space available to the calling user, which under
                        // disk quotas can be below the total free bytes.
                        storageInfo.FreeCapacity = freeBytesAvailable;
                    }
                }

                return storageInfo;
            }
        }

        public IBlacklist Blacklist { get; private set; }
        public ulong FileSizeLimit { get; private set; }

        public ulong DataRateLimit { get; private set; }
        public IPath PathHelper { get { return _pathHelper; } }
        public string DeviceTypeUrn { get; set; }
        public Uri lan { get; set; }
        public Uri lanSecure { get; set; }
        public Uri wan { get; set; }
        public Uri wanSecure { get; set; }
        public uint ConnectionType { get; set; }

        public Uri Url
        {
            get { return _url; }
            set
            {
                _url = value;
                // Every later absolute root uses the long UNC form for this host, for example host
                // server1 gives \\?\UNC\server1\.
                PathHelper.AbsoluteRootPath = String.Format(@"\\?\UNC\{0}\", _url.Host);
                // The root folder's FullName is built from that prefix, so it is built again.
                Folder = new SambaFolder(BasePath, this);
            }
        }

        public bool useLanSecure { get; set; }
        public string CentralServerUrl { get; set; }
        public CancellationToken CancelConnection { get; set; }
        #endregion


        public void CheckConnectionState()
        {
            throw new NotImplementedException();
        }

        public Version VersionInfo
        {
            get
            {
                return System.Environment.Version;
            }
        }

        /// <summary>
        /// Always reports valid credentials; the public property and the task variant both go
        /// through here.
        /// </summary>
        protected bool CheckHasValidCredentials()
        {
            return true;
        }

        public bool HasValidCredentials { get { return CheckHasValidCredentials(); } }

        /// <summary>
        /// The callback receives this session and two setters, and what it passes to them is stored
        /// only if it returns true; otherwise AccessDeniedException is thrown. If it returns true
        /// without calling a setter, an empty user name or empty auth code is stored.
        /// </summary>
        public void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            string deviceUser = string.Empty;
            var deviceUserAuthCode = new SecureString();
            var setterDeviceUser = new Action<string>(x => { deviceUser = x; });
            var setterDeviceUserAuthCode = new Action<SecureString>(x => { deviceUserAuthCode = x; });

            if (requestCredentials(this, setterDeviceUser, setterDeviceUserAuthCode))
            {
                // Assigning through the property setters also writes both values into the
                // configuration's app settings, which the Save below persists.
                DeviceUser = deviceUser;
                DeviceUserAuthCode = deviceUserAuthCode;

                if (SessionConfiguration != null)
                {
                    lock (SessionConfiguration)
                    {
                        SessionConfiguration.Save();
                    }
                }
            }
            else
            {
                throw new AccessDeniedException();
            }
        }

        public IJournal CreateJournal()
        {
            throw new NotSupportedException("Samba IJournal is not supported.");
        }

        public IFolder Snapshot(bool enlistWriters = false)
        {
            throw new NotImplementedException("Samba Snapshot is not supported.");
        }
        
        /// <summary>
        /// Loaded lazily: while the cached value is null and a configuration exists, each get reads
        /// the DeviceUserAuthCode setting and decrypts it, and a missing setting keeps the value
        /// null.
        /// </summary>
        public SecureString DeviceUserAuthCode
        {
            get 
            {
                if (SessionConfiguration != null && _deviceUserAuthCode == null)
                {
                    lock (SessionConfiguration)
                    {
                        var item = SessionConfiguration.AppSettings.Settings["DeviceUserAuthCode"];
                        _deviceUserAuthCode = (item != null) ? SecureStringExtension.ConvertToEncryptedSecureString(item.Value) : null;
                    }
                }
                return _deviceUserAuthCode; 
            }
            // Updates the cache, and writes an encrypted copy to the settings only when a
            // configuration exists and the value is not null. Setting null clears only the cache,
            // so the next get reloads the stored value.
            private set
            {
                _deviceUserAuthCode = value;
                if (SessionConfiguration != null && _deviceUserAuthCode != null)
                {
                    lock (SessionConfiguration)
                    {
                        if (SessionConfiguration.AppSettings.Settings["DeviceUserAuthCode"] == null)
                        {
                            SessionConfiguration.AppSettings.Settings.Add("DeviceUserAuthCode", value.ConvertToEncryptedString());
                        }
                        else
                        {
                            SessionConfiguration.AppSettings.Settings["DeviceUserAuthCode"].Value = value.ConvertToEncryptedString();
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Same lazy load and write-through as DeviceUserAuthCode, but the user name is stored as
        /// plain text under DeviceUser.
        /// </summary>
        public string DeviceUser
        {
            get 
            {
                if (SessionConfiguration != null && _deviceUser == null)
                {
                    lock (SessionConfiguration)
                    {
                        var item = SessionConfiguration.AppSettings.Settings["DeviceUser"];
                        _deviceUser = (item != null) ? item.Value : null;
                    }
                }
                return _deviceUser; 
            }
            private set
            {
                _deviceUser = value;
                if (SessionConfiguration != null && _deviceUser != null)
                {
                    lock (SessionConfiguration)
                    {
                        if (SessionConfiguration.AppSettings.Settings["DeviceUser"] == null)
                        {
                            SessionConfiguration.AppSettings.Settings.Add("DeviceUser", value);
                        }
                        else
                        {
                            SessionConfiguration.AppSettings.Settings["DeviceUser"].Value = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Probes write access by creating a file with a random two-GUID name in path, opened
        /// read-write with delete-on-close so that disposing the handle removes it. A valid handle
        /// means true.
        /// </summary>
        private bool HasReadWritePermission(string path)
        {
            using (var fileHandle = WinApi.CreateFile(System.IO.Path.Combine(path, string.Format("{0}.{1}", Guid.NewGuid(), Guid.NewGuid())), WinApi.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, IntPtr.Zero, System.IO.FileMode.Create, WinApi.FileAttributes.DeleteOnClose, IntPtr.Zero))
            {
                return (!fileHandle.IsInvalid);
            }
        }

        /// <summary>
        /// Does nothing without a root folder. When the host root already accepts the test file, no
        /// connection is made; otherwise the host is connected with the default domain and stored
        /// credentials, and the Win32 result is logged and checked.
        /// </summary>
        public void Login()
        {
            var domain = DefaultDomain;
            var user = DeviceUser;
            var password = DeviceUserAuthCode.ConvertToUnsecureString();

            if (Folder != null)
            {
                var host = PathHelper.GetAbsolutePathRoot(Folder.TransportPath);
                if (!HasReadWritePermission(host))
                {
                    var result = Win32NetUse.Add(host, domain, user, password);
                    Log.LogMessage(string.Format("Samba login: {0}", result));
                    // Builds an HRESULT from the Win32 code using its low 16 bits, facility 7 and
                    // the failure bit, so 53 becomes 0x80070035.
                    var hr = (result & 0x0000FFFF) | (FACILITY_WIN32 << 16) | 0x80000000;
                    switch (result)
                    {
                        case ERROR_SUCCESS:
                            break;
                        // Credential failures become AccessDeniedException instead of the
                        // HRESULT-based exception thrown for other codes.
                        case ERROR_INVALID_PASSWORD:
                        case ERROR_ACCESS_DENIED:
                        case ERROR_NETWORK_ACCESS_DENIED:
                        case ERROR_LOGON_FAILURE:
                            throw new AccessDeniedException();
                        // An existing connection to the server under other credentials is accepted
                        // if the write probe now succeeds; the error is thrown only otherwise.
                        case ERROR_SESSION_CREDENTIAL_CONFLICT:
                            if (!HasReadWritePermission(host))
                                Marshal.ThrowExceptionForHR((int)hr);
                            break;
                        case ERROR_BAD_NET_NAME:
                        case ERROR_BAD_NETPATH:
                        case ERROR_INVALID_PARAMETER:
                            Marshal.ThrowExceptionForHR((int)hr);
                            break;
                        default:
                            Marshal.ThrowExceptionForHR((int)hr);
                            break;
                    }
                }
            }
        }

        public void Logout()
        {
        }

        /// <summary>
        /// Runs the credential check on a thread-pool task; the result is always true.
        /// </summary>
        public Task<bool> HasValidCredentialsTask()
        {
            return Task.Factory.StartNew(() => CheckHasValidCredentials());
        
        }
        ~SambaSession()
        {
            Dispose(false);
        }

        public void Dispose()
        {

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool IsDisposed { get; set;}

        /// <summary>
        /// The body runs at most once. Logout and dropping the root folder happen only on an
        /// explicit Dispose, not from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if (!IsDisposed)
            {
                if (isDisposing)
                {
                    Logout();

                    Folder = null;
                }
                IsDisposed = true;
            }
        }
        
    }
}

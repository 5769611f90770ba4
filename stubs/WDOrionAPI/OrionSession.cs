// Stand-in for the device's client library (WDOrionAPI): the Orion sub-session that MyCloudSession opens
// through MEF for "orion:<DeviceID>\<Share>\..." paths. It signs in with Orion.Login and does the
// device's file work for real over the share's storage folder, the folder the Win32 API stand-in maps for
// \\<host>\<share>: $WIN32_STANDIN_ROOT/<Url host>/<Share>. Its change journal compares the folder with
// snapshots kept in $WIN32_STANDIN_ROOT/<Url host>/.journal/<Share>/; its blacklist is the rules file
// $WIN32_STANDIN_ROOT/<Url host>/blacklist.xml, when there is one.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WDTransport;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;

namespace WDOrionAPI
{
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", @"^(?i)orion:\w+[\\/].*$")]
    public class OrionFactory : ISessionFactory
    {
        public ISession CreateSession(string path, string configPath)
        {
            return new OrionSession(path);
        }
    }

    public class OrionPath : WDTransport.Functions.BasePath
    {
        private static readonly Regex Rooted = new Regex(@"(?i)^orion:\w+\\", RegexOptions.Compiled);
        private static readonly Regex Root = new Regex(@"(?i)^orion:\w+\\[^\\]+\\", RegexOptions.Compiled);
        private static readonly Regex Token = new Regex(@"(?i)(^orion:\w+\\[^\\]+\\)|([^\\]+\\)", RegexOptions.Compiled);
        private static readonly Regex Parent = new Regex(@"(?i)^orion:\w+.+\\", RegexOptions.Compiled);
        private static readonly Regex FileName = new Regex(@"(?i)(orion:\w+.+\\)$|([^\\]+)$|$", RegexOptions.Compiled);

        protected override Regex IsRootedExpression { get { return Rooted; } }
        protected override Regex IsRootedExpressionAbstract { get { return Rooted; } }
        protected override Regex TokenizeExpression { get { return Token; } }
        protected override Regex ReplaceAbstractRootExpression { get { return Rooted; } }
        protected override Regex RootExpressionAbstract { get { return Root; } }
        protected override Regex ParentExpression { get { return Parent; } }
        protected override Regex FileNameExpression { get { return FileName; } }
        protected override char DirectorySeparatorChar { get { return '\\'; } }
    }

    public class OrionSession : ISessionMyCloud
    {
        private readonly OrionPath _pathHelper = new OrionPath();
        private string _user;
        private SecureString _authCode;
        private IFolder _folder;

        public OrionSession(string path)
        {
            if (!_pathHelper.IsRooted(path))
                throw new FileNotFoundException(path);
            BasePath = path;
            Identifier = path.Substring(0, path.IndexOf('\\'));
            Log = new BaseLog();
        }

        public string FriendlyName { get { return Identifier; } }
        public string Identifier { get; set; }
        public string BasePath { get; set; }
        public object Tag { get; set; }
        public bool UseSnapshot { get; set; }
        public string DataPath { get; set; }
        public Configuration SessionConfiguration { get; set; }
        public IPath PathHelper { get { return _pathHelper; } }
        public ILog Log { get; private set; }
        public ulong FileSizeLimit { get { return 0; } }
        public ulong DataRateLimit { get { return 0; } }
        public Version VersionInfo { get { return new Version(1, 0); } }
        public Uri Url { get; set; }

        public IFolder Folder
        {
            get { return _folder ?? (_folder = new OrionFolder(this, BasePath)); }
        }

        public IStorageInfo StorageInfo
        {
            get { return new OrionStorageInfo(this); }
        }

        public IBlacklist Blacklist
        {
            get { return new OrionBlacklist(System.IO.Path.Combine(HostFolder, "blacklist.xml")); }
        }

        /// <summary>
        /// $WIN32_STANDIN_ROOT/&lt;Url host&gt;: the device's storage.
        /// </summary>
        internal string HostFolder
        {
            get { return System.IO.Path.Combine(Environment.GetEnvironmentVariable("WIN32_STANDIN_ROOT") ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "win32-standin"), Url.Host); }
        }

        /// <summary>
        /// The local path of an orion path.
        /// </summary>
        internal string Local(string path)
        {
            string[] parts = path.Substring(path.IndexOf('\\')).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Contains(".."))
                throw new ArgumentException(path);
            return System.IO.Path.Combine(new[] { HostFolder }.Concat(parts).ToArray());
        }

        public bool HasValidCredentials
        {
            get { return _authCode != null && _authCode.Length > 0; }
        }

        public Task<bool> HasValidCredentialsTask()
        {
            return Task.Factory.StartNew(() => HasValidCredentials);
        }

        public void Authorize(RequestCredentials<ISession, Action<string>, Action<SecureString>> requestCredentials)
        {
            if (!requestCredentials(this, user => _user = user, code => _authCode = code))
                throw new AccessDeniedException();
        }

        /// <summary>
        /// Signs in to the device at Url; refused credentials are an InvalidUserException.
        /// </summary>
        public void Login()
        {
            try
            {
                using (Orion orion = Orion.CreateInstanceById(null, Url, _user, _authCode == null ? "" : _authCode.ConvertToUnsecureString(), 30000))
                    orion.Login();
            }
            catch (WebException e)
            {
                throw e.ToTransportException();
            }
        }

        public void Logout()
        {
        }

        public IJournal CreateJournal()
        {
            return new OrionJournal(this);
        }

        public IFolder Snapshot(bool enlistWriters = false)
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }
    }

    public class OrionStorageInfo : IStorageInfo
    {
        private readonly DriveInfo _drive;

        internal OrionStorageInfo(OrionSession session)
        {
            Directory.CreateDirectory(session.HostFolder);
            _drive = new DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(session.HostFolder)));
            MachineName = session.Url.Host;
            FolderName = session.BasePath;
        }

        public ulong TotalCapacity { get { return (ulong)_drive.TotalSize; } }
        public ulong FreeCapacity { get { return (ulong)_drive.AvailableFreeSpace; } }
        public string MachineName { get; private set; }
        public string FolderName { get; private set; }
    }

    public class OrionBlacklist : BaseBlacklist
    {
        public OrionBlacklist(string rules)
        {
            _configPath = rules;
            if (File.Exists(rules))
                Init();
        }
    }
}

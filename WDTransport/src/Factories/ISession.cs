using System;
using System.Configuration;
using WDTransport.Functions;

namespace WDTransport.Factories
{
    /// <summary>
    /// A connection to one storage, opened for a path by the plugin that claims it.
    /// </summary>
    public interface ISession : IDisposable
    {
        string FriendlyName { get; }
        string Identifier { get; set; }
        string BasePath { get; set; }
        object Tag { get; set; }
        bool UseSnapshot { get; set; }
        string DataPath { get; set; }
        Configuration SessionConfiguration { get; set; }
        IPath PathHelper { get; }
        IFolder Folder { get; }
        IStorageInfo StorageInfo { get; }
        IBlacklist Blacklist { get; }
        ILog Log { get; }
        ulong FileSizeLimit { get; }
        ulong DataRateLimit { get; }
        Version VersionInfo { get; }
        IJournal CreateJournal();
        IFolder Snapshot(bool enlistWriters = false);
    }

    /// <summary>
    /// Asks the caller for credentials; the session hands itself and the setters for the user
    /// name and the secret, and the caller answers whether it gave them.
    /// </summary>
    public delegate bool RequestCredentials<T1, T2, T3>(T1 session, T2 setUser, T3 setSecret);

    public interface ISessionAuthentication : ISession
    {
        bool HasValidCredentials { get; }
        System.Threading.Tasks.Task<bool> HasValidCredentialsTask();
        void Authorize(RequestCredentials<ISession, Action<string>, Action<System.Security.SecureString>> requestCredentials);
        void Login();
        void Logout();
    }

    /// <summary>
    /// A session on a device or share reached at a URL.
    /// </summary>
    public interface ISessionMyCloud : ISessionAuthentication
    {
        Uri Url { get; set; }
    }

    public interface ISessionFactory
    {
        ISession CreateSession(string path, string configPath);
    }
}

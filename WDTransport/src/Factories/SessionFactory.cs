/*
 * Loads transport plugins with MEF from a directory catalog and uses their metadata to choose the
 * plugin for a path. SessionFactory keeps one static instance, whose Compose fills the
 * ISessionFactory and IPath imports on the first GetSession2 call. Each session factory's
 * TransportType metadata is a regex, and the first one that matches the path creates the session.
 * That session's type is also recorded as a cloud-device type when its factory's IsCloudDevice
 * metadata parses as true. BlacklistFactory composes IBlacklist plugins from BasePath.PluginsPath
 * when the type is first used, and routes each path to the first blacklist whose BlacklistType
 * regex matches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Text.RegularExpressions;
using WDTransport;
using WDTransport.Functions;

namespace WDTransport.Factories
{
    /// <summary>
    /// Process-wide settings; both start false in the static constructor.
    /// </summary>
    public static class TransportProperties
    {
        public static bool PreferIJournal2 { get; set; }
        public static bool UseLanSecure { get; set; }

        static TransportProperties()
        {
            PreferIJournal2 = false;
            UseLanSecure = false;
        }
    }

    public class SessionFactory
    {
        #region static members

        private static SessionFactory Factory;

        #region Composition

        #region Composition Helper Properties

        /// <summary>
        /// Each entry pairs a lazily created factory with its export metadata. TransportType and
        /// IsCloudDevice are the keys read below, and a factory instance is only built when its
        /// Value is first read.
        /// </summary>
        [ImportMany(RequiredCreationPolicy = CreationPolicy.NonShared)]
        private Lazy<ISessionFactory, IDictionary<string, object>>[] SessionFactories { get; set; }

        [ImportMany(typeof(IPath))]
        private IEnumerable<IPath> SessionPath { get; set; }

        #endregion

        /// <summary>
        /// MEF Composition
        /// </summary>
        /// <param name="pluginPath">The plugins directory path</param>
        private void Compose(string pluginPath = null)
        {
            if (string.IsNullOrEmpty(pluginPath))
            {
                pluginPath = BasePath.PluginsPath;
            }

            // This is gonna run only in the first instance. 
            if (SessionFactories == null || SessionFactories.Length == 0)//IMP: When plugin dll unloaded, this couldn't find it.
            {
                var catalog = new AggregateCatalog();
                var directoryCatalog = new DirectoryCatalog(pluginPath);

                catalog.Catalogs.Add(directoryCatalog);
                var container = new CompositionContainer(catalog);

                // Fills both import properties on this instance from the assemblies found in
                // pluginPath.
                container.ComposeParts(this);
            }
        }

        #endregion // Composition  

        /// <summary>
        /// private constructor to avoid initializing SessionFactory directly
        /// </summary>
        private SessionFactory()
        {
        }

        static SessionFactory()
        {
            Factory = new SessionFactory();
            CloudDeviceSessionTypeList = new List<Type>();
        }

        #region Public Properties //////////////////////////////////////////////

        // Hack for helping RemoteUploadLogic Class to detect the CloutDevice Session Types

        protected static List<Type> CloudDeviceSessionTypeList { get; set; }

        /// <summary>
        /// Matches the exact runtime type, not derived types, and only knows the types that
        /// CheckIfCloudSession recorded during earlier GetSession2 calls.
        /// </summary>
        public static bool IsCloudDeviceSesion(ISession session)
        {
            Type sessionType = session.GetType();
            return CloudDeviceSessionTypeList.Any<Type>(t => t == sessionType);
        }

        #endregion

        public static ISession GetSession(string path, string configPath)
        {
            return GetSession2(path, configPath);
        }

        /// <summary>
        /// A null or empty path returns null without any search. Otherwise factories are tried in
        /// import order, and the first whose TransportType regex matches anywhere in path creates
        /// the session; a pattern without a ^ anchor matches a path that merely contains it.
        /// Factories without a TransportType key are skipped, and when none match, a
        /// NotSupportedException carries the path as its message.
        /// </summary>
        public static ISession GetSession2(string path, string configPath, string pluginPath = null)
        {
            Factory.Compose(pluginPath);

            if (!string.IsNullOrEmpty(path))
            {
                foreach (var factory in Factory.SessionFactories)
                {
                    if (factory.Metadata.ContainsKey("TransportType"))
                    {
                        var supportedTransportType = (string)factory.Metadata["TransportType"];
                        var regex = new Regex(supportedTransportType);
                        if (regex.IsMatch(path))
                        {
                            ISession session = factory.Value.CreateSession(path, configPath);
                            CheckIfCloudSession(factory, session);
                            return session;
                        }
                    }
                }
                throw new NotSupportedException(path);
            }
            return null;
        }

        /// <summary>
        /// Joins every IPath's AbstractRootExpression into one alternation; for example, "a" and
        /// "b" give "a|b". Before the first GetSession2 composes the imports, SessionPath is null
        /// and the result is an empty string.
        /// </summary>
        public static string JoinAbstractRootExpressions()
        {
            var paths = Factory.SessionPath;
            if (paths != null)
                return String.Join("|", paths.Select(x => x.AbstractRootExpression));
            return String.Empty;
        }

        /// <summary>
        /// Requires SessionPath to have been filled by a prior GetSession2 call. Returns the
        /// expression of the first IPath that accepts path, or an empty string when none does.
        /// </summary>
        public static string GetAbstractRootExpression(string path)
        {
            IPath p = Factory.SessionPath.FirstOrDefault<IPath>(x => x.IsAbstractPath(path));
            if (p == null)
                return String.Empty;
            return p.AbstractRootExpression;
        }

        /// <summary>
        /// The IsCloudDevice metadata is turned into text and parsed with Boolean.Parse, so it must
        /// read True or False in any letter case. Any other text throws a FormatException after the
        /// session has already been created. Each session type is added at most once.
        /// </summary>
        protected static void CheckIfCloudSession(Lazy<ISessionFactory, IDictionary<string, object>> factory, ISession session)
        {
            if (factory.Metadata.ContainsKey("IsCloudDevice"))
            {
                string isCloudDeviceString = factory.Metadata["IsCloudDevice"].ToString();

                bool result = Boolean.Parse(isCloudDeviceString);

                if (result)
                {
                    Type sessionType = session.GetType();

                    if (!CloudDeviceSessionTypeList.Contains(sessionType))
                    {
                        CloudDeviceSessionTypeList.Add(sessionType);
                    }
                }
            }
        }

        #endregion
    }

    #region BlacklistFactory

    /// <summary>
    /// Composes the IBlacklist plugins once, in the private constructor that the static constructor
    /// runs on first use of the type.
    /// </summary>
    public class BlacklistFactory : IDisposable
    {
        private static BlacklistFactory Factory;

        [ImportMany(typeof(IBlacklist))]
        public Lazy<IBlacklist, IDictionary<string, object>>[] Blacklists { get; set; }

        /// <summary>
        /// Clears the shared static instance, so the static lookups below have no factory to read
        /// after this call.
        /// </summary>
        public void Dispose()
        {
            Factory = null;
            Blacklists = null;
        }

        /// <summary>
        /// MEF Composition
        /// </summary>
        private BlacklistFactory()
        {
            var catalog = new AggregateCatalog();
            var directoryCatalog = new DirectoryCatalog(BasePath.PluginsPath);

            catalog.Catalogs.Add(directoryCatalog);
            var container = new CompositionContainer(catalog);
            container.ComposeParts(this);
        }

        static BlacklistFactory()
        {
            Factory = new BlacklistFactory();
        }

        /// <summary>
        /// Returns the first blacklist whose BlacklistType regex matches path, creating it lazily,
        /// or null when none matches; entries without that key are skipped.
        /// </summary>
        public static IBlacklist GetBlacklist(string path)
        {
            foreach (var factory in Factory.Blacklists)
            {
                if (factory.Metadata.ContainsKey("BlacklistType"))
                {
                    var supportedTransportType = (string)factory.Metadata["BlacklistType"];
                    Regex regex = new Regex(supportedTransportType);

                    if (regex.IsMatch(path))
                    {
                        return factory.Value;
                    }
                }
            }
            return null;
        }

        public static bool IsBlacklisted(string path)
        {
            // Passes 0, which means no ItemAttributes flags are set.
            return IsBlacklisted(path, 0);
        }

        /// <summary>
        /// Only the first blacklist whose pattern matches is asked, and its answer is final even if
        /// later ones would also match; when nothing matches, the result is false.
        /// </summary>
        public static bool IsBlacklisted(string path, ItemAttributes attributes)
        {
            bool isBlacklisted = false;

            foreach (var factory in Factory.Blacklists)
            {
                if (factory.Metadata.ContainsKey("BlacklistType"))
                {
                    var supportedTransportType = (string)factory.Metadata["BlacklistType"];
                    Regex regex = new Regex(supportedTransportType);

                    if (regex.IsMatch(path))
                    {
                        isBlacklisted = factory.Value.IsBlacklisted(path, attributes);
                        break;
                    }
                }
            }

            return isBlacklisted;
        }
    }

    #endregion
}

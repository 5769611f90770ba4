using System.ComponentModel.Composition;

using WDTransportSamba.Functions;
using WDTransport.Factories;

namespace WDTransportSamba.Factories
{
    /// <summary>
    /// The metadata pattern routes any path that starts with "samba:" in any case, then a name,
    /// then at least one slash or backslash, to this factory.
    /// </summary>
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", @"^(?i)(samba:){1}\w+[\\|/]+.*$")]
    public class SambaSessionFactory : ISessionFactory
    {
        /// <summary>Create an ISession</summary>
        /// <param name="path">path of the item(file or folder) to create.</param>
        /// <param name="configPath">session specific configuration path</param>
        /// <returns>An ISession.</returns>
        public ISession CreateSession(string path, string configPath)
        {
            // configPath is never used, so every session is built from the path alone.
            return (new SambaSession(path));
        }
    }
}

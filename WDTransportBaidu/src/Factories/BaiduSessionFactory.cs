/*
 * Registers through MEF as the session factory for paths starting with "baidu:" in any case,
 * marked as a cloud device, and returns a new BaiduSession for each request.
 */
using WDTransport.Factories;
using System.ComponentModel.Composition;

namespace WDTransportBaidu.Factories
{
    [Export(typeof(ISessionFactory))]
    [ExportMetadata("TransportType", "(?i)(^baidu:.*)$")]
    [ExportMetadata("IsCloudDevice", "true")]
    public class BaiduSessionFactory : ISessionFactory
    {
        #region ISessionFactory Members

        public ISession CreateSession(string basePath, string configPath)
        {            
            return new BaiduSession(basePath, configPath);
        }

        #endregion
    }
}

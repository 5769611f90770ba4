using WDTransport.Functions;

namespace WDTransportBaidu.Functions
{
    public class BaiduStorageInfo : IStorageInfo
    {
        public BaiduStorageInfo(ElsaVio.DataContracts.QuotaInformation quotaInformation, string basePath)
        {
            this.TotalCapacity = quotaInformation.Quota;
            // Both values are unsigned, so if Used were greater than Quota the subtraction would
            // wrap around to a very large number.
            this.FreeCapacity = quotaInformation.Quota - quotaInformation.Used;
            FolderName = basePath;
        }

        public ulong TotalCapacity
        {
            get; protected set;
        }

        public ulong FreeCapacity
        {
            get; protected set;
        }

        public string MachineName
        {
            get { return "Baidu"; }
        }

        public string FolderName
        {
            get; protected set;
        }
    }
}

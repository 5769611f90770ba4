/*
 * Turns a quota reply into storage figures: the total is the quota, the free space is the quota
 * minus what is used, and the folder name is the session's base path.
 */
using WDTransport.Functions;

namespace WDTransportBaidu.Functions
{
    public class BaiduStorageInfo : IStorageInfo
    {
        public BaiduStorageInfo(ElsaVio.DataContracts.QuotaInformation quotaInformation, string basePath)
        {
            this.TotalCapacity = quotaInformation.Quota;
            // Both values are unsigned: an account using more than its quota has nothing free.
            this.FreeCapacity = quotaInformation.Used > quotaInformation.Quota ? 0 : quotaInformation.Quota - quotaInformation.Used;
            // BaiduSession passes its BasePath here, such as "baidu:name\" after sign-in.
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
            // The same name for every account.
            get { return "Baidu"; }
        }

        public string FolderName
        {
            get; protected set;
        }
    }
}

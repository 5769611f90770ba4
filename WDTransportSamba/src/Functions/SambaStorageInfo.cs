/*
 * Holds the capacity figures and folder name that SambaSession.StorageInfo fills in, and reports
 * this machine's name alongside them.
 */
using System;
using WDTransport.Functions;

namespace WDTransportSamba.Functions
{
    public class SambaStorageInfo : IStorageInfo
    {
        public ulong TotalCapacity { get; internal set; }
        public ulong FreeCapacity { get; internal set; }

        public String MachineName
        {
            get
            {
                return Environment.MachineName;
            }
        }

        public String FolderName { get; internal set; }
    }
}

using System;
using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// Quota figures are filled in only within this assembly; callers read them.
    /// </summary>
    public class DropboxStorageInfo : IStorageInfo
    {
        /// <summary>
        /// Amount of storage available on the device - based on user provisioned quota on the endpoint
        /// </summary>
        public ulong TotalCapacity 
        { 
            get; 
            internal set; 
        }

        /// <summary>
        /// Amount of available free storage on the device - based on user provisioned quota on the endpoint
        /// </summary>
        public ulong FreeCapacity 
        { 
            get; 
            internal set; 
        }

        public string MachineName
        {
            // Fixed name; no machine lookup happens.
            get { return "Dropbox"; }
        }
        
        /// <summary>
        /// String representing the currently coordinated folder on the device
        /// </summary>
        public string FolderName
        { 
            get; 
            internal set; 
        }
    }
}

using System;

namespace WDUtilities
{
    /// <summary>
    /// Facts about this computer.
    /// </summary>
    public static class ComputerMgr
    {
        /// <summary>
        /// The operating system's name and version, e.g. "Microsoft Windows NT 6.1.7601 Service Pack 1".
        /// </summary>
        public static string OSVersion
        {
            get { return Environment.OSVersion.VersionString; }
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace WDTransportSamba.Win32Api
{
    /// <summary>
    /// Connects a network share with the given credentials (WNetAddConnection2).
    /// </summary>
    public static class Win32NetUse
    {
        private const int RESOURCETYPE_DISK = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType = RESOURCETYPE_DISK;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        /// <summary>
        /// Connects the share whose root is given as \\?\UNC\host\share\; returns the Win32 error
        /// code (0 on success).
        /// </summary>
        public static int Add(string host, string domain, string user, string password)
        {
            string remote = @"\\" + host.Replace(@"\\?\UNC\", string.Empty).TrimEnd('\\');
            string account = string.IsNullOrEmpty(domain) ? user : domain + @"\" + user;
            return WNetAddConnection2(new NETRESOURCE { lpRemoteName = remote }, password, account, 0);
        }
    }
}

// Stand-in for WNetAddConnection2 (mpr.dll), built into the Samba plugin with the WinApi stand-in where the
// build is not on Windows. A share <root>/<host>/<share> may have a credentials file beside it,
// <root>/<host>/<share>.credentials, of lines "user<TAB>password"; Add answers as Windows does: 0 when the
// share exists and (if it has the file) the user and password are in it, 1326 for a wrong user or password,
// 67 for a missing share. A share with a credentials file is refused until Add has succeeded for it.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WDTransportSamba.Win32Api
{
    public static class Win32NetUse
    {
        private const int ERROR_BAD_NET_NAME = 67;
        private const int ERROR_LOGON_FAILURE = 1326;

        /// <summary>
        /// The local folders of the shares connected in this process.
        /// </summary>
        internal static readonly HashSet<string> Connected = new HashSet<string>();

        /// <summary>
        /// Connects the share whose root is given as \\?\UNC\host\share\; returns the Win32 error code.
        /// </summary>
        public static int Add(string host, string domain, string user, string password)
        {
            string[] parts = host.Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4)
                return ERROR_BAD_NET_NAME;
            string share = Path.Combine(WinApi.Root, parts[2], parts[3]);
            if (!Directory.Exists(share))
                return ERROR_BAD_NET_NAME;
            string credentials = share + ".credentials";
            if (File.Exists(credentials) && !File.ReadAllLines(credentials).Any(line => line == user + "\t" + password))
                return ERROR_LOGON_FAILURE;
            lock (Connected)
                Connected.Add(share);
            return 0;
        }
    }
}

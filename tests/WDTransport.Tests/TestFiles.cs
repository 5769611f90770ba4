using System.IO;
using System.Threading;
using WDTransport.Factories;
using WDTransport.Functions;

namespace WDTransport.Tests
{
    /// <summary>
    /// Puts and gets bytes through a session, as a caller does.
    /// </summary>
    public static class TestFiles
    {
        /// <summary>
        /// Copies data into the remote file from a local file, as the example's put does.
        /// </summary>
        public static void Put(ISession session, string remote, byte[] data, bool overwrite = true)
        {
            string local = Path.GetTempFileName();
            File.WriteAllBytes(local, data);
            IFile file = session.Folder.File(remote);
            using (var source = new TransportExample.Program.LocalStream(local))
                file.Copy(new TransportExample.Program.LocalFile(local), source, CancellationToken.None, overwrite);
            File.Delete(local);
        }

        /// <summary>
        /// The whole transport path of a path below the session's root folder, as a move is given it.
        /// </summary>
        public static string Rooted(ISession session, string path)
        {
            return session.PathHelper.Combine(session.Folder.TransportPath, path, '\\');
        }

        public static byte[] Get(ISession session, string remote)
        {
            using (IStream stream = session.Folder.File(remote).OpenRead())
            using (var result = new MemoryStream())
            {
                var buffer = new byte[100000];
                int read;
                while ((read = stream.Read(buffer, buffer.Length)) > 0)
                    result.Write(buffer, 0, read);
                return result.ToArray();
            }
        }
    }
}

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Factories;
using WDTransport.Functions;

namespace WDTransport.Tests
{
    /// <summary>
    /// Puts and gets bytes through a session, as a caller does.
    /// </summary>
    public static class TestFiles
    {
        public static void Put(ISession session, string remote, byte[] data, bool overwrite = true)
        {
            IFile file = session.Folder.File(remote);
            using (var source = new MemorySource(data))
                file.Copy(file, source, CancellationToken.None, overwrite);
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

        /// <summary>
        /// Bytes in memory as the source of a copy.
        /// </summary>
        private class MemorySource : IStream
        {
            private readonly MemoryStream _data;

            public MemorySource(byte[] data)
            {
                _data = new MemoryStream(data);
            }

            public ulong Size { get { return (ulong)_data.Length; } }
            public int Read(byte[] array, int count) { return _data.Read(array, 0, count); }
            public Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken) { return Task.FromResult(Read(buffer, count)); }
            public int Write(byte[] array, int count, DateTime? lastModified = null) { throw new NotSupportedException(); }
            public Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null) { throw new NotSupportedException(); }
            public void Write(IStream source, CancellationToken cancellationToken, CopyProgressDelegate<ulong, ulong> notify = null, DateTime? lastModified = null) { throw new NotSupportedException(); }
            public ulong Seek(ulong offset, uint origin = 0) { return (ulong)_data.Seek((long)offset, (SeekOrigin)origin); }
            public void Dispose() { _data.Dispose(); }
        }
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;

namespace WDTransport.Functions
{
    /// <summary>
    /// The contents of a transport's file, read and written in chunks.
    /// </summary>
    public abstract class BaseFileStream : IStream
    {
        /// <summary>
        /// The size of the chunks that Write(IStream...) copies.
        /// </summary>
        protected const int ChunkSize = 4 * 1024 * 1024;

        protected bool Disposed { get; set; }

        public abstract ulong Size { get; }

        public abstract Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken);
        public abstract Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null);
        public abstract int Write(byte[] array, int count, DateTime? lastModified = null);

        public virtual int Read(byte[] array, int count)
        {
            return ReadAsync(array, count, CancellationToken.None).Result;
        }

        public virtual ulong Seek(ulong offset, uint origin = (int)System.IO.SeekOrigin.Begin)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Ends a write; a transport that assembles or commits the uploaded chunks does it here.
        /// </summary>
        public virtual void FinishWrite()
        {
        }

        /// <summary>
        /// Copies source into this stream chunk by chunk, reporting the bytes copied of the source's
        /// size after each chunk, then finishes the write.
        /// </summary>
        public void Write(IStream source, CancellationToken cancellationToken, CopyProgressDelegate<ulong, ulong> notify = null, DateTime? lastModified = null)
        {
            byte[] buffer = new byte[ChunkSize];
            ulong total = source.Size;
            ulong copied = 0;
            int read;
            while ((read = source.ReadAsync(buffer, buffer.Length, cancellationToken).Result) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                WriteAsync(buffer, read, cancellationToken, lastModified).Wait();
                copied += (ulong)read;
                if (notify != null)
                    notify(copied, total);
            }
            FinishWrite();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Disposed = true;
        }
    }
}

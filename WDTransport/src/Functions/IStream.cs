/*
 * Declares reading and writing a file's contents in chunks, either synchronously or as Tasks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WDTransport.Functions
{
    /// <summary>
    /// The contents of a file, read or written in chunks.
    /// </summary>
    public interface IStream : IDisposable
    {
        ulong Size { get; }
        int Read(byte[] array, int count);
        Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken);
        int Write(byte[] array, int count, DateTime? lastModified = null);
        Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null);
        /// <summary>
        /// BaseFileStream's Seek throws NotSupportedException unless a subclass overrides it.
        /// </summary>
        ulong Seek(ulong offset, uint origin = (int)System.IO.SeekOrigin.Begin);
        /// <summary>
        /// BaseFileStream implements this by calling ReadAsync and WriteAsync in a loop until a
        /// read returns zero.
        /// </summary>
        void Write(IStream source, CancellationToken cancellationToken, CopyProgressDelegate<ulong, ulong> notify = null, DateTime? lastModified = null);
    }
}

/*
 * Declares a file of a session that opens streams for reading or writing and copies another file
 * or a stream into itself, either synchronously or as a Task, reporting progress through the
 * delegates declared here.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WDTransport.Functions
{
    /// <summary>
    /// This progress callback also passes the item being copied, along with the bytes copied and
    /// the total.
    /// </summary>
    public delegate void FileCopyProgressDelegate<T1, T2, T3>(T1 item, T2 copied, T3 total);

    public delegate void CopyProgressDelegate<T1, T2>(T1 copied, T2 total);

    public interface IFile : IItem
    {
        string Extension { get; }
        IStream OpenRead();
        IStream OpenWrite(bool overwrite = false);
        void Copy(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null);
        Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null);
        void Copy(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null);
        Task CopyAsync(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null);
    }
}

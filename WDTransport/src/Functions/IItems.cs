using System.Collections.Generic;
using System.Threading;

namespace WDTransport.Functions
{
    /// <summary>
    /// The contents of a folder, read one item at a time; it is its own enumerator.
    /// </summary>
    public interface IItems<T> : IEnumerator<T>, IEnumerable<T>
    {
    }

    /// <summary>
    /// Listings of a folder and its subfolders from a cursor.
    /// </summary>
    public interface IItems2<T>
    {
        string LastFilesHash { get; set; }
        string LastFoldersHash { get; set; }
        string Cursor { get; }
        bool CursorReset { get; }
        bool CursorSupported { get; }
        IItems<T> Items(string folder, CancellationToken cancellationToken);
    }
}

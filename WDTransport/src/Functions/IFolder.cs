/*
 * Declares folders that create themselves, hand out child files and folders by name, and list
 * their contents by kind and wildcard pattern.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WDTransport.Functions
{
    public interface IFolder : IItem
    {
        void Create();
        IFile File(string name);
        IFolder Folder(string name);
        /// <summary>
        /// By default both kinds and every name are listed; BaseItems also treats an empty pattern
        /// as "*".
        /// </summary>
        IItems<IItem> Items(FilterBy by = FilterBy.Files | FilterBy.Folders, string find = "*");
        Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.Files | FilterBy.Folders, string find = "*");
    }

    /// <summary>
    /// A folder that can list its contents from a cursor.
    /// </summary>
    public interface IFolder2 : IFolder
    {
        bool CursorSupported { get; }
        IItems2<IItem> ItemsFromCursor(string cursor = null, FilterBy by = FilterBy.Files | FilterBy.Folders, string find = "*");
    }
}

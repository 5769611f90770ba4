/*
 * Hands out item listings for this session folder or one of its subfolders, using the filter and
 * search pattern fixed at construction. Cursors are reported as unsupported and are never reset.
 */
using System.Threading;
using WDTransport;
using WDTransport.Functions;

namespace WDTransportSamba.Functions
{
    public class SambaItems2 : IItems2<IItem>
    {
        #region Fields

        private readonly IFolder Folder;
        private readonly FilterBy By;
        private readonly string Find;

        #endregion

        public SambaItems2(IFolder folder, FilterBy by = FilterBy.FilesAndFolders, string find = "*")
        {
            Folder = folder;
            By = by;
            Find = find;
            CursorReset = false;
            CursorSupported = false;
        }

        public string LastFilesHash { get; set; }
        public string LastFoldersHash { get; set; }
        public string Cursor { get; internal set; }
        public bool CursorReset { get; private set; }
        public bool CursorSupported { get; private set; }

        public IItems<IItem> Items(string folder, CancellationToken cancellationToken)
        {
            // A null or empty name lists the session folder itself; otherwise the name is joined
            // to the folder's transport path with a backslash separator.
            var targetFolder = (string.IsNullOrEmpty(folder)) ? Folder : Folder.Folder(Folder.PathHelper.Combine(Folder.TransportPath, folder, '\\'));
            return new SambaItems(targetFolder, By, Find);
        }
    }
}

using System.Collections;
using System.Collections.Generic;
using System.Threading;
using WDTransport.Functions;

namespace WDTransportMyCloud.Functions
{
    /// <summary>
    /// A channel's listing, each item wrapped as a MyCloud item of the parent folder.
    /// </summary>
    public class MyCloudItems : IItems<IItem>
    {
        private readonly IItems<IItem> _items;
        private readonly IFolder _parent;

        public MyCloudItems(IItems<IItem> items, IFolder parent, FilterBy by = FilterBy.FilesAndFolders, string find = "*")
        {
            _items = items;
            _parent = parent;
        }

        public IItem Current { get; private set; }

        object IEnumerator.Current { get { return Current; } }

        public bool MoveNext()
        {
            Current = null;
            if (!_items.MoveNext())
                return false;
            IItem item = _items.Current;
            Current = item is IFolder ? (IItem)new MyCloudFolder(_parent, (IFolder)item) : new MyCloudFile(_parent, (IFile)item);
            return true;
        }

        public void Reset()
        {
            _items.Reset();
        }

        public IEnumerator<IItem> GetEnumerator()
        {
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        public void Dispose()
        {
            _items.Dispose();
        }
    }

    /// <summary>
    /// A channel's listings from a cursor, each wrapped as MyCloudItems of the parent folder.
    /// </summary>
    public class MyCloudItems2 : IItems2<IItem>
    {
        private readonly IItems2<IItem> _items;
        private readonly IFolder _parent;
        private readonly FilterBy _by;
        private readonly string _find;

        public MyCloudItems2(IItems2<IItem> items, IFolder parent, FilterBy by = FilterBy.FilesAndFolders, string find = "*")
        {
            _items = items;
            _parent = parent;
            _by = by;
            _find = find;
        }

        public string LastFilesHash { get { return _items.LastFilesHash; } set { _items.LastFilesHash = value; } }
        public string LastFoldersHash { get { return _items.LastFoldersHash; } set { _items.LastFoldersHash = value; } }
        public string Cursor { get { return _items.Cursor; } }
        public bool CursorReset { get { return _items.CursorReset; } }
        public bool CursorSupported { get { return _items.CursorSupported; } }

        public IItems<IItem> Items(string folder, CancellationToken cancellationToken)
        {
            return new MyCloudItems(_items.Items(folder, cancellationToken), _parent, _by, _find);
        }
    }

    /// <summary>
    /// The storage of a session with no channel yet: nothing known.
    /// </summary>
    public class MyCloudStorageInfo : IStorageInfo
    {
        public ulong TotalCapacity { get { return 0; } }
        public ulong FreeCapacity { get { return 0; } }
        public string MachineName { get { return "MyCloud"; } }
        public string FolderName { get { return string.Empty; } }
    }
}

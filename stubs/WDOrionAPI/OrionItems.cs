// Stand-in for the device's client library (WDOrionAPI): the files and folders of the Orion
// sub-session, over the share's storage folder (see OrionSession.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Factories;
using WDTransport.Functions;

namespace WDOrionAPI
{
    public abstract class OrionItem : BaseItem
    {
        protected OrionItem(OrionSession session, string path)
        {
            Session = session;
            TransportPath = path;
            FullName = session.Local(path);
            Name = TransportName = System.IO.Path.GetFileName(FullName.TrimEnd('\\', '/'));
        }

        protected OrionSession OrionSession { get { return (OrionSession)Session; } }
        protected abstract FileSystemInfo Info { get; }

        public override IPath PathHelper { get { return Session.PathHelper; } }
        public override bool Exists { get { return Info.Exists; } set { } }
        public override ulong Size { get { return Info is FileInfo && Info.Exists ? (ulong)((FileInfo)Info).Length : 0; } set { } }

        public override ItemAttributes Attributes
        {
            get { return this is IFolder ? ItemAttributes.Directory : ItemAttributes.Archive; }
            set { }
        }

        public override DateTime CreationTimeUTC { get { return Info.CreationTimeUtc; } set { Info.CreationTimeUtc = value; } }
        public override DateTime LastAccessTimeUTC { get { return Info.LastAccessTimeUtc; } set { Info.LastAccessTimeUtc = value; } }
        public override DateTime LastWriteTimeUTC { get { return Info.LastWriteTimeUtc; } set { Info.LastWriteTimeUtc = value; } }

        /// <summary>
        /// Moves the item to the orion path given; an existing target is replaced only with overwrite.
        /// </summary>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            string target = OrionSession.Local(path).TrimEnd('\\', '/');
            if (File.Exists(target) || Directory.Exists(target))
            {
                if (!overwrite)
                    ThrowAlreadyExistsException();
                OrionSession.Folder.Folder(path).Delete();
            }
            if (modifiedTimeUTC.HasValue)
                LastWriteTimeUTC = modifiedTimeUTC.Value;
            if (this is IFolder)
                Directory.Move(FullName.TrimEnd('\\', '/'), target);
            else
                File.Move(FullName, target);
        }

        public override string ToString()
        {
            return TransportPath;
        }
    }

    public class OrionFolder : OrionItem, IFolder
    {
        public OrionFolder(OrionSession session, string path)
            : base(session, path.EndsWith("\\") ? path : path + "\\")
        {
        }

        protected override FileSystemInfo Info { get { return new DirectoryInfo(FullName); } }

        /// <summary>
        /// Deletes the folder with what it holds; a missing item is no error.
        /// </summary>
        public override void Delete()
        {
            if (Directory.Exists(FullName))
                Directory.Delete(FullName, true);
            else if (System.IO.File.Exists(FullName.TrimEnd('\\', '/')))
                System.IO.File.Delete(FullName.TrimEnd('\\', '/'));
        }

        public void Create()
        {
            Directory.CreateDirectory(FullName);
        }

        public IFile File(string name)
        {
            return new OrionFile(OrionSession, PathHelper.Combine(TransportPath, name, '\\'));
        }

        public IFolder Folder(string name)
        {
            return new OrionFolder(OrionSession, PathHelper.Combine(TransportPath, name, '\\'));
        }

        public IItems<IItem> Items(FilterBy by = FilterBy.Files | FilterBy.Folders, string find = "*")
        {
            return new OrionFolderItems(this, by, find);
        }

        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.Files | FilterBy.Folders, string find = "*")
        {
            return Task.Factory.StartNew(() => Items(by, find), cancellationToken);
        }
    }

    public class OrionFile : OrionItem, IFile
    {
        public OrionFile(OrionSession session, string path)
            : base(session, path)
        {
        }

        protected override FileSystemInfo Info { get { return new FileInfo(FullName); } }

        public string Extension { get { return System.IO.Path.GetExtension(Name); } }

        public override void Delete()
        {
            File.Delete(FullName);
        }

        public IStream OpenRead()
        {
            return new OrionStream(this, new FileStream(FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        /// <summary>
        /// An existing file is replaced only with overwrite.
        /// </summary>
        public IStream OpenWrite(bool overwrite = false)
        {
            if (Exists && !overwrite)
                ThrowAlreadyExistsException();
            return new OrionStream(this, new FileStream(FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
        }

        public void Copy(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            using (IStream stream = source.OpenRead())
                Copy(source, stream, cancellationToken, overwrite, notify);
        }

        public Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            return Task.Factory.StartNew(() => Copy(source, cancellationToken, overwrite, notify), cancellationToken);
        }

        /// <summary>
        /// Copies the stream into the file, reporting the bytes copied to notify with notifyItem.
        /// </summary>
        public void Copy(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            using (IStream destination = OpenWrite(overwrite))
                destination.Write(sourceStream, cancellationToken, notify == null ? null : new CopyProgressDelegate<ulong, ulong>((copied, total) => notify(notifyItem, copied, total)));
        }

        public Task CopyAsync(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            return Task.Factory.StartNew(() => Copy(notifyItem, sourceStream, cancellationToken, overwrite, notify), cancellationToken);
        }
    }

    public class OrionStream : BaseFileStream
    {
        private readonly IFile _file;
        private readonly FileStream _stream;

        public OrionStream(IFile file, FileStream stream)
        {
            _file = file;
            _stream = stream;
        }

        public override ulong Size { get { return (ulong)_stream.Length; } }

        public override Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => _stream.Read(buffer, 0, count), cancellationToken);
        }

        public override Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null)
        {
            return Task.Factory.StartNew(() => Write(buffer, count, lastModified), cancellationToken);
        }

        public override int Write(byte[] array, int count, DateTime? lastModified = null)
        {
            _stream.Write(array, 0, count);
            return count;
        }

        public override ulong Seek(ulong offset, uint origin = (int)SeekOrigin.Begin)
        {
            return (ulong)_stream.Seek((long)offset, (SeekOrigin)origin);
        }

        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
                _stream.Dispose();
            Disposed = true;
        }
    }

    public class OrionFolderItems : BaseItems
    {
        private IEnumerator<FileSystemInfo> _entries;

        public OrionFolderItems(OrionFolder folder, FilterBy by, string find)
        {
            Init(folder, by, find);
            Reset();
        }

        protected override IItem CreateFolderItem(string name)
        {
            return Folder.Folder(name);
        }

        protected override IItem CreateFileItem(string name, ulong bytes)
        {
            return Folder.File(name);
        }

        public override bool MoveNext()
        {
            while (_entries.MoveNext())
            {
                FileSystemInfo entry = _entries.Current;
                if (MatchFilter(entry.Name, entry is DirectoryInfo, entry is FileInfo ? (ulong)((FileInfo)entry).Length : 0))
                    return true;
            }
            return false;
        }

        public override void Reset()
        {
            _entries = new DirectoryInfo(Folder.FullName).EnumerateFileSystemInfos().ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// The changes of the share since a cursor: each cursor names a snapshot of the share kept
    /// beside it; an empty or unknown cursor reports every item.
    /// </summary>
    public class OrionJournal : IJournal
    {
        private readonly OrionSession _session;

        public OrionJournal(OrionSession session)
        {
            _session = session;
            PendingChangesEvent = new AutoResetEvent(false);
            NotifyChangesEvent = new AutoResetEvent(false);
        }

        public string JournalID { get { return _session.Identifier; } }
        public string Cursor { get; set; }
        public ISession Session { get { return _session; } }
        public AutoResetEvent PendingChangesEvent { get; private set; }
        public AutoResetEvent NotifyChangesEvent { get; private set; }

        private string Share { get { return _session.Folder.FullName; } }

        private string Snapshots
        {
            get { return Path.Combine(_session.HostFolder, ".journal", Path.GetFileName(Share.TrimEnd('\\', '/'))); }
        }

        public bool InitializeForPlayback()
        {
            return true;
        }

        public void NotifyChanges(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            Directory.CreateDirectory(Snapshots);
            string file = Path.Combine(Snapshots, Cursor ?? "");
            var before = IsValidCursor(Cursor) ? File.ReadAllLines(file).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1]) : null;
            var now = new DirectoryInfo(Share).EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
                .ToDictionary(i => i.FullName.Substring(Share.Length).Replace('/', '\\').Trim('\\') + (i is DirectoryInfo ? "\\" : ""),
                    i => (i is FileInfo ? ((FileInfo)i).Length : 0) + "|" + i.LastWriteTimeUtc.Ticks);
            foreach (var item in now.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                string old = null;
                if (before != null && before.TryGetValue(item.Key, out old) && old == item.Value)
                    continue;
                if (cancellationToken.IsCancellationRequested)
                    return;
                callback(Item(item.Key), old == null ? ChangeReasons.FileCreate : ChangeReasons.DataOverwrite);
            }
            if (before != null)
                foreach (string deleted in before.Keys.Where(k => !now.ContainsKey(k)).OrderBy(k => k, StringComparer.Ordinal))
                    callback(Item(deleted), ChangeReasons.FileDelete);
            string cursor = (Directory.GetFiles(Snapshots).Length + 1).ToString();
            File.WriteAllLines(Path.Combine(Snapshots, cursor), now.Select(p => p.Key + "\t" + p.Value));
            Cursor = cursor;
        }

        public Task NotifyChangesAsync(ChangeNotificationHandler callback, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew(() => NotifyChanges(callback, cancellationToken), cancellationToken);
        }

        public int CompareCursor(string cursor)
        {
            int mine, theirs;
            int.TryParse(Cursor, out mine);
            int.TryParse(cursor, out theirs);
            return mine.CompareTo(theirs);
        }

        public bool IsValidCursor(string cursor)
        {
            return !string.IsNullOrEmpty(cursor) && File.Exists(Path.Combine(Snapshots, cursor));
        }

        public void Dispose()
        {
        }

        private IItem Item(string relative)
        {
            return relative.EndsWith("\\") ? (IItem)_session.Folder.Folder(relative) : _session.Folder.File(relative);
        }
    }
}

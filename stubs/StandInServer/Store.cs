// Part of the stand-in server: a folder on disk served as a cloud storage, with the snapshots
// that change journals (cursors) are computed from.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StandInServer
{
    public class Store
    {
        private readonly string _snapshots;

        /// <param name="folder">files/ holds the storage; snapshots/ the states that cursors name</param>
        public Store(string folder)
        {
            Root = Path.GetFullPath(Path.Combine(folder, "files"));
            _snapshots = Path.Combine(folder, "snapshots");
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(_snapshots);
        }

        public string Root { get; private set; }

        /// <summary>
        /// The local path of a storage path ("/a/b"); ".." is refused.
        /// </summary>
        public string Local(string path)
        {
            string[] parts = (path ?? "/").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Contains(".."))
                throw new ArgumentException(path);
            return Path.Combine(new[] { Root }.Concat(parts).ToArray());
        }

        /// <summary>
        /// The file or folder at a storage path, or null.
        /// </summary>
        public FileSystemInfo Find(string path)
        {
            string local = Local(path);
            if (Directory.Exists(local))
                return new DirectoryInfo(local);
            return File.Exists(local) ? new FileInfo(local) : null;
        }

        public string PathOf(FileSystemInfo item)
        {
            return "/" + item.FullName.Substring(Root.Length).Replace('\\', '/').Trim('/');
        }

        public long Used()
        {
            return Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        /// <summary>
        /// Every item now: its storage path and "isDirectory|size|write time".
        /// </summary>
        public Dictionary<string, string> State()
        {
            return new DirectoryInfo(Root).EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
                .ToDictionary(PathOf, i => string.Format("{0}|{1}|{2}", i is DirectoryInfo, i is FileInfo ? ((FileInfo)i).Length : 0, i.LastWriteTimeUtc.Ticks));
        }

        /// <summary>
        /// The state a cursor names, or null for an unknown cursor.
        /// </summary>
        public Dictionary<string, string> Load(string cursor)
        {
            int number;
            string file = Path.Combine(_snapshots, cursor ?? "");
            if (!int.TryParse(cursor, out number) || !File.Exists(file))
                return null;
            return File.ReadAllLines(file).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1]);
        }

        /// <summary>
        /// Keeps a state and returns the cursor that names it.
        /// </summary>
        public string Save(Dictionary<string, string> state)
        {
            lock (this)
            {
                string cursor = (Directory.GetFiles(_snapshots).Length + 1).ToString();
                File.WriteAllLines(Path.Combine(_snapshots, cursor), state.Select(p => p.Key + "\t" + p.Value));
                return cursor;
            }
        }

        /// <summary>
        /// The items created or changed from before to now (with their state now) and the deleted
        /// ones (with their state before, and null now), in path order. From no state, every item.
        /// </summary>
        public SortedDictionary<string, Tuple<string, string>> Changes(Dictionary<string, string> before, Dictionary<string, string> now)
        {
            var changes = new SortedDictionary<string, Tuple<string, string>>(StringComparer.Ordinal);
            foreach (var item in now)
            {
                string old = null;
                if (before == null || !before.TryGetValue(item.Key, out old) || old != item.Value)
                    changes[item.Key] = Tuple.Create(old, item.Value);
            }
            if (before != null)
                foreach (var deleted in before.Where(p => !now.ContainsKey(p.Key)))
                    changes[deleted.Key] = Tuple.Create(deleted.Value, (string)null);
            return changes;
        }
    }
}

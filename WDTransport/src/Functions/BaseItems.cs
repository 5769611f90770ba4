using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WDTransport.Functions
{
    /// <summary>
    /// The listing of a folder, filtered by kind and by a wildcard pattern; it enumerates itself.
    /// Subclasses call Init, and Reset when their listing is ready.
    /// </summary>
    public abstract class BaseItems : IItems<IItem>
    {
        protected IFolder Folder { get; set; }
        protected FilterBy FilterBy { get; set; }
        protected Regex Pattern { get; set; }
        protected IItem Item { get; set; }
        protected bool Disposed { get; set; }

        protected void Init(IFolder folder, FilterBy by, string find)
        {
            Folder = folder;
            FilterBy = by;
            Pattern = new Regex("^" + Regex.Escape(string.IsNullOrEmpty(find) ? "*" : find).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        protected abstract IItem CreateFolderItem(string name);
        protected abstract IItem CreateFileItem(string name, ulong bytes);

        /// <summary>
        /// Sets Item to the entry when its name fits the pattern and its kind the filter.
        /// </summary>
        protected bool MatchFilter(string name, bool isDirectory, ulong bytes)
        {
            Item = null;
            if (!Pattern.IsMatch(name))
                return false;
            if (isDirectory && (FilterBy & FilterBy.Folders) == FilterBy.Folders)
                Item = CreateFolderItem(name);
            else if (!isDirectory && (FilterBy & FilterBy.Files) == FilterBy.Files)
                Item = CreateFileItem(name, bytes);
            return Item != null;
        }

        public abstract bool MoveNext();
        public abstract void Reset();

        public IItem Current
        {
            get { return Item; }
        }

        object IEnumerator.Current
        {
            get { return Item; }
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
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            Disposed = true;
        }
    }
}

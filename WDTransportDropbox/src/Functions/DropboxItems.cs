using System;
using WDTransport.Functions;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// Collection of DropboxItem instances, being a list of the contents of a DropboxFolder
    /// </summary>
    public class DropboxItems
        : BaseItems
    {
        /// <summary>
        /// Info object for the folder
        /// </summary>
        public  FolderInfoItem FolderInfo { get; set; }

        /// <summary>
        /// Local status enumerator
        /// </summary>
        protected IEnumerator MetaEnumerator;

        /// <summary>
        /// Base constructor part one
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="by"></param>
        /// <param name="find"></param>
        public DropboxItems (IFolder folder, FilterBy by = FilterBy.Files | FilterBy.Folders, string find = "*")
        {
            // Reset runs in the constructor, so building the collection makes a remote listing
            // call at once.
            Init(folder, by, find);
            Reset();
        }

        /// <summary>
        /// Destructor
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Only the enumerator reference is dropped; it holds no unmanaged resources.
            if(!Disposed && MetaEnumerator != null)
                MetaEnumerator = null;

            Item= null;
            Disposed = true;
        }

        protected override IItem CreateFolderItem(string name)
        {
            return new DropboxFolder(name, Folder);
        }

        protected override IItem CreateFileItem(string name, ulong bytes)
        {
            return new DropboxFile(name, Folder, bytes);
        }

        /// <summary>
        /// Match a Dropbox metadata item against our filter
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        protected bool MatchFilter(FileInfoItem item)
        {
            // The name is the last non-empty segment, so a trailing slash on a folder path does no
            // harm.
            var split = item.Path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            var name = split.Last();
            ulong bytes;
            // A missing or unparsable byte count is taken as zero for filtering.
            if(!UInt64.TryParse(item.Bytes, out bytes)) bytes = 0;
            return MatchFilter(name, item.IsDir, bytes);
        }

        /// <summary>
        /// Retrieve the next item that matches our search expression and filter
        /// </summary>
        /// <returns>True if a new item is available (and now in Item property)</returns>
        public override bool MoveNext()
        {
            // Try to find a match in the folder - any match...
            bool moved = false;
            // Skips entries that fail the filter until a match is found or the listing ends.
            if(MetaEnumerator != null && MetaEnumerator.MoveNext())
            {
                // Try to match (when we have a match, we return true unless there is an exception)
                while(!(moved = MatchFilter(MetaEnumerator.Current as FileInfoItem)))
                {
                    // Can't find a match? We've finished...
                    if(!MetaEnumerator.MoveNext())
                        break;
                }
            }
            // A match only counts when the base class has set Item; a match with no Item still
            // ends enumeration.
            return moved && Item != null;
        }

        /// <summary>
        /// Reset our internal folder item retrieval enumerators
        /// </summary>
        public override void Reset()
        {
            // Wipe the folder view
            MetaEnumerator = null;
            // Each Reset lists the folder again, asking for up to 25000 entries, rather than
            // reusing an earlier listing.
            Item = null;
            
            // Read the contents of the folder...
            FolderInfo = DropboxAPI.GetFolderMetadata(Folder.Session, Folder.FullName, 25000, null, true);
            // Create the enumerator for the new folder...
            MetaEnumerator = FolderInfo.Contents.GetEnumerator();
        }
    }
}

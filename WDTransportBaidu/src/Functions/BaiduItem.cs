using System;
using System.Linq;
using System.IO;
using WDTransport.Factories;
using WDTransportBaidu.Factories;
using ElsaVio.DataContracts;

namespace WDTransportBaidu.Functions
{
    public class BaiduItem : WDTransport.Functions.BaseItem
    {
        private DateTime creationTimeUTC;
        private DateTime lastAccessTimeUTC;

        public override bool Exists 
        { 
            get
            {
                // A null metadata result means the item is absent; an item marked deleted also
                // counts as absent.
                bool exists = false;
                var item = new ElsaVio.Item(BaiduApiSession);
                MetaData data = item.GetMetaData(ApiPath);
                if(data != null)
                {
                    exists = !data.IsDeleted;
                    // Caches the times and size fetched here so later metadata reads need no
                    // second call.
                    SetMetaData(data);
                }
                
                return exists;
            }
            // Writes are ignored on purpose, because existence always comes from the service.
            set
            {
                // For reading is Exists only.
            }
        }

        /// <summary>
        /// Returns the BaiduSession.
        /// </summary>
        public BaiduSession BaiduSession
        {
            get
            {
                return Session as BaiduSession;
            }
        }

        /// <summary>
        /// Returns the underlying BaiduApiSession.
        /// </summary>
        protected ElsaVio.Session BaiduApiSession
        {
            get
            {
                return BaiduSession.BaiduApiSession;
            }
        }

        /// <summary>
        /// Moves the Folder/File to the given path.
        /// </summary>
        /// <param name="path">The new path.</param>
        /// <param name="overwrite">True to overwrite an existing file.</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            // Files and folders override this with their own moves.
            throw new NotImplementedException();
        }            

        #region Metadata

        /// <summary>
        /// The file attributes.
        /// </summary>
        public override WDTransport.Functions.ItemAttributes Attributes { get; set; }

        /// <summary>
        /// The creation time in UTC.
        /// </summary>
        public override DateTime CreationTimeUTC 
        { 
            get
            {
                // Fetches metadata from the service on first read if the time is still unset.
                CheckMetaData();
                return creationTimeUTC;
            }
            set
            {
                creationTimeUTC = value;
            }
        }

        /// <summary>
        /// The LastAccessTimeUTC
        /// </summary>
        public override DateTime LastAccessTimeUTC 
        { 
            get
            {
                CheckMetaData();
                return lastAccessTimeUTC;
            }
            set
            {
                lastAccessTimeUTC = value;
            }
        }

        /// <summary>
        /// The LastWriteTimeUTC
        /// </summary>
        public override DateTime LastWriteTimeUTC { get; set; }

        /// <summary>
        /// The size of the file.
        /// </summary>
        public override ulong Size { get; set; }
        #endregion Metadata

        /// <summary>
        /// Access to the Path helper that abstracts the Path class for WebDrive.
        /// </summary>
        public override WDTransport.Functions.IPath PathHelper
        {
            get
            {
                return BaiduSession.PathHelper;
            }
        }

        /// <summary>
        /// Setup the path by taking the base/parent path if it's a relative path,
        /// or the path is anchored to the drive.
        /// </summary>
        /// <param name="path">The path to append.</param>
        /// <example>This works:
        /// 
        /// "/" + "/" == "/"
        /// "/" + "\\" == "/"
        /// "\\" + "/" == "/"
        /// "\\" + "\\" == "/"
        /// "/folder" + "/file" == "/folder/file"
        /// "/folder" + "\\file" == "/folder/file"
        /// "\\folder" + "/file" == "\\folder/file"
        /// "\\folder" + "\\file" == "\\folder\\file"
        /// "/" + "\\folder/file" = "/folder/file"
        /// "\\" + "/folder\\file" = "\\folder\\file"
        /// </example>
        protected void SetPath(string path)
        {
            // Slashes are normalised only for the rooted test; the stored name keeps the caller's
            // separators until the replacements below.
            string normalized = path.Replace(@"\", "/");
            if(PathHelper.IsRooted(normalized))
            {
                // Root the path.
                FullName = path;
            }
            else
            {
                // Append myself to original path.
                string friendlyPath = PathHelper.GetFriendlyPath(path);
                string parentPath = Parent.FullName;
                // Ensures exactly one separator between parent and child, e.g. "\a" + "b" gives
                // "\a\b".
                if(!parentPath.EndsWith(@"\"))
                {
                    parentPath += @"\";
                }
                FullName = parentPath + friendlyPath;
            }

            // Get API path
            FullName = FullName.Replace("/", @"\");
            // Collapses doubled separators left by the join, e.g. "\a\\b" becomes "\a\b"; a single
            // pass leaves "\\\\" as "\\".
            FullName = FullName.Replace(@"\\", @"\");

            // Transport name
            TransportPath = FullName;
            // Name is the last segment; for a path ending in a separator it is empty.
            Name = System.IO.Path.GetFileName(FullName);
        }

        /// <summary>
        /// Set the API path using the API path helper from the given transport path.
        /// </summary>
        /// <param name="path">The transport path.</param>
        /// <returns>The API path.</returns>
        internal string GetApiPath(string path)
        {
            // Throws NullReferenceException if the session's path helper is not a BaiduPath.
            BaiduPath baiduPath = PathHelper as BaiduPath;
            return baiduPath.GetApiPath(path);
        }

        /// <summary>
        /// Set the API path from the transport path, obtained from the path helper.
        /// </summary>
        internal string ApiPath
        {
            get
            {
                return GetApiPath(TransportPath);
            }
        }

        /// <summary>
        /// Checks the meta data and retrieves it if it hasn't been set already.
        /// </summary>
        protected void CheckMetaData()
        {
            // MinValue acts as the "not loaded" marker, so a real time at that value would trigger
            // a fetch on every read.
            if(creationTimeUTC == DateTime.MinValue ||
               lastAccessTimeUTC == DateTime.MinValue)
            {                     
                var baiduFile = new ElsaVio.File(BaiduApiSession);
                MetaData metaData = baiduFile.GetMetaData(ApiPath);
                // Throws if the service returns no metadata, because SetMetaData reads it without
                // a null check.
                SetMetaData(metaData);
            }
        }

        /// <summary>
        /// Sets the Metadata using the given API MetaData class.
        /// </summary>
        /// <param name="metaData">The MetaData.</param>
        internal void SetMetaData(MetaData metaData)
        {
            // Service times are Unix seconds, e.g. 86400 gives 1970-01-02 00:00 UTC.
            DateTime unixStartTime = new DateTime(1970, 1, 1, 0, 0, 0);
            CreationTimeUTC = unixStartTime.AddSeconds(metaData.CreationTime);
            LastWriteTimeUTC = unixStartTime.AddSeconds(metaData.ModifiedTime);
            // The service gives no access time, so the modified time stands in for it.
            LastAccessTimeUTC = LastWriteTimeUTC; // Lazy...
            Size = metaData.Size;
        }

        /// <summary>
        /// Tostring returns the transport path.
        /// </summary>
        /// <returns>The transport path.</returns>
        public override string ToString()
        {
            return TransportPath;
        }


        /// <summary>
        /// Deletes the Item.
        /// </summary>
        public override void Delete()
        {
            // Deleting a missing item is a silent no-op.
            if(Exists)
            {
                var file = new ElsaVio.File(BaiduApiSession);
                file.Delete(ApiPath);
            }
        }
    }
}

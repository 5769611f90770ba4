using System;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Functions;
using System.Text;
using System.Linq;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// Remote Dropbox folder; names and transport paths always end in the host directory separator.
    /// </summary>
    public class DropboxFolder
        : DropboxItem
        , IFolder
    {
        /// <summary>
        /// Base URL of the Dropbox endpoint
        /// </summary>
        public static string BaseUrl
        {
            get;
            internal set;
        }

        /// <summary>
        /// Static/class constructor
        /// </summary>
        static DropboxFolder()
        {
            // Copied once when the type is first used; later changes to DropboxAPI.BaseURL are not
            // picked up here.
            BaseUrl = DropboxAPI.BaseURL;
        }

        /// <summary>
        /// Function to retrieve DropboxItems
        /// </summary>
        private Func<IFolder, FilterBy, string, IItems<IItem>> asyncItems = new Func<IFolder, FilterBy, string, IItems<IItem>>(
            (IFolder folder, FilterBy by, string find) =>
            {
                return new DropboxItems(folder, by, find);
            }
        );

        /// <summary>
        /// Preload the contents of this folder. 
        /// </summary>
        private FileInfoItem[] _contents;
 
        /// <summary>
        /// Dropbox folder instance - represents an instance of a remote folder
        /// </summary>
        /// <param name="name">Qualified or relative path on Dropbox</param>
        /// <param name="parent">Parent Dropbox folder</param>
        public DropboxFolder(string name, IFolder parent)
        {
            // Trailing slashes are removed so the last segment can be taken as the name;
            // TransportPath gets one separator added back.
            Name = name.TrimEnd("\\/".ToCharArray());

            Session = parent.Session;
            Parent = parent;
            if(PathHelper.IsRooted(name))
                TransportPath = Name + System.IO.Path.DirectorySeparatorChar;
            else
                TransportPath = parent.TransportPath + Name + System.IO.Path.DirectorySeparatorChar;

            // Name gets only the last part of the path - converted to correct case...
            var index = Name.LastIndexOfAny("\\/".ToCharArray()) + 1;
            // Example: "a/b/c/" trims to "a/b/c", index is 4, and Name becomes "c" plus the
            // separator.
            Name = TransportName = Name.Substring(index) + System.IO.Path.DirectorySeparatorChar;

            // Separate path/filename and ensure trailing slash is kept
            index = TransportPath.IndexOfAny("\\/".ToCharArray());

            // FullName is the Dropbox-side path, made from the session base path and the transport
            // path.
            FullName = DropboxAPI.ConvertPath(Session.BasePath, TransportPath);
        }

        /// <summary>
        /// Retrieve a subfolder
        /// </summary>
        /// <param name="name">Name of subfolder</param>
        /// <returns>The subfolder if it exists, otherwise null or exception</returns>
        public virtual IFolder Folder(string name)
        {
            if(PathHelper.IsRooted(name))
            {
                // The first token is the root and is skipped; the remaining tokens are joined onto
                // the session base path.
                string[] splits = PathHelper.Tokenize(name).ToArray();
                if(splits.Length > 0)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.Append(Session.BasePath);
                    for(int index = 1; index < splits.Length; index++)
                        builder.AppendFormat("{0}", splits[index]);
                    // Rooted paths build the folder from the session, not from this folder.
                    return new DropboxFolder(builder.ToString(), Session);
                }

                return new DropboxFolder(name, Session);
            }
            return new DropboxFolder(DropboxAPI.ConvertPath(Session.BasePath, name), this);
        }

        /// <summary>
        /// Retrieve a file in the folder
        /// </summary>
        /// <param name="name">Name of file</param>
        /// <returns>The file if it exists, otherwise null or exception</returns>
        public virtual IFile File(string name)
        {
            // A rooted path with only one token drops through and is treated like a relative name.
            if(PathHelper.IsRooted(name))
            {
                string[] splits = PathHelper.TokenizeNoSlash(name).ToArray();

                // We also need to chop off the filename at the end...
                if(splits.Length > 1)
                {

                    StringBuilder builder = new StringBuilder();
                    builder.Append(Session.BasePath);

                    // We don't want the last entry - the file...
                    int index;
                    // Runs from 1 to length minus 2: skips the root token and the final file name,
                    // adding a backslash after each folder.
                    for(index = 1; index < splits.Length - 1; index++)
                        builder.AppendFormat("{0}\\", splits[index]);

                    // To construct a file we need a folder relative to the current folder
                    DropboxFolder temp = new DropboxFolder(builder.ToString(), Session);
                    // The last token is the file name, inside a folder built from the rooted path.
                    return new DropboxFile(splits[splits.Length - 1], temp);
                }
            }

            return new DropboxFile(DropboxAPI.ConvertPath(Session.BasePath, name), this);
        }

        /// <summary>
        /// Dropbox session
        /// </summary>
        /// <param name="name"></param>
        /// <param name="session"></param>
        public DropboxFolder(string name, WDTransport.Factories.ISession session)
        {
            Session = session;
            Name = name.TrimEnd("\\/".ToCharArray());
            if(PathHelper.IsRooted(name))
            {
                TransportPath = Name + System.IO.Path.DirectorySeparatorChar;
            }
            else
                TransportPath = session.BasePath + Name + System.IO.Path.DirectorySeparatorChar;
            var index = Name.LastIndexOfAny("\\/".ToCharArray()) + 1;
            Name = TransportName = Name.Substring(index) + System.IO.Path.DirectorySeparatorChar;

            // Path (no file as folders are never really files)
            FullName = DropboxAPI.ConvertPath(Session.BasePath, TransportPath);
        }

        /// <summary>
        /// Get the contents of this folder
        /// </summary>
        public FileInfoItem[] Contents
        {
            // Loaded lazily; if the metadata call fails, this stays null and every read tries
            // again.
            get
            {
                // If we've not collected them before, let's do it now...
                if(_contents == null)
                    GetMetadata();
                
                return _contents;
            }
            set
            {
                _contents = value;
            }
        }

        protected override void GetMetadata()
        {
            try
            {
                // Asks for up to 10000 entries, with contents included, so one call gives both
                // attributes and the listing.
                var item = DropboxAPI.GetFolderMetadata(Session, FullName, 10000, null, true);
                if(item != null)
                {
                    // One server modified time fills all three timestamps.
                    CreationTimeUTC = LastAccessTimeUTC = LastWriteTimeUTC = DateTime.FromFileTimeUtc(DateTime.Parse(item.Modified).ToFileTimeUtc());
                    Attributes = ItemAttributes.Normal | ItemAttributes.Directory;
                    Size = Convert.ToUInt64(item.Bytes);

                    // Also store the folder contents...
                    Contents = item.Contents;
                }
            }
            catch { }
        }

        public void Create()
        {
            DropboxAPI.CreateFolder(Session, FullName);
        }

        public override void Delete()
        {
            DropboxAPI.Delete(Session, FullName, true);
        }

        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            DropboxAPI.Move(Session, FullName, DropboxAPI.ConvertPath(Session.BasePath, path), overwrite, modifiedTimeUTC);
        }

        public IItems<IItem> Items(FilterBy by = FilterBy.Files | FilterBy.Folders, string find = "*")
        {
            return new DropboxItems(this, by, find);
        }

        public Task<IItems<IItem>> ItemsAsync(CancellationToken cancellationToken, FilterBy by = FilterBy.Files | FilterBy.Folders, string find = "*")
        {
            return Task.Factory.StartNew<IItems<IItem>>(() =>
            {
                return asyncItems(this, by, find);
            }, cancellationToken);
        }
    }
}

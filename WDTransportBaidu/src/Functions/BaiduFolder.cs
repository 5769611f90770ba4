using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Factories;

namespace WDTransportBaidu.Functions
{
    public class BaiduFolder : BaiduItem, WDTransport.Functions.IFolder
    {
        /// <summary>
        /// The root constructor that builds the root (e.g. mydrive://{GUID}/)
        /// </summary>
        public BaiduFolder(ISession session)
        {
            // The root is its own Root and has no Parent; code that walks up through Parent must
            // stop at null.
            Root = this;
            Session = session;
            Name = string.Empty;
            Parent = null;              // root doesn't have a parent.
            FullName = session.BasePath;
            TransportPath = FullName;

            // For root, the drive name becomes the transport name.
            InitFolderTransportName();  // For root, the folder/drive name is the transportname
        }

        /// <summary>
        /// Constructor used for implicit normalized item (e.g. when Folder.Folder is created).
        /// </summary>
        /// <param name="parent">The parent folder.</param>
        /// <param name="path">The path to the item.</param>
        public BaiduFolder(WDTransport.Functions.IFolder parent, string path)
        {
            Root = parent.Root;
            Parent = parent;
            Session = parent.Session;
            SetPath(path);
            // Folders always keep a trailing separator, so child joins in SetPath do not double
            // it.
            FullName = BaiduPath.SetEndingSlash(FullName);

            // trailing slash check.
            TransportPath = BaiduPath.SetEndingSlash(TransportPath);

            InitFolderTransportName();  // For root, the folder/drive name is the transportname
        }

        /// <summary>
        /// Constructor with normalized path coming from filtered results (e.g. through Folder.Items).
        /// </summary>
        protected BaiduFolder(ISession session, string path)
        {
            Root = session.Folder;
            Session = session;
            // FullName gets a trailing separator while TransportPath keeps the incoming form, so
            // ApiPath follows the caller's spelling.
            FullName = BaiduPath.SetEndingSlash(path);
            TransportPath = path;   // Should stay with incoming path.
            // A path ending in a separator yields an empty Name here.
            Name = System.IO.Path.GetFileName(path);
            InitFolderTransportName();  // For root, the folder/drive name is the transportname

            // These folders have no Parent, so relative lookups from them that climb to the parent
            // fail.
            Parent = null;          // We don't have one in our implementation.
        }

        /// <summary>
        /// Returns true if the folder exists, false otherwise.
        /// </summary>
        public override bool Exists
        {
            get
            {
                bool exists = false;

                var folder = new ElsaVio.Folder(BaiduApiSession);
                // Unlike the item version, this does not cache the metadata times.
                var metaData = folder.GetMetaData(ApiPath);
                if(metaData != null)
                {
                    exists = !metaData.IsDeleted;
                }
                
                return exists;
            }
        }

        /// <summary>
        /// Delete the item.
        /// </summary>
        /// <param name="recursive">True to remove items recursively.</param>
        public void Delete(bool recursive = false)
        {
            if(Exists)
            {
                var folder = new ElsaVio.Folder(BaiduApiSession);

                // A non-recursive delete lists the folder first and refuses if it holds any items.
                if(!recursive)
                {
                    var list = folder.List(ApiPath);
                    // Throws NullReferenceException if List returns null.
                    if(list.List.Length > 0)
                    {
                        throw new InvalidOperationException("Attempting a non-recursive delete to a folder with existing items.");
                    }
                }

                // Otherwise delete everything, or the folder is empty.
                folder.Delete(ApiPath);
            }
        }       

        /// <summary>
        /// Creates this folder.
        /// </summary>
        public void Create()
        {
            // Creating an existing folder is a no-op, not an error.
            if(!Exists)
            {
                var folder = new ElsaVio.Folder(BaiduApiSession);
                folder.Create(ApiPath);
            }
        }

        /// <summary>
        /// Retrieves a file relative to this location, or using the absolute path from the root.
        /// </summary>
        /// <param name="path">The file path to use.</param>
        /// <returns>A new IFile instance for the file.</returns>
        public WDTransport.Functions.IFile File(string path)
        {
            BaiduFile file;

            if(BaiduSession.IsPathRooted(path))
            {
                // Path is rooted, so let's instantiate from there.
                var tokens = PathHelper.TokenizeNoSlash(path).ToArray();
                // A single token is the root itself, so it falls through and the path is joined to
                // this folder.
                if(tokens.Length > 1)
                {
                    // Otherwise this IS the root.
                    StringBuilder sb = new StringBuilder();
                    // AppendFormat treats braces in BasePath as format items; a brace in the base
                    // path throws FormatException.
                    sb.AppendFormat(Session.BasePath);
                    // Skips token 0, the drive part replaced by BasePath, and the last token, the
                    // file name, e.g. root\a\b\f.txt gives BasePath + "a\b\".
                    for(int i = 1; i < tokens.Length - 1; i++)
                    {
                        sb.AppendFormat(@"{0}\", tokens[i]);
                    }

                    string basePath = sb.ToString();

                    BaiduFolder baseFolder = new BaiduFolder(Session, basePath);

                    // Size 0 here is a preset; Size will not refetch it, though OpenRead does.
                    file = new BaiduFile(baseFolder, tokens[tokens.Length - 1], 0);

                    return file;
                }
            }

            // From here going down, it's joined to this folder.
            file = new BaiduFile(Session, this, path);
            return file;
        }
        
        /// <summary>
        /// Retrieves a sub-folder located at the given folder path and its sub-paths.
        /// </summary>
        /// <param name="name">The folder to navigate or locate.</param>
        /// <returns>A new IFolder instance.</returns>
        public WDTransport.Functions.IFolder Folder(string name)
        {
            return new BaiduFolder(this, name);
        }

        /// <summary>
        /// Retrieves a list of items (Files and Folders) filtered by
        /// item kind and a search pattern.
        /// </summary>
        /// <param name="by">The kind of items to return.</param>
        /// <param name="find">The search pattern.</param>
        /// <returns>The matching items.</returns>
        public WDTransport.Functions.IItems<WDTransport.Functions.IItem> Items(WDTransport.Functions.FilterBy by = WDTransport.Functions.FilterBy.FilesFolders, string find = "*")
        {
            return new BaiduItems(this, by, find);
        }

        /// <summary>
        /// Asynchronous read of items with cancellation token and filter by support.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token that can be used to stop the searching enumeration.</param>
        /// <returns>A task for calling later or in parallel.</returns>
        public Task<WDTransport.Functions.IItems<WDTransport.Functions.IItem>> ItemsAsync(CancellationToken cancellationToken, WDTransport.Functions.FilterBy by = WDTransport.Functions.FilterBy.FilesFolders, string find = "*")
        {
            // The token only stops the task before it starts; enumeration itself is not cancelled.
            Func<WDTransport.Functions.IItems<WDTransport.Functions.IItem>> asyncItems = () => 
            {
                return Items(by, find);
            };

            Task<WDTransport.Functions.IItems<WDTransport.Functions.IItem>> task = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                return asyncItems();
            }, cancellationToken);

            return task;
        }

        /// <summary>
        /// Moves the Folder/File to the given path.
        /// </summary>
        /// <param name="path">The new path.</param>
        /// <param name="overwrite">True to overwrite an existing file.</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            // Resolved from the session root, as in the file move.
            var newFolder = Session.Folder.Folder(path);
            if(newFolder.Exists)
            {
                // Exists.... Delete, or fire exception.
                if(overwrite)
                {
                    newFolder.Delete();
                }
                else
                {
                    // Thrown before any API call, so nothing is moved when overwrite is false.
                    ThrowAlreadyExistsException();
                }
            }

            // We need to get the API path.
            var newPath = GetApiPath(path);

            var folder = new ElsaVio.Folder(BaiduApiSession);
            // An overwritten destination is already gone at this point, so a failed move loses it.
            folder.Move(ApiPath, newPath, modifiedTimeUTC);
        }
    }
}

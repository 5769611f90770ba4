using System;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// Representation of a file on a remote Dropbox device. Delegates to appropriate calls on the Rest endpoint
    /// </summary>
    public class DropboxFile
        : DropboxItem
        , IFile
    {
        /// <summary>
        /// Construct a new DropboxFile instance
        /// </summary>
        /// <param name="name">Name of the file on Dropbox</param>
        /// <param name="parent">Parent folder</param>
        public DropboxFile(string name, IFolder parent)
        {
            // Session and Root come from the parent, so a file always belongs to the same session
            // as its folder.
            Session = parent.Session;
            Parent = parent;
            // FullName is built with the host path separator, while TransportPath below is plain
            // concatenation and relies on the parent's TransportPath ending in a separator.
            FullName = System.IO.Path.Combine(Parent.FullName, name);
            Name = name;
            TransportPath = Parent.TransportPath + Name;
            Root = parent.Root;
        }

        /// <summary>
        /// Existing file on dropbox that is known to already exist and is known to be of size 'size'
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parent"></param>
        /// <param name="size"></param>
        public DropboxFile(string name, IFolder parent, ulong size)
            : this(name, parent)
        {
            // Size is taken on trust from the listing, so no remote metadata call is made for it.
            Size = size;
        }

        /// <summary>
        /// Extension
        /// </summary>
        public string Extension
        {
            get { return System.IO.Path.GetExtension(Name); }
        }
        
        /// <summary>
        /// Discover attributes for the file instance by visiting the remote Dropbox endpoint
        /// </summary>
        protected override void GetMetadata()
        {
            // Any failure, including a missing file or an unparsable date, is swallowed and leaves
            // the attributes as they were.
            try
            {
                var source = DropboxAPI.GetMetadata(Session, FullName);
                if (source != null)
                {
                    // Creation time comes from the client-side modified time, while write and
                    // access times come from the server's modified time.
                    CreationTimeUTC = DateTime.FromFileTimeUtc(DateTime.Parse(source.ClientMTime).ToFileTimeUtc());
                    LastAccessTimeUTC = LastWriteTimeUTC = DateTime.FromFileTimeUtc(DateTime.Parse(source.Modified).ToFileTimeUtc());
                    Attributes = ItemAttributes.Normal;
                    Size = Convert.ToUInt64(source.Bytes);
                }
            }
            catch { }
        }

        /// <summary>
        /// Copy stream data (and notify)
        /// </summary>
        /// <param name="notifyItem">Item being copied</param>
        /// <param name="source">Source stream</param>
        /// <param name="destination">Destination stream</param>
        /// <param name="token">Cancellation token</param>
        /// <param name="notify">Progress notification delegate</param>
        static void Copy(IItem notifyItem, IStream source, IStream destination, CancellationToken token, FileCopyProgressDelegate<IItem, ulong, ulong> notify)
        {
            // With no notify delegate the callback stays null and the copy runs without progress
            // reports.
            CopyProgressDelegate<ulong, ulong> callback = null;
            if(notify != null)
            {
                if(callback == null)
                    callback = ((copied, total) =>
                        {
                            notify(notifyItem, copied, total);
                        });
            }
            // Assumes the destination is a DropboxFileStream; any other IStream yields null here
            // and a NullReferenceException on the Write call.
            var dropboxDestination = destination as DropboxFileStream;
            dropboxDestination.Write(source, token, callback);
        }
        
        /// <summary>
        /// Copy from a stream
        /// </summary>
        /// <param name="notifyItem">Item being copied</param>
        /// <param name="source">Source stream</param>
        /// <param name="token">Cancellation token</param>
        /// <param name="overwrite">Whether to overwrite existing</param>
        /// <param name="notify">Progress notification delegate</param>
        void CopyStream(IItem notifyItem, IStream source, CancellationToken token, bool overwrite, FileCopyProgressDelegate<IItem, ulong, ulong> notify)
        {
            // Tracks whether the destination was opened, so a failure while opening leaves any
            // existing remote file alone.
            bool copied = false;
            try
            {
                using(IStream destination = OpenWrite(overwrite))
                {
                    // Set this as soon as we know we can open the output...
                    copied = true;
                    Copy(notifyItem, source, destination, token, notify);
                }
            }
            catch
            {
                // Only a copy that got as far as opening the destination deletes the partial
                // result, and the original exception is then rethrown unchanged.
                if(copied)
                    Delete();
                
                throw;
            }
        }

        /// <summary>
        /// Copy from a file
        /// </summary>
        /// <param name="source">Source file</param>
        /// <param name="token">Cancellation token</param>
        /// <param name="overwrite">Whether to overwrite existing</param>
        /// <param name="notify">Progress notification delegate</param>
        void CopyFile(IFile source, CancellationToken token, bool overwrite, FileCopyProgressDelegate<IItem, ulong, ulong> notify)
        {
            // Opening the source happens before the destination, so a failure to read the source
            // never deletes anything.
            bool copied = false;
            try
            {
                using(IStream fromStream = source.OpenRead())
                    using(IStream toStream = OpenWrite(overwrite))
                    {
                        // Set this as soon as we know we can open the output...
                        copied = true;
                        Copy(source, fromStream, toStream, token, notify);
                    }
            }
            catch
            {
                if(copied)
                    Delete();

                throw;
            }
        }

        /// <summary>
        /// Delete this file
        /// </summary>
        public override void Delete()
        {
            DropboxAPI.Delete(Session, FullName, true);
        }

        /// <summary>
        /// Without overwrite an existing file raises a COMException; with overwrite the old file is
        /// deleted before the new upload starts, so a failed upload leaves no file at all.
        /// </summary>
        void CheckOverwrite(bool overwrite)
        {
            if(Exists)
            {
                if(!overwrite)
                {
                    ThrowAlreadyExistsException();
                }
                Delete();
            }
        }
        
        /// <summary>
        /// Move this file to a new location
        /// </summary>
        /// <param name="path">Destination path</param>
        /// <param name="overwrite">True to overwrite existing file</param>
        /// <param name="modifiedTimeUTC">Optional modified time</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            // Either "/Dropbox/..." or "Dropbox\\..." - need it to be an absolute path...
            var destination = DropboxAPI.ConvertPath(Session.BasePath, path);
            // The converted destination path is passed on, along with the optional modified time.
            DropboxAPI.Move(Session, FullName, destination, overwrite, modifiedTimeUTC);
        }

        /// <summary>
        /// The overwrite check and any delete happen here, before a single byte is uploaded.
        /// </summary>
        public virtual IStream OpenWrite(bool overwrite = false)
        {
            CheckOverwrite(overwrite);
            return new DropboxFileStream(this);
        }

        public virtual IStream OpenRead()
        {
            // Reading goes straight to the API, which hands back the stream; no overwrite or
            // existence check happens.
            return DropboxAPI.OpenRead(Session, this);
        }

        /// <summary>
        /// Copy a file from one location to another
        /// </summary>
        /// <param name="source">The source file</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="overwrite">Whether destination file can be overwritten if it exists</param>
        /// <param name="notify">Optional notification</param>
        public void Copy(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            CopyFile(source, cancellationToken, overwrite, notify);
        }

        /// <summary>
        /// Copy a file from one location to another, asynchronously
        /// </summary>
        /// <param name="source">The source file</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="overwrite">Whether destination file can be overwritten if it exists</param>
        /// <param name="notify">Optional notification</param>
        /// <returns>A task to wait on</returns>
        public Task CopyAsync(IFile source, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            // Cancellation only stops the task if it has not started yet; once running, the token
            // is passed through to the copy.
            return Task.Factory.StartNew(() =>
            {
                CopyFile(source, cancellationToken, overwrite, notify);
            }, cancellationToken);
        }

        /// <summary>
        /// Copy from a stream
        /// </summary>
        /// <param name="notifyItem">Item being copied</param>
        /// <param name="sourceStream">The source stream</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="overwrite">Whether destination file can be overwritten if it exists</param>
        /// <param name="notify">Optional notification</param>
        public void Copy(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            CopyStream(notifyItem, sourceStream, cancellationToken, overwrite, notify);
        }
        
        /// <summary>
        /// Copy from a file from a stream
        /// </summary>
        /// <param name="notifyItem">Item being copied</param>
        /// <param name="sourceStream">The source stream</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="overwrite">Whether destination file can be overwritten if it exists</param>
        /// <param name="notify">Optional notification</param>
        /// <returns>A task representing the file copy</returns>
        public Task CopyAsync(IItem notifyItem, IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, FileCopyProgressDelegate<IItem, ulong, ulong> notify = null)
        {
            return Task.Factory.StartNew(() =>
            {
                CopyStream(notifyItem, sourceStream, cancellationToken, overwrite, notify);

            }, cancellationToken);
        }
    }
}

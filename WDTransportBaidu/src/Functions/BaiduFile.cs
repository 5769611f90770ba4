using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using WDTransport.Factories;
using ElsaVio.DataContracts;

namespace WDTransportBaidu.Functions
{
    public class BaiduFile : BaiduItem, WDTransport.Functions.IFile
    {
        private ulong? size;

        /// <summary>
        /// Constructor used for implicit normalized item (e.g. when Folder.File is created).
        /// </summary>
        /// <param name="parent">The parent folder.</param>
        /// <param name="path">The path to the item.</param>
        public BaiduFile(ISession session, WDTransport.Functions.IFolder parent, string path)
        {
            Session = session;
            Root = parent.Root;
            Parent = parent;
            SetPath(path);
        }

        /// <summary>
        /// Constructor with normalized path coming from filtered results (e.g. through Folder.Items).
        /// </summary>
        public BaiduFile(WDTransport.Functions.IFolder parent, string path, ulong size)
        {
            // Presetting the size from the listing avoids a metadata call when Size is read.
            Size = size;
            Parent = parent;
            Root = parent.Root;
            Session = parent.Session;
            SetPath(path);
        }

        /// <summary>
        /// Gets/sets the SIZE property of the class. (Gets through GetMetaData if the size is not yet set)
        /// </summary>
        public override ulong Size
        {
            get
            {
                // A null size means it has not been fetched yet; a size of 0 counts as known.
                if(!size.HasValue)
                {
                    InitSize();
                }

                return size.Value;
            }
            set
            {
                size = value;
            }
        }

        /// <summary>
        /// Moves the Folder/File to the given path.
        /// </summary>
        /// <param name="path">The new path.</param>
        /// <param name="overwrite">True to overwrite an existing file.</param>
        public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null)
        {
            // Resolved from the session root so that relative destinations are read against the
            // drive root.
            var newFile = Session.Folder.File(path);
            if(newFile.Exists)
            {
                // Exists.... Delete, or fire exception.
                if(overwrite)
                {
                    // The existing destination is deleted before the move, so if the move then
                    // fails the old file is lost.
                    newFile.Delete();
                }
                else
                {
                    ThrowAlreadyExistsException();
                }
            }

            // The destination is converted to an API path only after the overwrite check has
            // passed.
            var newPath = GetApiPath(path);

            var file = new ElsaVio.File(BaiduApiSession);
            file.Move(ApiPath, newPath, modifiedTimeUTC);
        }

        /// <summary>
        /// Returns the file extension.
        /// </summary>
        public string Extension
        {
            get
            {
                return Path.GetExtension(Name);
            }
        }

        /// <summary>
        /// Opens the file for writing.
        /// 
        /// If the file exists it is deleted when overwriting is allowed, otherwise an exception is thrown.
        /// </summary>
        /// <param name="overwrite">True to allow overwriting, false otherwise.</param>
        /// <returns>The stream to write bytes to the file.</returns>
        public WDTransport.Functions.IStream OpenWrite(bool overwrite = false)
        {
            // Exists also refreshes the cached metadata as a side effect.
            if(Exists)
            {
                // Exists.... Delete, or fire exception.
                if(overwrite)
                {
                    Delete();
                }
                else
                {
                    // Throws before any stream is opened, so nothing is written when overwrite is
                    // false.
                    ThrowAlreadyExistsException();
                }
            }

            var apiFile = new ElsaVio.File(BaiduApiSession);
            // Writing always starts at offset 0; there is no append or resume.
            return new BaiduFileStream(ApiPath, apiFile, 0);
        }

        /// <summary>
        /// Opens the file for reading.
        /// </summary>
        /// <returns>The stream to read bytes from the file.</returns>
        public WDTransport.Functions.IStream OpenRead()
        {
            // Refreshes Size from the service so the stream length matches the current file, not a
            // stale listed size.
            var metaData = InitSize();

            return new BaiduFileStream(ApiPath, metaData, Size);
        }

        /// <summary>
        /// Synchronous copy to the file using cancelable case. This is the most common
        /// copy function declared, and the rest implemented in the interface use this
        /// function as their basis.
        /// </summary>
        /// <param name="notifyItem">The IItem of the parent. This can be used for checking if (Cancel) has been set, or sending notifications (like progress) to.</param>
        /// <param name="sourceStream">The source stream.</param>
        /// <param name="cancellationToken">The cancellation token which can cancel the operation.</param>
        /// <param name="overwrite">True to overwrite, false otherwise.</param>
        /// <param name="notify">A notification function for progress.</param>
        public void Copy(WDTransport.Functions.IItem notifyItem, WDTransport.Functions.IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, WDTransport.Functions.FileCopyProgressDelegate<WDTransport.Functions.IItem, ulong, ulong> notify = null)
        {
            // Disposing the write stream ends the upload, so the write must finish inside this
            // block.
            using(var writeStream = OpenWrite(overwrite))
            {
                // The notify callback is never called here; progress is not reported.
                writeStream.Write(sourceStream, cancellationToken);
            }
        }

        /// <summary>
        /// Copies data from a source stream.
        /// </summary>
        /// <param name="notifyItem">The IItem of the parent. This can be used for checking if (Cancel) has been set, or sending notifications (like progress) to.</param>
        /// <param name="sourceStream">The stream to read data from.</param>
        /// <param name="overwrite">True to overwrite, false otherwise.</param>
        /// <param name="notify">A notification function for progress.</param>
        public void Copy(WDTransport.Functions.IItem notifyItem, WDTransport.Functions.IStream sourceStream, bool overwrite = false, WDTransport.Functions.FileCopyProgressDelegate<WDTransport.Functions.IItem, ulong, ulong> notify = null)
        {
            Copy(notifyItem, sourceStream, CancellationToken.None, overwrite, notify);
        }

        /// <summary>
        /// Copies the data from a source stream.
        /// </summary>
        /// <param name="notifyItem">The IItem of the parent. This can be used for checking if (Cancel) has been set, or sending notifications (like progress) to.</param>
        /// <param name="sourceStream">The stream to read data from.</param>
        /// <param name="cancellationToken">The cancellation token which can cancel the operation.</param>
        /// <param name="overwrite">True to overwrite, false otherwise.</param>
        /// <param name="notify">A notification function for progress.</param>
        /// <returns>A task action.</returns>
        public Task CopyAsync(WDTransport.Functions.IItem notifyItem, WDTransport.Functions.IStream sourceStream, CancellationToken cancellationToken, bool overwrite = false, WDTransport.Functions.FileCopyProgressDelegate<WDTransport.Functions.IItem, ulong, ulong> notify = null)
        {
            // Runs on a thread pool thread; exceptions surface only through the returned task.
            return System.Threading.Tasks.Task.Factory.StartNew(() => Copy(notifyItem, sourceStream, cancellationToken, overwrite, notify));
        }

        /// <summary>
        /// Copies the data for a source file.
        /// </summary>
        /// <param name="source">The file object to copy from.</param>
        /// <param name="cancellationToken">The cancellation token which can cancel the operation.</param>
        /// <param name="overwrite">True to overwrite, false otherwise.</param>
        /// <param name="notify">A notification function for progress.</param>
        public void Copy(WDTransport.Functions.IFile source, CancellationToken cancellationToken, bool overwrite = false, WDTransport.Functions.FileCopyProgressDelegate<WDTransport.Functions.IItem, ulong, ulong> notify = null)
        {
            using(var readStream = source.OpenRead())
            {
                // The source item is passed as the notify item.
                Copy(source, readStream, cancellationToken, overwrite, notify);
            }
        }

        /// <summary>
        /// Copies the data for a source file.
        /// </summary>
        /// <param name="source">The file object to copy from.</param>
        /// <param name="overwrite">True to overwrite, false otherwise.</param>
        /// <param name="notify">A notification function for progress.</param>
        public void Copy(WDTransport.Functions.IFile source, bool overwrite = false, WDTransport.Functions.FileCopyProgressDelegate<WDTransport.Functions.IItem, ulong, ulong> notify = null)
        {
            Copy(source, CancellationToken.None, overwrite, notify);
        }

        /// <summary>
        /// Copies the data for a source file.
        /// </summary>
        /// <param name="source">The file object to copy from.</param>
        /// <param name="cancellationToken">The cancellation token which can cancel the operation.</param>
        /// <param name="overwrite">True to overwrite, false otherwise.</param>
        /// <param name="notify">A notification function for progress.</param>
        /// <returns>A task.</returns>
        public Task CopyAsync(WDTransport.Functions.IFile source, CancellationToken cancellationToken, bool overwrite = false, WDTransport.Functions.FileCopyProgressDelegate<WDTransport.Functions.IItem, ulong, ulong> notify = null)
        {
            // The token is not passed to StartNew, so it only takes effect once the copy has
            // started.
            return System.Threading.Tasks.Task.Factory.StartNew(() => Copy(source, cancellationToken, overwrite, notify));
        }

        /// <summary>
        /// Initialize the size by fetching some metadata (if necessary).
        /// </summary>
        /// <returns>The constructed API file.</returns>
        private ElsaVio.File InitSize()
        {
            var apiFile = new ElsaVio.File(BaiduApiSession);
            // Throws NullReferenceException if the file has no metadata on the service.
            var disposition = apiFile.GetMetaData(ApiPath);
            Size = disposition.Size;
            return apiFile;
        }
    }
}

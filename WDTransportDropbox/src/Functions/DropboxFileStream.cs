using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// Stream interface to read/write the contents of a Dropbox file. Delegates to appropriate calls on the Rest endpoint
    /// </summary>
    public class DropboxFileStream
        : BaseFileStream
    {
        /// <summary>
        /// Stream for data coming down from Dropbox
        /// </summary>
        protected Stream ResponseStream
        {
            get;
            set;
        }

        /// <summary>
        /// Chunked upload status
        /// </summary>
        protected ChunkedUploadResponse UploadResponse
        {
            get;
            set;
        }

        protected IFile File
        {
            get;
            set;
        }

        /// <summary>
        /// Whether we've written any data to the server
        /// </summary>
        protected bool HasWrittenData
        {
            get;
            set;
        }

        /// <summary>
        /// Used for reading: the given stream becomes the response stream that ReadAsync drains and
        /// Dispose closes.
        /// </summary>
        public DropboxFileStream(IFile file, Stream stream)
            : this(file)
        {
            ResponseStream = stream;
        }

        /// <summary>
        /// Function to read data asynchronously from the responseStream
        /// </summary>
        private Func<Stream, byte[], int, int> asyncRead = new Func<Stream, byte[], int, int>(
            (Stream stream, byte[] buffer, int count) =>
            {
                // Try to read up to 'count' bytes... This may be an incomplete read...
                int index = 0;
                // Loops because one Read may return fewer bytes than asked for; it stops early at
                // end of stream, so the result can be less than count.
                while(index < count)
                {
                    // Bytes left to read...
                    int remaining = count - index;
                    int actuallyRead = stream.Read(buffer, index, remaining);
                    if(actuallyRead <= 0)
                        break;

                    // Onwards...
                    index += actuallyRead;
                }
                return index;
            }
        );

        /// <summary>
        /// Function to write data asynchronously into the destination buffer
        /// </summary>
        private Func<DropboxFileStream, byte[], int, int> asyncWrite = new Func<DropboxFileStream, byte[], int, int>(
            (DropboxFileStream stream, byte[] buffer, int count) =>
            {
                // Write of 'count' bytes...
                Task<ChunkedUploadResponse> upload = stream.ChunkWriteAsync(buffer, count);

                // This is now synchronous for simplicity (we're already on our own task)
                upload.Wait();

                // Keep the result data so the chunked upload can be continued and committed
                stream.UploadResponse = upload.Result;
                // The whole count is reported as written; a failed upload surfaces as an
                // AggregateException from Wait instead.
                return count;
            }
        );

        /// <summary>
        /// Writing always begins a new chunked upload at offset zero, with no upload ID yet.
        /// </summary>
        public DropboxFileStream(IFile file)
        {
            File = file;
            UploadResponse = new ChunkedUploadResponse();

            // Initial offset is always zero
            UploadResponse.Offset = 0;
        }

        /// <summary>
        /// Release resources
        /// </summary>
        ~DropboxFileStream()
        {
            // Finalizer path: closes the response stream if the object was never disposed.
            Dispose(false);
        }
        
        /// <summary>
        /// Internal destructor - destroy when we lose reference on instance. Ensure we tear-down the stream...
        /// </summary>
        /// <param name="disposing">If true, the object itself is disposing, otherwise just aggregates are</param>
        protected override void Dispose(bool disposing)
        {
            // If it's not been disposed and the ResponseStream is non-null - clean it up...
            if (!Disposed && ResponseStream != null)
            {
                // Nulling after Close keeps a second Dispose from closing it again.
                ResponseStream.Close();
                ResponseStream = null;
            }

            // Safe to call multiple times...
            Disposed = true;
        }
        
        /// <summary>
        /// Size of the underlying storage
        /// </summary>
        public override ulong Size 
        { 
            get 
            {
                // A stream with no file reports size zero.
                if(File == null)
                    return 0;
                else
                    return File.Size;
            } 
        }
        
        /// <summary>
        /// Read from the remote endpoint asynchronously...
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public override Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew<int>(() =>
            {
                return asyncRead(ResponseStream, buffer, count);
            }, cancellationToken);
        }

        /// <summary>
        /// Write to the remote endpoint asynchronously...
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="count"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="lastModified"></param>
        /// <returns>Number of bytes successfully written asynchronously</returns>
        public override Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null)
        {
            return Task.Factory.StartNew<int>(() =>
            {
                return asyncWrite(this, buffer, count);
            }, cancellationToken);
        }

        /// <summary>
        /// Write the next chunk...
        /// </summary>
        /// <param name="buffer">Buffer containing data</param>
        /// <param name="count">Count of bytes to write</param>
        /// <returns></returns>
        public Task<ChunkedUploadResponse> ChunkWriteAsync(byte[] buffer, int count)
        {
            return ChunkWriteAsync(buffer, count, CancellationToken.None);
        }

        /// <summary>
        /// Write the next chunk...
        /// </summary>
        /// <param name="buffer">Buffer containing data</param>
        /// <param name="count">Count of bytes to write</param>
        /// <param name="cancelToken">Cancellation token</param>
        /// <returns></returns>
        public Task<ChunkedUploadResponse> ChunkWriteAsync(byte[] buffer, int count, CancellationToken cancelToken)
        {
            // Uploads at the current UploadID and Offset; the caller must store the returned
            // response before the next chunk, or the next chunk reuses the old offset.
            Task<ChunkedUploadResponse> response = DropboxAPI.UploadFileTask(File.Session,
                UploadResponse.UploadID,
                UploadResponse.Offset,
                buffer,
                count,
                cancelToken
            );

            // Even if we set this unconditionally, it doesn't matter - we only actually write when we have data
            HasWrittenData = true;

            // Caller is akin to awaiting this...
            return response;
        }

        /// <summary>
        /// Write some data to the remote Dropbox file - synchronously
        /// </summary>
        /// <param name="array">Buffer containing the data</param>
        /// <param name="count">Number of data bytes to write to the remote file</param>
        /// <param name="lastModified">Ignored</param>
        /// <returns>Bytes accepted by the remote file</returns>
        public override int Write(byte[] array, int count, DateTime? lastModified = null)
        {
            // A synchronous write uploads this buffer and commits it at once, so each call
            // produces the whole file from one buffer.
            WriteData(array, count);

            // Finalize the chunked upload handshake...
            FinishWrite();
                
            return count;
        }

        protected void WriteData(byte[] array, int count)
        {
            // The response replaces UploadResponse, carrying the upload ID and new offset into the
            // next chunk and into the commit.
            UploadResponse = DropboxAPI.UploadFile(File.Session,
                UploadResponse.UploadID,
                UploadResponse.Offset,
                array,
                count,
                CancellationToken.None
            );

            // So we know if we should actually commit the file...
            HasWrittenData = true;
        }

        /// <summary>
        /// Must run once after the last chunk; until then the upload is not a file in its folder.
        /// </summary>
        public override void FinishWrite()
        {
            // If the contents didn't ever include any data, we need to communicate that, otherwise Dropbox will
            // not finalize the chunked upload...
            if(!HasWrittenData)
            {
                // An empty file still needs one zero-length chunk to get an upload ID that can be
                // committed.
                byte[] buffer = new byte[0];
                WriteData(buffer, 0);
            }

            CommitChunkedUpload(UploadResponse.UploadID);

            // The committed upload is done: the next write begins a new one at offset zero.
            UploadResponse = new ChunkedUploadResponse();
            HasWrittenData = false;
        }
            
        public void CommitChunkedUpload(string uploadID)
        {
            // Commit the multipart upload - only at this point will the
            // file actually appear in place in the target folder
            DropboxAPI.CommitChunkedUpload(File.Session, File.FullName, uploadID);
        }
    }
}

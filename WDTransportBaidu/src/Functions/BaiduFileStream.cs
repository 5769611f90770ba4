/*
 * Streams one Baidu file through an ElsaVio.File. Reads download inclusive byte ranges from
 * Offset, which advances by the bytes received. Writes upload each buffer as a chunk and keep the
 * returned MD5 values in order; FinishWrite then assembles the chunks into the file, or uploads an
 * empty file when nothing was written. The file is created only through FinishWrite, so a caller
 * must call it after the last Write.
 */
using System;
using ElsaVio;
using WDTransport;
using WDTransport.Functions;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace WDTransportBaidu.Functions
{
    public class BaiduFileStream : BaseFileStream
    {
        private ulong size;

        /// <summary>
        /// Size is taken as given and never re-queried; reads stop at it.
        /// </summary>
        public BaiduFileStream(string path, ElsaVio.File baiduFile, ulong size)
        {
            Path = path;
            BaiduFile = baiduFile;

            Offset = 0;
            Signatures = new List<string>();
            this.size = size;
        }

        public override ulong Size
        {
            get { return this.size; }
        }

        public override Task<int> ReadAsync(byte[] buffer, int count, System.Threading.CancellationToken cancellationToken)
        {
            Func<int> asyncRead = () =>
            {
                int numBytesRead = 0;

                // Example: with Size 1000, Offset 900 and count 256, lastOffset is min(1000, 1156)
                // - 1 = 999, so bytes 900 to 999 (100 bytes) are requested. At Offset 1000 the
                // range is empty, and 0 is returned without a request.
                long lastOffset = Math.Min((long)Size, Offset + count) - 1;

                //OPTIMIZATION getting content with zero length still counts requests against allowed requests. Any time you want to save a request, look for this type of optimization.
                if (Offset <= lastOffset)
                {
                    // The downloaded range includes both Offset and lastOffset.
                    using (Stream readStream = this.BaiduFile.Download(Path, Offset, lastOffset))
                    {
                        int bytesToCopy = (int)(lastOffset - Offset + 1);

                        // Loops because a single Read may return fewer bytes than asked for. If
                        // the stream ends early (the file shrank, or the connection closed), the
                        // bytes read so far are returned.
                        while (numBytesRead < bytesToCopy)
                        {
                            int remainingBytesToCopy = bytesToCopy - numBytesRead;
                            // Fills the buffer from index 0, so each read overwrites the start of
                            // the caller's buffer.
                            int bytesRead = readStream.Read(buffer, numBytesRead/*offset*/, remainingBytesToCopy);
                            if (bytesRead <= 0)
                            {
                                break;
                            }
                            numBytesRead += bytesRead;
                        }

                        Offset += numBytesRead;

                        readStream.Close();
                    }
                }
                return numBytesRead;
            };
            // The token only stops a task that has not started yet; a running download does not
            // check it.
            return Task.Factory.StartNew(() => asyncRead(), cancellationToken);
        }

        public override Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null)
        {
            return Task.Factory.StartNew(() => Write(buffer, count, null), cancellationToken);
        }

        /// <summary>
        /// One call uploads one chunk, and the order of the signatures sets the order of the chunks
        /// in the assembled file.
        /// </summary>
        public override int Write(byte[] array, int count, DateTime? lastModified = null)
        {
            string md5 = this.BaiduFile.UploadChunk(array, count);
            Signatures.Add(md5);
            return count;
        }

        public override void FinishWrite()
        {
            if (Signatures.Count == 0)
            {
                byte[] data = new byte[0] { };
                this.BaiduFile.Upload(Path, data);
            }
            else
            {
                this.BaiduFile.CreateSuperFile(Path, Signatures);
            }
        }

        /// <summary>
        /// No write is completed here, so FinishWrite has to be called explicitly.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
        }

        protected ElsaVio.File BaiduFile { get; set; }

        protected string Path { get; set; }

        protected long Offset { get; set; }

        protected List<string> Signatures { get; set; }
    }
}

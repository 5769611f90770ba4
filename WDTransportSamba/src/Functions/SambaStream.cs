/*
 * Wraps a Win32 file handle for one IFile, opened by the static factories through CreateFile,
 * which throws from the last Win32 error when the handle is invalid. Open truncates in the
 * overwriting modes, and CreateNew can preallocate a size; both leave the position at zero. Reads,
 * writes and seeks go straight to the handle, and the asynchronous forms run the synchronous ones
 * on a thread-pool task. Size comes from the file object, not the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using WDTransport.Functions;
using WDTransportSamba.Win32Api;

namespace WDTransportSamba.Functions
{
    public class SambaStream : BaseFileStream
    {
        protected SafeFileHandle FileHandle { get; set; }

        public SambaStream(IFile file)
        {
            File = file;
        }

        ~SambaStream() 
        { 
            Dispose(false);
        }

        /// <summary>
        /// The handle is closed on both paths, including from the finalizer; only an explicit
        /// Dispose also drops the reference.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (FileHandle != null && !FileHandle.IsInvalid)
                    FileHandle.Close();

                if (disposing)
                {
                    FileHandle = null;
                }
            }
            Disposed = true;
        }

        internal IFile File { get; set; }
        internal SambaSession LocalSession { get { return File.Session as SambaSession; } }

        /// <summary>
        /// Truncation runs only if moving the pointer to zero succeeds; if that move fails, the
        /// file stays as opened and no error is raised.
        /// </summary>
        internal static IStream Open(IFile file, System.IO.FileMode mode, WinApi.FileAccess access, System.IO.FileShare share, WinApi.FileAttributes attributes)
        {
            var stream = CreateFile(file, access, share, mode, attributes);

            // Only the overwriting modes truncate the file to zero length after opening; Open and
            // OpenOrCreate keep an existing file's contents.
            if ((mode == System.IO.FileMode.CreateNew || mode == System.IO.FileMode.Create || mode == System.IO.FileMode.Truncate)
                && WinApi.SetFilePointerEx(stream.FileHandle, 0, IntPtr.Zero, 0))
            {
                // Overwrite -> CreateNew & Create & Truncate
                WinApi.SetEndOfFile(stream.FileHandle);
                WinApi.SetFilePointerEx(stream.FileHandle, 0, IntPtr.Zero, 0);
            }
            return stream;
        }

        internal static IStream OpenReadWrite(IFile file, System.IO.FileMode mode, System.IO.FileShare share, WinApi.FileAttributes attributes)
        {
            return CreateFile(file, WinApi.FileAccess.ReadWrite, share, mode, attributes);
        }

        /// <summary>
        /// Always opens with FileMode.Create. A positive size sets the end of file at that offset
        /// and rewinds, so size 1024 yields a 1024-byte file at position 0. Size 0 or a failed
        /// pointer move leaves the file as created.
        /// </summary>
        internal static IStream CreateNew(IFile file, WinApi.FileAccess access, System.IO.FileShare share, WinApi.FileAttributes attributes, ulong size)
        {
            var stream = CreateFile(file, access, share, System.IO.FileMode.Create, attributes);

            if (size > 0 && WinApi.SetFilePointerEx(stream.FileHandle, size, IntPtr.Zero, 0))
            {
                WinApi.SetEndOfFile(stream.FileHandle);
                WinApi.SetFilePointerEx(stream.FileHandle, 0, IntPtr.Zero, 0);
            }
            return stream;
        }

        private static SambaStream CreateFile(IFile file, WinApi.FileAccess access, System.IO.FileShare share, System.IO.FileMode mode, WinApi.FileAttributes attributes)
        {
            var stream = new SambaStream(file);
            stream.FileHandle = WinApi.CreateFile(file.FullName, access, share, IntPtr.Zero, mode, attributes, IntPtr.Zero);

            if (stream.FileHandle.IsInvalid)
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            return stream;
        }

        /// <summary>
        /// The token is passed only to StartNew, so it can stop the task from starting but cannot
        /// interrupt a read in progress.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
        {
            return Task<int>.Factory.StartNew(() => Read(buffer, count), cancellationToken);
        }

        /// <summary>
        /// Reads up to count bytes into the start of array and returns how many arrived, with 0 at
        /// end of file. A failed ReadFile throws from the last Win32 error.
        /// </summary>
        public override int Read(byte[] array, int count)
        {
            int bytesRead = 0;
            if (!WinApi.ReadFile(FileHandle, array, count, out bytesRead, IntPtr.Zero))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            return bytesRead;
        }

        public override Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null)
        {
            return Task<int>.Factory.StartNew(() => Write(buffer, count, lastModified), cancellationToken);
        }

        /// <summary>
        /// After a successful write, a given lastModified is assigned to the file's
        /// LastWriteTimeUTC, once for each call.
        /// </summary>
        public override int Write(byte[] array, int count, DateTime? lastModified = null)
        {
            int bytesWritten = 0;
            if (!WinApi.WriteFile(FileHandle, array, count, out bytesWritten, IntPtr.Zero))
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

            if (lastModified.HasValue && lastModified.HasValue && File != null)
            {
                File.LastWriteTimeUTC = lastModified.Value;
            }
            
            return bytesWritten;
        }

        public override ulong Size { 
            get 
            {
                return File.Size;
            } 
        }

        /// <summary>
        /// Origin is passed to SetFilePointerEx as the move method; SeekOrigin Begin, Current and
        /// End are 0, 1 and 2, matching the Win32 FILE_BEGIN, FILE_CURRENT and FILE_END. Returns
        /// the position reported by that call.
        /// </summary>
        public override ulong Seek(ulong offset, uint origin = (int)System.IO.SeekOrigin.Begin)
        {
            ulong newPosition = 0;
            WinApi.SetFilePointerEx(FileHandle, offset, out newPosition, origin);
            return newPosition;
        }
    }
}

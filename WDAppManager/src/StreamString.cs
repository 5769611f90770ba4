using System.IO;
using System.Text;

namespace WDAppManager
{
    /// <summary>
    /// Strings over a pipe: each is its length in bytes (two bytes, high byte first) followed by
    /// its UTF-16 text, both ways.
    /// </summary>
    public class StreamString
    {
        private readonly Stream _stream;
        private readonly UnicodeEncoding _encoding = new UnicodeEncoding();

        public StreamString(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Reads one string; at the end of the stream (the client gone) gives what was read, empty
        /// when nothing was.
        /// </summary>
        public string ReadString()
        {
            int high = _stream.ReadByte();
            int low = _stream.ReadByte();
            if (high < 0 || low < 0)
                return string.Empty;
            int length = high * 256 + low;
            var buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                int count = _stream.Read(buffer, read, length - read);
                if (count <= 0)
                    break;
                read += count;
            }
            return _encoding.GetString(buffer, 0, read);
        }

        /// <summary>
        /// Writes value, cut to the 65535 bytes the length can tell; gives the bytes written.
        /// </summary>
        public int WriteString(string value)
        {
            byte[] buffer = _encoding.GetBytes(value);
            int length = System.Math.Min(buffer.Length, ushort.MaxValue);
            _stream.WriteByte((byte)(length / 256));
            _stream.WriteByte((byte)(length & 255));
            _stream.Write(buffer, 0, length);
            _stream.Flush();
            return length + 2;
        }
    }
}

using System;
using WDTransport.Factories;

namespace WDTransport.Functions
{
    /// <summary>
    /// A file or folder of a session: its names, its metadata and the operations common to both.
    /// </summary>
    public interface IItem : IDisposable
    {
        string Name { get; }
        string FullName { get; }
        string TransportPath { get; }
        string TransportName { get; }
        ISession Session { get; }
        IFolder Root { get; }
        IFolder Parent { get; }
        IPath PathHelper { get; }
        bool Exists { get; set; }
        bool IsBlacklisted { get; }
        byte[] AccessControl { get; set; }
        ulong Size { get; set; }
        ItemAttributes Attributes { get; set; }
        DateTime CreationTimeUTC { get; set; }
        DateTime LastAccessTimeUTC { get; set; }
        DateTime LastWriteTimeUTC { get; set; }
        void Delete();
        bool Recycle();
        void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null);
    }
}

using System.Collections.Generic;

namespace WDTransport.Functions
{
    /// <summary>
    /// The path rules of one transport: its abstract root (e.g. "dropbox:") and the absolute root
    /// that the service uses.
    /// </summary>
    public interface IPath
    {
        string AbsoluteRootPath { get; set; }
        string AbstractRootPath { get; set; }
        string FriendlyRootPath { get; set; }
        string AbstractRootExpression { get; }
        bool IsAbstractPath(string path);
        bool IsRooted(string path);
        IEnumerable<string> Tokenize(string path);
        IEnumerable<string> TokenizeNoSlash(string path);
        string GetParentDirectory(string path);
        string GetFriendlyPath(string path);
        string GetPathRoot(string path);
        string GetAbsolutePath(string path);
        string GetAbsolutePathRoot(string path);
        string GetFileName(string path);
        string GetFileExtension(string path);
        string Combine(string path1, string path2, char separator);
    }
}

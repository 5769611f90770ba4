using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text.RegularExpressions;

namespace WDTransport.Functions
{
    /// <summary>
    /// The path rules of a transport, given by the regular expressions its subclass supplies.
    /// Every subclass is exported to MEF as an IPath.
    /// </summary>
    [InheritedExport(typeof(IPath))]
    public abstract class BasePath : IPath
    {
        private static readonly Regex NeverMatches = new Regex("(?!)");
        private static readonly char[] Separators = { '\\', '/' };

        protected BasePath()
        {
            AbsoluteRootPath = string.Empty;
            AbstractRootPath = string.Empty;
            FriendlyRootPath = string.Empty;
        }

        protected abstract Regex IsRootedExpression { get; }
        protected abstract Regex IsRootedExpressionAbstract { get; }
        protected virtual Regex IsRootedExpressionAbsolute { get { return NeverMatches; } }
        protected abstract Regex TokenizeExpression { get; }
        protected abstract Regex ReplaceAbstractRootExpression { get; }
        protected virtual Regex ReplaceAbsoluteRootExpression { get { return NeverMatches; } }
        protected virtual Regex RootExpression { get { return RootExpressionAbstract; } }
        protected abstract Regex RootExpressionAbstract { get; }
        protected virtual Regex RootExpressionAbsolute { get { return NeverMatches; } }
        protected abstract Regex ParentExpression { get; }
        protected abstract Regex FileNameExpression { get; }
        protected abstract char DirectorySeparatorChar { get; }

        public string AbsoluteRootPath { get; set; }
        public string AbstractRootPath { get; set; }
        public string FriendlyRootPath { get; set; }

        public string AbstractRootExpression
        {
            get { return RootExpressionAbstract.ToString(); }
        }

        public bool IsAbstractPath(string path)
        {
            return IsRootedExpressionAbstract.IsMatch(path);
        }

        public virtual bool IsRooted(string path)
        {
            return IsRootedExpression.IsMatch(path);
        }

        /// <summary>
        /// The segments of path, each with its trailing separator; a trailing file name is the
        /// last token.
        /// </summary>
        public IEnumerable<string> Tokenize(string path)
        {
            int end = 0;
            foreach (Match token in TokenizeExpression.Matches(path))
            {
                end = token.Index + token.Length;
                yield return token.Value;
            }
            if (end < path.Length)
                yield return path.Substring(end);
        }

        public IEnumerable<string> TokenizeNoSlash(string path)
        {
            return Tokenize(path).Select(token => token.TrimEnd(Separators));
        }

        /// <summary>
        /// The path up to and including the separator before its last segment, or null.
        /// </summary>
        public virtual string GetParentDirectory(string path)
        {
            Match parent = ParentExpression.Match(path.TrimEnd(Separators));
            return parent.Success ? parent.Value : null;
        }

        /// <summary>
        /// An abstract path with its root replaced by FriendlyRootPath; other paths as they are.
        /// </summary>
        public virtual string GetFriendlyPath(string path)
        {
            return IsRootedExpressionAbstract.IsMatch(path) ? ReplaceAbstractRootExpression.Replace(path, FriendlyRootPath.Replace("$", "$$"), 1) : path;
        }

        public string GetPathRoot(string path)
        {
            Match root = RootExpression.Match(path);
            return root.Success ? root.Value : string.Empty;
        }

        /// <summary>
        /// An abstract path with its root replaced by AbsoluteRootPath; other paths as they are.
        /// </summary>
        public string GetAbsolutePath(string path)
        {
            return IsRootedExpressionAbstract.IsMatch(path) ? ReplaceAbstractRootExpression.Replace(path, AbsoluteRootPath.Replace("$", "$$"), 1) : path;
        }

        public string GetAbsolutePathRoot(string path)
        {
            return GetPathRoot(GetAbsolutePath(path));
        }

        /// <summary>
        /// The last segment of path; empty for a path that ends in a separator.
        /// </summary>
        public string GetFileName(string path)
        {
            Match match = FileNameExpression.Match(path);
            if (match.Groups.Count > 2 && match.Groups[2].Success)
                return match.Groups[2].Value;
            return path.Substring(path.LastIndexOfAny(Separators) + 1);
        }

        public string GetFileExtension(string path)
        {
            return System.IO.Path.GetExtension(GetFileName(path));
        }

        /// <summary>
        /// path2 joined to path1 with one separator; path1 alone when path2 is empty, and path2
        /// alone when it is rooted.
        /// </summary>
        public string Combine(string path1, string path2, char separator)
        {
            if (string.IsNullOrEmpty(path2))
                return path1;
            if (IsRooted(path2))
                return path2;
            return path1.TrimEnd(Separators) + separator + path2.TrimStart(Separators);
        }
    }
}

using System.Text.RegularExpressions;
using System.IO;
using WDTransport.Functions;

namespace WDTransportDropbox.Functions
{
    /// <summary>
    /// Custom path handling class - works with platform paths on Dropbox. These can be a little bit weird since Dropbox attempts to preserve
    /// case of the files/folder that are put onto the network drive. This can result in broken paths for subsequnt operations - hence we must 
    /// always clean the paths that we discover...
    /// </summary>
    public class DropboxPath
        : BasePath
    {
        #region IsRootedExpressions

        /// <summary>
        /// Determine whether a path is rooted - this is true for abstract and absolute paths
        /// </summary>
        private static Regex _isRootedExpression = new Regex(@"(?i)(^dropbox:.*\\.*)|(^https?://.+[:\D]?/.+/)", RegexOptions.Compiled);
        
        /// <summary>
        /// See above
        /// </summary>
        override protected Regex IsRootedExpression { get { return _isRootedExpression; } }

        /// <summary>
        /// Test for an abstract dropbox root
        /// </summary>
        private static Regex _isRootedExpressionAbstract = new Regex(@"(?i)^dropbox:.*\\.*", RegexOptions.Compiled);

        /// <summary>
        /// Test for the presence of a particular abstract wd root...
        /// </summary>
        override protected Regex IsRootedExpressionAbstract { get { return _isRootedExpressionAbstract; } }

        /// <summary>
        /// See above
        /// </summary>
        private static Regex _isRootedExpressionAbsolute = new Regex(@"(?i)^https?://.+[:\D]?/.+/", RegexOptions.Compiled);
        
        /// <summary>
        /// See above
        /// </summary>
        override protected Regex IsRootedExpressionAbsolute { get { return _isRootedExpressionAbsolute; } }

        #endregion

        #region TokenizeExpression

        /// <summary>
        /// Order matters: the URL root is tried first, then a leading segment up to either slash,
        /// then the backslash-segment form.
        /// </summary>
        private static Regex _tokenizeExpression = new Regex(@"(?i)(^https?://.+[:\D]?/.+/)|(^.+?[\\/])|(.+?\\)", RegexOptions.Compiled);

        /// <summary>
        /// See above
        /// </summary>
        override protected Regex TokenizeExpression { get { return _tokenizeExpression; } }

        /// <summary>
        /// Provide a platform-dependent directory separator
        /// </summary>
        override protected char DirectorySeparatorChar { get { return System.IO.Path.DirectorySeparatorChar; } }

        #endregion

        #region RootHelpers

        // Regex for "fixing" the rooted path...
        private static  Regex _replaceAbstractRootExpression = new Regex(@"(?i)(^(.*?)[\\/])", RegexOptions.Compiled);

        /// <summary>
        /// Regex to remove abstract root tokens
        /// </summary>
        override protected Regex ReplaceAbstractRootExpression { get { return _replaceAbstractRootExpression; } }

        // Regex for "fixing" rooted paths on the webdav rail
        private static  Regex _replaceAbsoluteRootExpression = new Regex(@"(?i)^https?://.+?[:\D]?/", RegexOptions.Compiled);

        /// <summary>
        /// Regex to remove absolute root tokens
        /// </summary>
        override protected Regex ReplaceAbsoluteRootExpression { get { return _replaceAbsoluteRootExpression; } }

        // General purpose root extractor...
        private static  Regex _rootExpression = new Regex(@"(?i)(^dropbox:.+?[\\/]{1})|(^https?://.+?[:\D]?/.+?/)", RegexOptions.Compiled);
        /// <summary>
        /// Regex to extract roots
        /// </summary>
        override protected Regex RootExpression { get { return _rootExpression; } }

        // Abstract DALMEVIA rooted path...
        private static  Regex _rootExpressionAbstract = new Regex(@"(?i)(^dropbox:.+?[\\/])", RegexOptions.Compiled);

        /// <summary>
        /// Regex to determine whether the pattern is a DALMEVIA Abstract path...
        /// </summary>
        override protected Regex RootExpressionAbstract { get { return _rootExpressionAbstract; } }

        /// <summary>
        /// WebDAV rooted path
        /// </summary>
        private static  Regex _rootExpressionAbsolute = new Regex(@"(?i)(^https?://.+?[:\D]?/.+?/)", RegexOptions.Compiled);

        /// <summary>
        /// Regex to determine whether the pattern is a DALMEVIA Absolute path 
        /// </summary>
        override protected Regex RootExpressionAbsolute { get { return _rootExpressionAbsolute; } }

        #endregion

        #region Segment/file extractors

        // Only works if there's a trailing slash
        private static Regex _parentExpression = new Regex(@"(?i)([\\/])\1", RegexOptions.Compiled);

        /// <summary>
        /// Find the slashes...
        /// </summary>
        override protected Regex ParentExpression { get { return _parentExpression; } }

        /// <summary>
        /// The trailing empty alternative always matches, so the expression never fails, but can
        /// return an empty name.
        /// </summary>
        private static Regex _filenameExpression = new Regex(@"(?i)(dropbox:.+[\\/])$|([^\\/]+)$|$", RegexOptions.Compiled);

        /// <summary>
        /// Find the filename at the end...
        /// </summary>
        override protected Regex FileNameExpression { get { return _filenameExpression; } }

        #endregion

        /// <summary>
        /// Return everything up to the last path separator...
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override string GetParentDirectory(string path)
        {
            // Trailing separators are dropped first, so "a/b/" and "a/b" both give "a/" as the
            // parent.
            path = path.TrimEnd("\\/".ToCharArray());
            var pos = path.LastIndexOfAny("\\/".ToCharArray());
            if(pos != -1)
                return path.Substring(0, pos + 1);
            // A path with no separator has no parent and gives null.
            return null;
        }
    }
}

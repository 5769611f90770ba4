/*
 * Applies the base path logic to "baidu:" paths by supplying its own regular expressions and a '/'
 * separator. The service uses '/', so GetFriendlyPath and IsRooted turn every '\' into '/' before
 * the base logic runs; GetApiPath is that friendly form, the one sent to the API.
 * GetParentDirectory accepts either separator and uses no regular expression. Most of the regular
 * expressions are static and shared; only the tokenizer belongs to each instance.
 */
using WDTransport;
using WDTransport.Functions;
using System.Text.RegularExpressions;

namespace WDTransportBaidu.Functions
{
    public class BaiduPath : BasePath
    {
        #region Regular Expressions
        /// <summary>
        /// Rooted means "baidu:" and at least one character up to a slash, or an http or https URL
        /// with a path.
        /// </summary>
        private static Regex isRootExpression = new Regex(@"(?i)(^baidu:.+?[\\/])|(^https?://.+[:\D]?/.+/)", RegexOptions.Compiled);
        private static Regex parentExpression = new Regex(@"(?i)(^baidu:/.+/)", RegexOptions.Compiled);
        private static Regex _filenameExpression = new Regex(@"(?i)(baidu:.+[\\/])$|([^\\/]+)$|$", RegexOptions.Compiled);
        /// <summary>
        /// Each token ends at and includes its next backslash, and the first token is the shortest
        /// such leading run.
        /// </summary>
        private Regex tokenizeExpression = new Regex(@"(?i)(^.+?[\\])|(^https?://.+[:\D]?/.+/)|(.+?\\)", RegexOptions.Compiled);
        private static Regex replaceAbstractRootExpression = new Regex(@"(?i)(^(.*?)[\\/])", RegexOptions.Compiled);
        private static Regex abstractRootExpression = new Regex(@"(?i)(^baidu:.+?[\\/])", RegexOptions.Compiled);

        #endregion Regular Expressions

        public BaiduPath()
        {
            this.FriendlyRootPath = "/";
        }

        protected override Regex IsRootedExpression
        {
            get { return isRootExpression; }
        }

        protected override Regex IsRootedExpressionAbstract
        {
            get { return abstractRootExpression; }
        }

        protected override Regex ParentExpression
        {
            get { return parentExpression; }
        }

        protected override Regex FileNameExpression
        {
            get { return _filenameExpression; }
        }

        protected override Regex TokenizeExpression
        {
            get { return tokenizeExpression; }
        }

        /// <summary>
        /// Separator of paths sent to the service, unlike the '\' used in transport paths.
        /// </summary>
        protected override char DirectorySeparatorChar
        {
            get { return '/'; }
        }

        protected override Regex ReplaceAbstractRootExpression
        {
            get { return replaceAbstractRootExpression; }
        }

        protected override System.Text.RegularExpressions.Regex RootExpressionAbstract
        {
            get { return abstractRootExpression; }
        }

        public override string GetFriendlyPath(string path)
        {
            string stringWindowsPath = path.Replace("\\","/");
            return base.GetFriendlyPath(stringWindowsPath);
        }

        internal string GetApiPath(string path)
        {
            return this.GetFriendlyPath(path);
        }

        public override bool IsRooted(string path)
        {
            string stringWindowsPath = path.Replace("\\", "/");
            return base.IsRooted(stringWindowsPath);
        }

        /// <summary>
        /// "docs" becomes "docs\"; a path already ending in '\' is returned unchanged.
        /// </summary>
        public static string SetEndingSlash(string path)
        {
            return (path.EndsWith(@"\")) ? path : path + @"\";
        }

        /// <summary>
        /// Trailing slashes are removed first, then the path is cut after the last separator, which
        /// is kept: "baidu:/docs/a.txt/" gives "baidu:/docs/". A path with no separator gives null.
        /// </summary>
        public override string GetParentDirectory(string path)
        {
            path = path.TrimEnd(@"\/".ToCharArray());

            var lastIndexOfAny = path.LastIndexOfAny(@"\/".ToCharArray());
            if (lastIndexOfAny != -1)
                return path.Substring(0, lastIndexOfAny + 1);

            return null;
        }

    }
}

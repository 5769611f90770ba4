using System.Text.RegularExpressions;
using WDTransport.Functions;

namespace WDTransportMyCloud.Functions
{
    /// <summary>
    /// Paths of the form mycloud:&lt;DeviceID&gt;\&lt;Share&gt;\..., and their forms on the channels
    /// that do the work: samba:, orion: and webdav: with the same device, share and rest.
    /// </summary>
    public class MyCloudPath : BasePath
    {
        private static readonly Regex _isRootedExpression = new Regex(@"(?i)^mycloud:\w+[\\/]", RegexOptions.Compiled);
        private static readonly Regex _tokenizeExpression = new Regex(@"(?i)(^mycloud:\w+[\\/][^\\/]+[\\/])|(.+?[\\/])", RegexOptions.Compiled);
        private static readonly Regex _rootExpressionAbstract = new Regex(@"(?i)^mycloud:\w+[\\/][^\\/]+[\\/]", RegexOptions.Compiled);
        private static readonly Regex _parentExpression = new Regex(@"(?i)^mycloud:\w+.+[\\/]", RegexOptions.Compiled);
        private static readonly Regex _filenameExpression = new Regex(@"(?i)(mycloud:\w+.+[\\/])$|([^\\/]+)$|$", RegexOptions.Compiled);
        private static readonly Regex Scheme = new Regex(@"^\w+:", RegexOptions.Compiled);

        protected override Regex IsRootedExpression { get { return _isRootedExpression; } }
        protected override Regex IsRootedExpressionAbstract { get { return _isRootedExpression; } }
        protected override Regex TokenizeExpression { get { return _tokenizeExpression; } }
        protected override Regex ReplaceAbstractRootExpression { get { return _isRootedExpression; } }
        protected override Regex RootExpressionAbstract { get { return _rootExpressionAbstract; } }
        protected override Regex ParentExpression { get { return _parentExpression; } }
        protected override Regex FileNameExpression { get { return _filenameExpression; } }
        protected override char DirectorySeparatorChar { get { return '\\'; } }

        public static string ToOrionPath(string path)
        {
            return WithScheme(path, "orion:");
        }

        public static string ToSambaPath(string path)
        {
            return WithScheme(path, "samba:");
        }

        public static string ToWebDAVPath(string path)
        {
            return WithScheme(path, "webdav:");
        }

        public static string ToMyCloudPath(string path)
        {
            return WithScheme(path, "mycloud:");
        }

        /// <summary>
        /// path with its scheme replaced and backslashes between its parts.
        /// </summary>
        private static string WithScheme(string path, string scheme)
        {
            return Scheme.Replace(path, scheme, 1).Replace('/', '\\');
        }
    }
}

// Stand-in for the Baidu services the Baidu transport calls: OAuth 2.0 (openapi.baidu.com), the
// passport user call and the PCS storage (pcs, d.pcs and c.pcs hosts), each served under a folder
// of its host name, over a folder on disk. Errors are non-2xx answers with an error_code body, as
// the service gives them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;

namespace StandInServer
{
    public class Baidu : IService
    {
        /// <summary>
        /// The application registered with the stand-in: the placeholders of ElsaVio.Authorize.
        /// </summary>
        public const string ClientId = "YOUR_CLIENT_ID";
        public const string ClientSecret = "YOUR_CLIENT_SECRET";
        public const string UserName = "StandInUser";
        public const int ExpiresIn = 2592000;
        /// <summary>
        /// Entries of a change list page; the rest comes with has_more.
        /// </summary>
        public const int DiffPageSize = 10;

        private readonly Store _store;
        private readonly string _state;
        private readonly object _sync = new object();
        private readonly HashSet<string> _codes = new HashSet<string>();

        /// <param name="folder">data: files/ is the user's storage; tokens and uploaded chunks are kept beside it</param>
        public Baidu(string folder)
        {
            _store = new Store(folder);
            _state = folder;
            Directory.CreateDirectory(Path.Combine(_state, "blocks"));
        }

        public bool Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            lock (_sync)
            {
                if (path == "/openapi.baidu.com/oauth/2.0/authorize")
                    Authorize(context, query);
                else if (path == "/openapi.baidu.com/oauth/2.0/token")
                    Token(context, query);
                else if (!Regex.IsMatch(path, @"^/(openapi\.baidu\.com/rest/2\.0/passport/users/|(d\.|c\.)?pcs\.baidu\.com/rest/2\.0/pcs/)"))
                    return false;
                else if (!TokenValid(query["access_token"]))
                    Error(context, 401, 110, "Access token invalid or no longer valid");
                else if (path.EndsWith("/getLoggedInUser"))
                    Server.ReplyJson(context, string.Format("{{\"uid\": 1, \"uname\": {0}, \"portrait\": \"\"}}", Server.Json(UserName)));
                else if (path.EndsWith("/quota"))
                    Server.ReplyJson(context, string.Format("{{\"quota\": {0}, \"used\": {1}}}", _store.Used() + new DriveInfo(Path.GetPathRoot(_store.Root)).AvailableFreeSpace, _store.Used()));
                else if (path.EndsWith("/file"))
                    File(context, query);
                else
                    return false;
            }
            return true;
        }

        private void File(HttpListenerContext context, NameValueCollection query)
        {
            string method = query["method"];
            FileSystemInfo item = _store.Find(query[method == "move" ? "from" : "path"]);
            if (method == "upload" && query["type"] == "tmpfile")
            {
                byte[] block = ReadBody(context);
                string md5 = BitConverter.ToString(MD5.Create().ComputeHash(block)).Replace("-", "").ToLowerInvariant();
                System.IO.File.WriteAllBytes(Path.Combine(_state, "blocks", md5), block);
                Server.ReplyJson(context, string.Format("{{\"md5\": \"{0}\"}}", md5));
            }
            else if (method == "upload")
            {
                Write(query["path"], ReadBody(context));
                Server.ReplyJson(context, Meta(_store.Find(query["path"])));
            }
            else if (method == "createsuperfile")
            {
                string param = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd())["param"] ?? "";
                var blocks = Regex.Matches(param, "\"([0-9a-f]{32})\"").Cast<Match>().Select(m => Path.Combine(_state, "blocks", m.Groups[1].Value)).ToList();
                if (blocks.Count == 0 || blocks.Any(b => !System.IO.File.Exists(b)))
                {
                    Error(context, 400, 31363, "block miss in superfile2");
                    return;
                }
                Write(query["path"], blocks.SelectMany(System.IO.File.ReadAllBytes).ToArray());
                Server.ReplyJson(context, Meta(_store.Find(query["path"])));
            }
            else if (method == "diff")
            {
                Diff(context, query["cursor"]);
            }
            else if (method == "mkdir")
            {
                if (item != null)
                {
                    Error(context, 400, 31061, "file already exists");
                    return;
                }
                Directory.CreateDirectory(_store.Local(query["path"]));
                Server.ReplyJson(context, Meta(_store.Find(query["path"])));
            }
            else if (item == null)
            {
                Error(context, 404, 31066, "file does not exist");
            }
            else if (method == "meta")
            {
                Server.ReplyJson(context, "{\"list\": [" + Meta(item) + "]}");
            }
            else if (method == "list")
            {
                var children = item is DirectoryInfo ? ((DirectoryInfo)item).EnumerateFileSystemInfos() : new FileSystemInfo[0];
                Server.ReplyJson(context, "{\"list\": [" + string.Join(", ", children.Select(Meta)) + "]}");
            }
            else if (method == "download")
            {
                Download(context, item as FileInfo);
            }
            else if (method == "delete")
            {
                if (item is DirectoryInfo)
                    Directory.Delete(item.FullName, true);
                else
                    System.IO.File.Delete(item.FullName);
                Server.ReplyJson(context, "{}");
            }
            else if (method == "move")
            {
                string to = _store.Local(query["to"]);
                if (_store.Find(query["to"]) != null)
                {
                    Error(context, 400, 31061, "file already exists");
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (item is DirectoryInfo)
                    Directory.Move(item.FullName, to);
                else
                    System.IO.File.Move(item.FullName, to);
                Server.ReplyJson(context, "{}");
            }
            else
            {
                Error(context, 400, 3, "Unsupported openapi method");
            }
        }

        /// <summary>
        /// The bytes of the file, or of the inclusive range "bytes=a-b" of the Range header.
        /// </summary>
        private static void Download(HttpListenerContext context, FileInfo file)
        {
            byte[] data = System.IO.File.ReadAllBytes(file.FullName);
            // A suffix range such as "bytes=-500" does not match here and gets the whole file with
            // 200. HTTP would give the last 500 bytes with 206.
            Match range = Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
            if (!range.Success)
            {
                Server.Reply(context, 200, data, "application/octet-stream");
                return;
            }
            long first = long.Parse(range.Groups[1].Value);
            long last = range.Groups[2].Value.Length == 0 ? data.Length - 1 : Math.Min(long.Parse(range.Groups[2].Value), data.Length - 1);
            if (first > last)
            {
                Error(context, 416, 31062, "range not satisfiable");
                return;
            }
            context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", first, last, data.Length));
            Server.Reply(context, 206, data.Skip((int)first).Take((int)(last - first + 1)).ToArray(), "application/octet-stream");
        }

        /// <summary>
        /// The changes since the state the cursor names ("null": every item), a page at a time: the
        /// cursor given back names the state with this page applied.
        /// </summary>
        private void Diff(HttpListenerContext context, string cursor)
        {
            Dictionary<string, string> before = _store.Load(cursor);
            var changes = _store.Changes(before, _store.State()).ToList();
            var page = changes.Take(DiffPageSize).ToList();
            var after = before ?? new Dictionary<string, string>();
            foreach (var change in page)
            {
                if (change.Value.Item2 == null)
                    after.Remove(change.Key);
                else
                    after[change.Key] = change.Value.Item2;
            }
            var entries = page.Select(change => change.Value.Item2 == null
                ? string.Format("{{\"path\": {0}, \"ctime\": 0, \"mtime\": 0, \"size\": 0, \"isdir\": {1}, \"isdelete\": true}}",
                    Server.Json(change.Key), change.Value.Item1.StartsWith("True") ? "true" : "false")
                : Meta(_store.Find(change.Key)));
            Server.ReplyJson(context, string.Format("{{\"entries\": [{0}], \"has_more\": {1}, \"reset\": {2}, \"cursor\": \"{3}\"}}",
                string.Join(", ", entries), changes.Count > page.Count ? "true" : "false", before == null ? "true" : "false", _store.Save(after)));
        }

        /// <summary>
        /// The sign-in page: shows the code that the application exchanges for tokens.
        /// </summary>
        private void Authorize(HttpListenerContext context, NameValueCollection query)
        {
            if (query["client_id"] != ClientId || query["response_type"] != "code")
            {
                Error(context, 400, 100, "invalid client");
                return;
            }
            string code = Guid.NewGuid().ToString("N").Substring(0, 12);
            _codes.Add(code);
            Server.Reply(context, 200, "<html><body>Authorization code: <b id=\"code\">" + code + "</b></body></html>", "text/html");
        }

        /// <summary>
        /// Exchanges a code or a refresh token for new tokens; a refreshed refresh token replaces the old one.
        /// </summary>
        private void Token(HttpListenerContext context, NameValueCollection query)
        {
            string tokens = Path.Combine(_state, "tokens.txt");
            List<string[]> known = System.IO.File.Exists(tokens) ? System.IO.File.ReadAllLines(tokens).Select(l => l.Split('\t')).ToList() : new List<string[]>();
            bool granted = query["client_id"] == ClientId && query["client_secret"] == ClientSecret
                && (query["grant_type"] == "authorization_code" && _codes.Remove(query["code"] ?? "")
                    || query["grant_type"] == "refresh_token" && known.RemoveAll(t => t[1] == query["refresh_token"]) > 0);
            if (!granted)
            {
                Error(context, 400, 110, "invalid grant");
                return;
            }
            string access = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
            known.Add(new[] { access, refresh, DateTime.UtcNow.AddSeconds(ExpiresIn).Ticks.ToString() });
            System.IO.File.WriteAllLines(tokens, known.Select(t => string.Join("\t", t)));
            Server.ReplyJson(context, string.Format("{{\"access_token\": \"{0}\", \"refresh_token\": \"{1}\", \"expires_in\": {2}, \"scope\": \"basic netdisk\", \"session_key\": \"\", \"session_secret\": \"\"}}",
                access, refresh, ExpiresIn));
        }

        private bool TokenValid(string token)
        {
            string tokens = Path.Combine(_state, "tokens.txt");
            return token != null && System.IO.File.Exists(tokens) && System.IO.File.ReadAllLines(tokens)
                .Select(l => l.Split('\t')).Any(t => t[0] == token && new DateTime(long.Parse(t[2])) > DateTime.UtcNow);
        }

        private void Write(string path, byte[] data)
        {
            string local = _store.Local(path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            System.IO.File.WriteAllBytes(local, data);
        }

        private static byte[] ReadBody(HttpListenerContext context)
        {
            using (var body = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        private string Meta(FileSystemInfo item)
        {
            bool isDir = item is DirectoryInfo;
            return string.Format("{{\"fs_id\": {0}, \"path\": {1}, \"ctime\": {2}, \"mtime\": {3}, \"md5\": \"\", \"size\": {4}, \"isdir\": {5}, \"isdelete\": false}}",
                Math.Abs(item.FullName.GetHashCode()), Server.Json(_store.PathOf(item)), Unix(item.CreationTimeUtc), Unix(item.LastWriteTimeUtc),
                isDir ? 0 : ((FileInfo)item).Length, isDir ? "true" : "false");
        }

        private static long Unix(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static void Error(HttpListenerContext context, int status, int code, string message)
        {
            Server.Reply(context, status, string.Format("{{\"error_code\": {0}, \"error_msg\": {1}}}", code, Server.Json(message)), "application/json");
        }
    }
}

// Stand-in for the Dropbox v1 HTTP API (api, api-content and www hosts, here under /api, /api-content
// and /www of the stand-in server), serving a folder on disk as the user's Dropbox. Requests are
// checked against OAuth 1.0 HMAC-SHA1 signatures made with the application key and secret below.
// GET /api-content/1/chunked_upload-errors?next=N makes the next N chunked uploads fail with 503.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace StandInServer
{
    public class Dropbox : IService
    {
        /// <summary>
        /// The application registered with the stand-in: the placeholders of WDTransportDropbox.dll.config.
        /// </summary>
        public const string ApplicationKey = "YOUR_APPLICATION_KEY";
        public const string ApplicationSecret = "YOUR_APPLICATION_SECRET";
        public const string DisplayName = "Stand-in User";

        private readonly Store _store;
        private readonly string _state;
        private readonly object _sync = new object();
        /// <summary>
        /// Request tokens: secret, and whether the user has approved it.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, bool>> _requestTokens = new Dictionary<string, Tuple<string, bool>>();
        private int _uploadErrors;

        /// <param name="folder">data: files/ is the user's Dropbox; tokens, uploads and cursors are kept beside it</param>
        public Dropbox(string folder)
        {
            _store = new Store(folder);
            _state = folder;
            Directory.CreateDirectory(Path.Combine(_state, "uploads"));
        }

        public bool Handle(HttpListenerContext context)
        {
            string[] segments = context.Request.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length < 3 || segments[1] != "1" || (segments[0] != "api" && segments[0] != "api-content" && segments[0] != "www"))
                return false;
            string call = string.Join("/", segments.Skip(2).Take(2));
            NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            lock (_sync)
            {
                if (call == "oauth/request_token")
                    RequestToken(context);
                else if (call == "oauth/authorize")
                    Authorize(context, query["oauth_token"]);
                else if (call == "oauth/access_token")
                    AccessToken(context, query["oauth_token"]);
                else if (call == "chunked_upload-errors")
                {
                    _uploadErrors = int.Parse(query["next"] ?? "1");
                    Server.Reply(context, 200, "ok");
                }
                else if (!SignatureValid(context, AccessTokenSecret(query["oauth_token"])))
                    Server.Reply(context, 401, "{\"error\": \"Invalid or expired token.\"}", "application/json");
                else
                    Call(context, segments, query);
            }
            return true;
        }

        private void Call(HttpListenerContext context, string[] segments, NameValueCollection query)
        {
            switch (segments[2])
            {
                case "account":
                    long used = _store.Used();
                    long quota = used + new DriveInfo(Path.GetPathRoot(_store.Root)).AvailableFreeSpace;
                    Server.ReplyJson(context, string.Format("{{\"display_name\": {0}, \"uid\": \"1\", \"country\": \"\", \"referral_link\": \"\", \"quota_info\": {{\"quota\": {1}, \"normal\": {2}, \"shared\": 0}}}}",
                        Server.Json(DisplayName), quota, used));
                    break;
                case "metadata":
                    var item = _store.Find(query["path"]);
                    if (item == null)
                        Server.Reply(context, 404, "{\"error\": \"Path not found\"}", "application/json");
                    else
                        Server.ReplyJson(context, Meta(item, query["list"] == "true"));
                    break;
                case "search":
                    var folder = _store.Find(query["path"]) as DirectoryInfo;
                    int limit = int.Parse(query["file_limit"] ?? "1000");
                    var hits = folder == null ? new FileSystemInfo[0] : folder.EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
                        .Where(i => i.Name.IndexOf(query["query"], StringComparison.OrdinalIgnoreCase) >= 0).Take(limit);
                    Server.ReplyJson(context, "[" + string.Join(", ", hits.Select(i => Meta(i, false))) + "]");
                    break;
                case "fileops":
                    FileOp(context, segments[3], query);
                    break;
                // Always answers every change in one reply with has_more false, whereas Dropbox
                // splits a long delta over several replies with has_more true.
                case "delta":
                    Delta(context, query["cursor"]);
                    break;
                case "files":
                    var file = _store.Find(ApiPath(segments, 4)) as FileInfo;
                    if (file == null)
                        Server.Reply(context, 404, "{\"error\": \"File not found\"}", "application/json");
                    else
                        Server.Reply(context, 200, File.ReadAllBytes(file.FullName), "application/octet-stream");
                    break;
                case "chunked_upload":
                    if (_uploadErrors > 0)
                    {
                        _uploadErrors--;
                        context.Request.InputStream.CopyTo(Stream.Null);
                        Server.Reply(context, 503, "{\"error\": \"Service unavailable\"}", "application/json");
                        break;
                    }
                    ChunkedUpload(context, query["upload_id"], long.Parse(query["offset"] ?? "0"));
                    break;
                case "commit_chunked_upload":
                    string upload = query["upload_id"] == null ? null : Path.Combine(_state, "uploads", Path.GetFileName(query["upload_id"]));
                    if (upload == null || !File.Exists(upload))
                    {
                        Server.Reply(context, 400, "{\"error\": \"Invalid upload_id\"}", "application/json");
                        break;
                    }
                    string target = _store.Local(ApiPath(segments, 4));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Always overwrites the target; the overwrite and parent_rev arguments that
                    // Dropbox honours are ignored.
                    File.Copy(upload, target, true);
                    File.Delete(upload);
                    Server.ReplyJson(context, Meta(new FileInfo(target), false));
                    break;
                default:
                    Server.Reply(context, 404, "no such call");
                    break;
            }
        }

        private void FileOp(HttpListenerContext context, string operation, NameValueCollection query)
        {
            if (operation == "create_folder")
            {
                if (_store.Find(query["path"]) != null)
                {
                    Server.Reply(context, 403, "{\"error\": \"There is already a folder at the given destination\"}", "application/json");
                    return;
                }
                var created = Directory.CreateDirectory(_store.Local(query["path"]));
                Server.ReplyJson(context, Meta(created, false));
                return;
            }
            var item = _store.Find(operation == "move" ? query["from_path"] : query["path"]);
            if (item == null)
            {
                Server.Reply(context, 404, "{\"error\": \"Path not found\"}", "application/json");
                return;
            }
            if (operation == "delete")
            {
                string meta = Meta(item, false);
                if (item is DirectoryInfo)
                    Directory.Delete(item.FullName, true);
                else
                    File.Delete(item.FullName);
                Server.ReplyJson(context, meta);
            }
            else if (operation == "move")
            {
                string to = _store.Local(query["to_path"]);
                if (File.Exists(to) || Directory.Exists(to))
                {
                    Server.Reply(context, 403, "{\"error\": \"A file or folder already exists at the destination\"}", "application/json");
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (item is DirectoryInfo)
                    Directory.Move(item.FullName, to);
                else
                    File.Move(item.FullName, to);
                Server.ReplyJson(context, Meta(_store.Find(query["to_path"]), false));
            }
            else
            {
                // fileops/copy gets 404 here, whereas Dropbox v1 offers it; the root argument that
                // Dropbox requires for fileops is ignored as well.
                Server.Reply(context, 404, "no such call");
            }
        }

        private void ChunkedUpload(HttpListenerContext context, string uploadId, long offset)
        {
            uploadId = uploadId == null ? Guid.NewGuid().ToString("N") : Path.GetFileName(uploadId);
            string upload = Path.Combine(_state, "uploads", uploadId);
            long length = File.Exists(upload) ? new FileInfo(upload).Length : 0;
            // A chunk must start where the upload ends; otherwise 400 tells the current offset.
            int status = 400;
            if (offset == length)
            {
                using (var stream = new FileStream(upload, FileMode.Append))
                    context.Request.InputStream.CopyTo(stream);
                length = new FileInfo(upload).Length;
                status = 200;
            }
            string reply = string.Format("{{\"upload_id\": {0}, \"offset\": {1}, \"expires\": {2}}}", Server.Json(uploadId), length, Server.Json(Date(DateTime.UtcNow.AddDays(1))));
            Server.Reply(context, status, reply, "application/json");
        }

        /// <summary>
        /// Changes since the snapshot the cursor names: created or changed items with their metadata,
        /// deleted ones with null. An unknown or empty cursor resets: every item is listed.
        /// </summary>
        private void Delta(HttpListenerContext context, string cursor)
        {
            Dictionary<string, string> before = _store.Load(cursor);
            Dictionary<string, string> now = _store.State();
            var entries = _store.Changes(before, now).Select(change => string.Format("[{0}, {1}]",
                Server.Json(change.Key), change.Value.Item2 == null ? "null" : Meta(_store.Find(change.Key), false)));
            Server.ReplyJson(context, string.Format("{{\"entries\": [{0}], \"reset\": {1}, \"cursor\": \"{2}\", \"has_more\": false}}",
                string.Join(", ", entries), before == null ? "true" : "false", _store.Save(now)));
        }

        private void RequestToken(HttpListenerContext context)
        {
            if (!SignatureValid(context, string.Empty))
            {
                Server.Reply(context, 401, "{\"error\": \"Unauthorized\"}", "application/json");
                return;
            }
            string token = Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N");
            _requestTokens[token] = Tuple.Create(secret, false);
            Server.Reply(context, 200, "oauth_token_secret=" + secret + "&oauth_token=" + token);
        }

        /// <summary>
        /// Approves the request token as soon as this page is fetched, with no sign-in, consent
        /// step or signature check, whereas Dropbox shows the user a page to sign in and allow the
        /// application before the token counts as authorized.
        /// </summary>
        private void Authorize(HttpListenerContext context, string token)
        {
            if (token == null || !_requestTokens.ContainsKey(token))
            {
                Server.Reply(context, 400, "<html><body>Unknown request token.</body></html>", "text/html");
                return;
            }
            _requestTokens[token] = Tuple.Create(_requestTokens[token].Item1, true);
            Server.Reply(context, 200, "<html><body>The application may now use your Dropbox.</body></html>", "text/html");
        }

        private void AccessToken(HttpListenerContext context, string requestToken)
        {
            Tuple<string, bool> pending;
            if (requestToken == null || !_requestTokens.TryGetValue(requestToken, out pending) || !pending.Item2 || !SignatureValid(context, pending.Item1))
            {
                Server.Reply(context, 401, "{\"error\": \"Request token has not been properly authorized.\"}", "application/json");
                return;
            }
            _requestTokens.Remove(requestToken);
            string token = Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N");
            File.AppendAllText(Path.Combine(_state, "tokens.txt"), token + "\t" + secret + Environment.NewLine);
            Server.Reply(context, 200, "oauth_token_secret=" + secret + "&oauth_token=" + token + "&uid=1");
        }

        /// <summary>
        /// The secret of a known access token, or null.
        /// </summary>
        private string AccessTokenSecret(string token)
        {
            string tokens = Path.Combine(_state, "tokens.txt");
            if (token == null || !File.Exists(tokens))
                return null;
            return File.ReadAllLines(tokens).Select(l => l.Split('\t')).Where(p => p[0] == token).Select(p => p[1]).FirstOrDefault();
        }

        /// <summary>
        /// Checks the request's OAuth 1.0 HMAC-SHA1 signature against the application secret and tokenSecret.
        /// </summary>
        private static bool SignatureValid(HttpListenerContext context, string tokenSecret)
        {
            // Only OAuth parameters in the query string are read; an Authorization header or form
            // body parameters, which OAuth 1.0 and Dropbox also accept, are ignored, and the
            // timestamp and nonce are not checked.
            NameValueCollection query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            // Only HMAC-SHA1 passes here, whereas Dropbox v1 also accepted PLAINTEXT signatures.
            if (tokenSecret == null || query["oauth_consumer_key"] != ApplicationKey || query["oauth_signature_method"] != "HMAC-SHA1" || query["oauth_signature"] == null)
                return false;
            string parameters = string.Join("&", query.AllKeys.Where(k => k != "oauth_signature")
                .Select(k => new { Key = k, Value = query[k] }).OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            string signatureBase = context.Request.HttpMethod + "&" + Uri.EscapeDataString(context.Request.Url.GetLeftPart(UriPartial.Path)) + "&" + Uri.EscapeDataString(parameters);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString(ApplicationSecret) + "&" + Uri.EscapeDataString(tokenSecret))))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase))) == query["oauth_signature"];
        }

        /// <summary>
        /// The API path ("/a/b") from the URL segments after the call and the root.
        /// </summary>
        private static string ApiPath(string[] segments, int first)
        {
            return "/" + string.Join("/", segments.Skip(first).Select(Uri.UnescapeDataString));
        }

        private string Meta(FileSystemInfo item, bool withContents)
        {
            bool isDir = item is DirectoryInfo;
            long bytes = isDir ? 0 : ((FileInfo)item).Length;
            // revision is always 1, whereas Dropbox's revision grows with each change of the file.
            string meta = string.Format("{{\"size\": \"{0} bytes\", \"rev\": \"{1:x}\", \"thumb_exists\": false, \"bytes\": {0}, \"modified\": {2}, {3}\"path\": {4}, \"is_dir\": {5}, \"icon\": \"{6}\", \"root\": \"dropbox\", \"revision\": 1",
                bytes, item.LastWriteTimeUtc.Ticks, Server.Json(Date(item.LastWriteTimeUtc)), isDir ? "" : "\"client_mtime\": " + Server.Json(Date(item.LastWriteTimeUtc)) + ", \"mime_type\": \"application/octet-stream\", ",
                Server.Json(_store.PathOf(item)), isDir ? "true" : "false", isDir ? "folder" : "page_white");
            // The folder hash is always "0" and a hash argument is not honoured, whereas Dropbox
            // answers 304 when the folder has not changed since the hash the client sends.
            if (isDir && withContents)
                meta += ", \"hash\": \"0\", \"contents\": [" + string.Join(", ", ((DirectoryInfo)item).EnumerateFileSystemInfos().Select(i => Meta(i, false))) + "]";
            return meta + "}";
        }

        private static string Date(DateTime utc)
        {
            return utc.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture);
        }
    }
}

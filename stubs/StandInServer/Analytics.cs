// Stand-in for the analytics collect endpoint (GET /collect): each hit's parameters are appended as one
// line (the query string) to <dataFolder>/analytics/hits.txt. GET /collect-errors?next=N makes the next N
// hits fail with 503.
using System.IO;
using System.Net;
using System.Web;

namespace StandInServer
{
    public class Analytics : IService
    {
        private readonly string _hits;
        private readonly object _sync = new object();
        private int _errors;

        public Analytics(string folder)
        {
            Directory.CreateDirectory(folder);
            _hits = Path.Combine(folder, "hits.txt");
        }

        public bool Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            lock (_sync)
            {
                if (path == "/collect-errors")
                {
                    _errors = int.Parse(HttpUtility.ParseQueryString(context.Request.Url.Query)["next"] ?? "1");
                    Server.Reply(context, 200, "ok");
                }
                else if (path != "/collect")
                {
                    return false;
                }
                else if (_errors > 0)
                {
                    _errors--;
                    Server.Reply(context, 503, "unavailable");
                }
                else
                {
                    File.AppendAllText(_hits, context.Request.Url.Query.TrimStart('?') + "\n");
                    Server.Reply(context, 200, "GIF89a", "image/gif");
                }
            }
            return true;
        }
    }
}

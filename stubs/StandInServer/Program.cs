// Stand-in for the web services the back end calls (Dropbox, Baidu, analytics, a storage device), which cannot be reached from here.
// One HttpListener on 127.0.0.1 serves every service from files in a data folder; each service is
// one class that answers the requests it recognises.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace StandInServer
{
    public interface IService
    {
        /// <summary>
        /// Answers the request and returns true when it is one of this service's.
        /// </summary>
        bool Handle(HttpListenerContext context);
    }

    public class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<IService> _services;

        public Server(int port, string dataFolder)
        {
            Directory.CreateDirectory(dataFolder);
            _services = new List<IService> { new Dropbox(Path.Combine(dataFolder, "dropbox")), new Baidu(Path.Combine(dataFolder, "baidu")),
                new Analytics(Path.Combine(dataFolder, "analytics")), new Device(dataFolder) };
            // Plain HTTP on the loopback address only, whereas the real services are reached over
            // HTTPS at their own hosts, so clients must be pointed at this URL.
            Url = string.Format("http://127.0.0.1:{0}/", port);
            _listener.Prefixes.Add(Url);
            _listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The server's base URL, ending in "/".
        /// </summary>
        public string Url { get; private set; }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: StandInServer <port> <dataFolder>");
                return 2;
            }
            using (var server = new Server(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("listening on " + server.Url + "; Enter stops");
                Console.ReadLine();
            }
            return 0;
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                if (!_services.Any(service => service.Handle(context)))
                    Reply(context, 404, "no such call");
            }
            catch (Exception e)
            {
                try { Reply(context, 500, e.ToString()); } catch (Exception) { }
            }
        }

        public static void Reply(HttpListenerContext context, int status, string body, string contentType = "text/plain")
        {
            Reply(context, status, Encoding.UTF8.GetBytes(body), contentType);
        }

        public static void Reply(HttpListenerContext context, int status, byte[] body, string contentType)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public static void ReplyJson(HttpListenerContext context, string json)
        {
            Reply(context, 200, json, "application/json");
        }

        /// <summary>
        /// value as a JSON string literal.
        /// </summary>
        public static string Json(string value)
        {
            if (value == null)
                return "null";
            var text = new StringBuilder("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\')
                    text.Append('\\').Append(c);
                else if (c < ' ')
                    text.AppendFormat("\\u{0:x4}", (int)c);
                else
                    text.Append(c);
            }
            return text.Append('"').ToString();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}

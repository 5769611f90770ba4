using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;

namespace TransportExample
{
    /// <summary>
    /// TransportExample &lt;path&gt; &lt;configDir&gt; &lt;command&gt; [args]: opens the session for
    /// path through the plugins in Plugins/ and runs one command on it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: TransportExample <path> <configDir> <command> [args]");
                return 2;
            }
            try
            {
                ISession session = SessionFactory.GetSession(args[0], args[1]);
                if (session == null)
                {
                    Console.Error.WriteLine("no session");
                    return 1;
                }
                return Run(session, args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: {1}", e.GetType().Name, e.Message); if (Environment.GetEnvironmentVariable("TRACE") != null) Console.Error.WriteLine(e);
                return 1;
            }
        }

        private static int Run(ISession session, string[] args)
        {
            var auth = session as ISessionAuthentication;
            string command = args[2];
            // A caller signs in before it uses a session that needs it.
            if (auth != null && command != "auth" && command != "check" && command != "login")
                auth.Login();
            switch (command)
            {
                case "auth":
                    auth.Authorize(RequestCredentials);
                    Console.WriteLine("authorized");
                    return 0;
                case "check":
                    Console.WriteLine(auth.HasValidCredentials);
                    return 0;
                case "login":
                    auth.Login();
                    Console.WriteLine("logged in: " + session.Folder.TransportPath);
                    return 0;
                case "info":
                    IStorageInfo info = session.StorageInfo;
                    Console.WriteLine("{0} {1}: {2} free of {3}", info.MachineName, info.FolderName, info.FreeCapacity, info.TotalCapacity);
                    return 0;
                case "ls":
                    IFolder folder = args.Length > 3 ? session.Folder.Folder(args[3]) : session.Folder;
                    foreach (IItem item in folder.Items())
                        Console.WriteLine("{0} {1} {2} {3:u}", item is IFolder ? "d" : "-", item.Size, item.Name, item.LastWriteTimeUTC);
                    return 0;
                case "mkdir":
                    session.Folder.Folder(args[3]).CreateFullPath();
                    Console.WriteLine("created " + args[3]);
                    return 0;
                case "put":
                    IFile target = session.Folder.File(args[4]);
                    using (var source = new LocalStream(args[3]))
                        target.Copy(target, source, CancellationToken.None, true,
                            (item, copied, total) => Console.WriteLine("{0} of {1}", copied, total));
                    Console.WriteLine("put " + args[4]);
                    return 0;
                case "get":
                    using (IStream remote = session.Folder.File(args[3]).OpenRead())
                    using (var local = File.Create(args[4]))
                    {
                        var buffer = new byte[64 * 1024];
                        int read;
                        while ((read = remote.Read(buffer, buffer.Length)) > 0)
                            local.Write(buffer, 0, read);
                        Console.WriteLine("got {0} bytes", local.Length);
                    }
                    return 0;
                case "mv":
                    Item(session, args[3]).Move(args[4], args.Contains("--overwrite"));
                    Console.WriteLine("moved " + args[3] + " to " + args[4]);
                    return 0;
                case "rm":
                    Item(session, args[3]).Delete();
                    Console.WriteLine("removed " + args[3]);
                    return 0;
                case "changes":
                    IJournal journal = session.CreateJournal();
                    if (args.Length > 3)
                        journal.Cursor = args[3];
                    journal.NotifyChanges((item, reason) => Console.WriteLine("{0} {1} {2}", reason, item is IFolder ? "folder" : "file", item.TransportPath), CancellationToken.None);
                    Console.WriteLine("cursor " + journal.Cursor);
                    return 0;
                case "blacklisted":
                    Console.WriteLine("factory: {0}", BlacklistFactory.IsBlacklisted(args[3]));
                    Console.WriteLine("item: {0}", Item(session, args[3]).IsBlacklisted);
                    return 0;
                default:
                    Console.Error.WriteLine("unknown command: " + command);
                    return 2;
            }
        }

        /// <summary>
        /// A path ending in a separator is a folder, any other a file.
        /// </summary>
        private static IItem Item(ISession session, string path)
        {
            if (path.EndsWith("\\") || path.EndsWith("/"))
                return session.Folder.Folder(path);
            return session.Folder.File(path);
        }

        /// <summary>
        /// Shows the sign-in URL the session put into Tag and reads one line: an empty line
        /// confirms, any other text (a code the page showed) goes back into Tag.
        /// </summary>
        private static bool RequestCredentials(ISession session, Action<string> setUser, Action<SecureString> setSecret)
        {
            if (session.Tag != null)
                Console.WriteLine("open " + session.Tag + " and press Enter (or type the code it shows)");
            string line = Console.ReadLine();
            if (line == null)
                return false;
            if (line.Length > 0)
                session.Tag = line;
            return true;
        }

        /// <summary>
        /// A local file read as the source of a put.
        /// </summary>
        private class LocalStream : IStream
        {
            private readonly FileStream _file;

            public LocalStream(string path)
            {
                _file = File.OpenRead(path);
            }

            public ulong Size
            {
                get { return (ulong)_file.Length; }
            }

            public int Read(byte[] array, int count)
            {
                return _file.Read(array, 0, count);
            }

            public Task<int> ReadAsync(byte[] buffer, int count, CancellationToken cancellationToken)
            {
                return Task.FromResult(Read(buffer, count));
            }

            public int Write(byte[] array, int count, DateTime? lastModified = null)
            {
                throw new NotSupportedException();
            }

            public Task<int> WriteAsync(byte[] buffer, int count, CancellationToken cancellationToken, DateTime? lastModified = null)
            {
                throw new NotSupportedException();
            }

            public void Write(IStream source, CancellationToken cancellationToken, CopyProgressDelegate<ulong, ulong> notify = null, DateTime? lastModified = null)
            {
                throw new NotSupportedException();
            }

            public ulong Seek(ulong offset, uint origin = (int)SeekOrigin.Begin)
            {
                return (ulong)_file.Seek((long)offset, (SeekOrigin)origin);
            }

            public void Dispose()
            {
                _file.Dispose();
            }
        }
    }
}

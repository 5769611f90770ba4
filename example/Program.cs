using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using WDTransport;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;

namespace TransportExample
{
    /// <summary>
    /// TransportExample &lt;path&gt; &lt;configDir&gt; &lt;command&gt; [args] [options]: opens the session
    /// for path through the plugins in Plugins/ and runs one command on it. Options: --url U (the
    /// device or share URL of the session), --lan U and --lansecure U (a device's LAN URLs),
    /// --user U and --password P (the sign-in of a device or share), --shareuser U and
    /// --sharepassword P (the user of a device's shares), --overwrite.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Keys are the option names with their dashes; "--overwrite" has an empty value and counts
        /// by its presence alone.
        /// </summary>
        private static readonly Dictionary<string, string> Options = new Dictionary<string, string>();

        public static int Main(string[] arguments)
        {
            var positional = new List<string>();
            for (int i = 0; i < arguments.Length; i++)
            {
                // Any other "--" argument takes the next one as its value, even one starting with
                // "--". A trailing "--x" with nothing after it is kept as a positional. A repeated
                // option keeps its last value.
                if (arguments[i] == "--overwrite")
                    Options[arguments[i]] = "";
                else if (arguments[i].StartsWith("--") && i + 1 < arguments.Length)
                    Options[arguments[i]] = arguments[++i];
                else
                    positional.Add(arguments[i]);
            }
            // args holds only the positionals: path, configDir, command, then the command's own
            // arguments. Options may therefore stand anywhere on the line.
            string[] args = positional.ToArray();
            // analytics is checked before the count of three, so it runs without opening any
            // session.
            if (args.Length > 0 && args[0] == "analytics")
                return Analytics.Run(args);
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: TransportExample <path> <configDir> <command> [args] | analytics <name> <tid> <an> <av>");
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
                // Any of the following ends in the catch with exit code 1: the cast when the
                // session is not an ISessionMyCloud, a malformed URL, or the reflection below when
                // the session's type lacks the member. These settings come before Run so that its
                // sign-in already uses them.
                if (Options.ContainsKey("--url"))
                    ((ISessionMyCloud)session).Url = new Uri(Options["--url"]);
                // The user of a device's shares (its session's "User" credentials).
                if (Options.ContainsKey("--shareuser"))
                    session.GetType().GetMethod("SetCredentials").Invoke(session, new object[] { "User",
                        Tuple.Create(Options["--shareuser"], Options.ContainsKey("--sharepassword") ? Options["--sharepassword"] : "") });
                // A device's LAN URLs (the lan and lanSecure of its session).
                foreach (string option in new[] { "--lan", "--lansecure" })
                    if (Options.ContainsKey(option))
                        session.GetType().GetProperty(option == "--lan" ? "lan" : "lanSecure").SetValue(session, new Uri(Options[option]));
                return Run(session, args);
            }
            catch (Exception e)
            {
                // Setting TRACE to any value, even an empty one, also prints the full exception
                // with its stack.
                Console.Error.WriteLine("{0}: {1}", e.GetType().Name, e.Message); if (Environment.GetEnvironmentVariable("TRACE") != null) Console.Error.WriteLine(e);
                return 1;
            }
        }

        private static int Run(ISession session, string[] args)
        {
            // Null for sessions without sign-in. "auth", "check" and "logout" then throw
            // NullReferenceException, which Main turns into exit code 1.
            var auth = session as ISessionAuthentication;
            string command = args[2];
            // A caller signs in before it uses a session that needs it, with the sign-in it was given.
            if (auth != null && command != "auth" && command != "check" && command != "logout")
            {
                // With --user, the given sign-in is handed over before every Login. Without it,
                // Login uses whatever the session already holds.
                if (Options.ContainsKey("--user"))
                    auth.Authorize(RequestCredentials);
                auth.Login();
            }
            // Commands read args[3] and args[4] without a count check. A missing one throws
            // IndexOutOfRangeException and ends in exit code 1.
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
                    Console.WriteLine("logged in: " + session.Folder.TransportPath + (session is ISessionMyCloud ? " at " + ((ISessionMyCloud)session).Url : ""));
                    return 0;
                case "logout":
                    auth.Logout();
                    Console.WriteLine("logged out");
                    return 0;
                case "info":
                    IStorageInfo info = session.StorageInfo;
                    Console.WriteLine("{0} {1}: {2} free of {3}", info.MachineName, info.FolderName, info.FreeCapacity, info.TotalCapacity);
                    return 0;
                case "ls":
                    IFolder folder = args.Length > 3 ? session.Folder.Folder(args[3]) : session.Folder;
                    // A trailing "/" or "\" is trimmed from the printed name, since Item reads
                    // such a separator as marking a folder.
                    foreach (IItem item in folder.Items())
                        Console.WriteLine("{0} {1} {2} [{3}] created {4:u} written {5:u}", item is IFolder ? "d" : "-", item.Size, item.Name.TrimEnd('/', '\\'),
                            item.Attributes, item.CreationTimeUTC, item.LastWriteTimeUTC);
                    return 0;
                case "mkdir":
                    session.Folder.Folder(args[3]).CreateFullPath();
                    Console.WriteLine("created " + args[3]);
                    return 0;
                case "put":
                    IFile target = session.Folder.File(args[4]);
                    using (var source = new LocalStream(args[3]))
                        target.Copy(new LocalFile(args[3]), source, CancellationToken.None, true,
                            (item, copied, total) => Console.WriteLine("{0} of {1}", copied, total));
                    // The copy keeps the times of the original.
                    target.CreationTimeUTC = File.GetCreationTimeUtc(args[3]);
                    target.LastWriteTimeUTC = File.GetLastWriteTimeUtc(args[3]);
                    Console.WriteLine("put " + args[4]);
                    return 0;
                case "get":
                    // File.Create truncates a local file that already exists.
                    using (IStream remote = session.Folder.File(args[3]).OpenRead())
                    using (var local = File.Create(args[4]))
                    {
                        // Reads at most 64 * 1024 = 65536 bytes per call until Read gives 0;
                        // local.Length is then the total written.
                        var buffer = new byte[64 * 1024];
                        int read;
                        while ((read = remote.Read(buffer, buffer.Length)) > 0)
                            local.Write(buffer, 0, read);
                        Console.WriteLine("got {0} bytes", local.Length);
                    }
                    return 0;
                // args[4] is joined to the root's transport path with a backslash, and --overwrite
                // passes true.
                case "mv":
                    // A move is given the whole transport path of its target.
                    Item(session, args[3]).Move(session.PathHelper.Combine(session.Folder.TransportPath, args[4], '\\'), Options.ContainsKey("--overwrite"));
                    Console.WriteLine("moved " + args[3] + " to " + args[4]);
                    return 0;
                case "rm":
                    Item(session, args[3]).Delete();
                    Console.WriteLine("removed " + args[3]);
                    return 0;
                case "changes":
                    IJournal journal = session.CreateJournal();
                    // Without a cursor the journal starts from its own default. The cursor printed
                    // at the end can be given back as args[3] to see only later changes.
                    if (args.Length > 3)
                        journal.Cursor = args[3];
                    journal.NotifyChanges((item, reason) => Console.WriteLine("{0} {1} {2}", reason, item is IFolder ? "folder" : "file", item.TransportPath), CancellationToken.None);
                    Console.WriteLine("cursor " + journal.Cursor);
                    return 0;
                case "blacklisted":
                    // Prints the factory's answer for the raw path beside the item's own, so the
                    // two can be compared.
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
        /// Gives the user and password of the options; else shows the sign-in URL the session put
        /// into Tag and reads one line: an empty line confirms, any other text (a code the page
        /// showed) goes back into Tag.
        /// </summary>
        private static bool RequestCredentials(ISession session, Action<string> setUser, Action<SecureString> setSecret)
        {
            // When setUser is null, the prompt is used even if --user was given.
            if (Options.ContainsKey("--user") && setUser != null)
            {
                setUser(Options["--user"]);
                // A missing --password gives an empty secret.
                setSecret((Options.ContainsKey("--password") ? Options["--password"] : "").ConvertToSecureString());
                return true;
            }
            if (session.Tag != null)
                Console.WriteLine("open " + session.Tag + " and press Enter (or type the code it shows)");
            string line = Console.ReadLine();
            // Null means the input has ended, as with a closed stdin, and declines the sign-in.
            if (line == null)
                return false;
            // An empty line leaves Tag as the session set it.
            if (line.Length > 0)
                session.Tag = line;
            return true;
        }

        /// <summary>
        /// A local file, as the item a put copies from.
        /// </summary>
        public class LocalFile : BaseItem
        {
            private readonly FileInfo _file;

            /// <summary>
            /// Name and TransportName get the file name; FullName and TransportPath get the
            /// absolute local path.
            /// </summary>
            public LocalFile(string path)
            {
                _file = new FileInfo(path);
                Name = TransportName = _file.Name;
                FullName = TransportPath = _file.FullName;
            }

            public override IPath PathHelper { get { return null; } }
            /// <summary>
            /// Setting Exists does nothing; the other setters, Delete and Move throw
            /// NotSupportedException.
            /// </summary>
            public override bool Exists { get { return _file.Exists; } set { } }
            public override ulong Size { get { return (ulong)_file.Length; } set { throw new NotSupportedException(); } }
            public override ItemAttributes Attributes { get { return ItemAttributes.Archive; } set { throw new NotSupportedException(); } }
            public override DateTime CreationTimeUTC { get { return _file.CreationTimeUtc; } set { throw new NotSupportedException(); } }
            public override DateTime LastAccessTimeUTC { get { return _file.LastAccessTimeUtc; } set { throw new NotSupportedException(); } }
            public override DateTime LastWriteTimeUTC { get { return _file.LastWriteTimeUtc; } set { throw new NotSupportedException(); } }
            public override void Delete() { throw new NotSupportedException(); }
            public override void Move(string path, bool overwrite, DateTime? modifiedTimeUTC = null) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A local file read as the source of a put.
        /// </summary>
        public class LocalStream : IStream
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
                // Runs synchronously and ignores the token.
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

            /// <summary>
            /// origin is cast straight to SeekOrigin, so 0, 1 and 2 mean Begin, Current and End.
            /// </summary>
            public ulong Seek(ulong offset, uint origin = (int)SeekOrigin.Begin)
            {
                return (ulong)_file.Seek((long)offset, (SeekOrigin)origin);
            }

            public void Dispose()
            {
                // Closes the file opened in the constructor; put disposes it through its using
                // block.
                _file.Dispose();
            }
        }
    }
}

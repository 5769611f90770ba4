/*
 * Integration tests that drive a Dropbox session against the StandIn service, which keeps the
 * account's files under StandIn.DataFolder so results can be checked on disk. DropboxAccount is an
 * xUnit class fixture built once for DropboxTests: it signs in through the session's own Authorize
 * and keeps the tokens in a fresh config folder. Its Open method then logs a new session in from
 * that folder. Each test works under a top-level folder of its own, so no test needs another's
 * files. Put and Get go through TestFiles, and changes are read through a journal whose cursor
 * marks what has already been reported.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using Xunit;

namespace WDTransport.Tests
{
    /// <summary>
    /// One Dropbox account on the stand-in, authorized once through the session's own sign-in.
    /// </summary>
    public class DropboxAccount
    {
        /// <summary>
        /// The part between the colon and the first backslash names the account, and dropbox is the
        /// root; the blacklist test builds full item paths on this same prefix.
        /// </summary>
        public const string Path = @"dropbox:12345678-1234-1234-1234-123456789abc\dropbox\";

        public DropboxAccount()
        {
            // Url is kept so that tests can call the service directly, as the chunk-failure test
            // does to make uploads fail.
            Url = StandIn.Url;
            ConfigFolder = StandIn.NewConfigFolder();
            // Authorize stores the tokens in settings under ConfigFolder, where Open and any later
            // GetSession on the same folder read them back.
            var session = (ISessionAuthentication)SessionFactory.GetSession(Path, ConfigFolder);
            session.Authorize(StandIn.OpenTagUrl);
        }

        public string Url { get; private set; }
        public string ConfigFolder { get; private set; }

        /// <summary>
        /// A signed-in session, as a caller opens one.
        /// </summary>
        public ISession Open()
        {
            // Each call creates a fresh session object, so every test logs in on a session of its
            // own while sharing the stored tokens.
            var session = (ISessionAuthentication)SessionFactory.GetSession(Path, ConfigFolder);
            session.Login();
            return session;
        }
    }

    public class DropboxTests : IClassFixture<DropboxAccount>
    {
        private readonly DropboxAccount _account;
        private readonly ISession _session;

        public DropboxTests(DropboxAccount account)
        {
            _account = account;
            // xUnit builds a new DropboxTests for every test, so each test starts with a new
            // login.
            _session = account.Open();
        }

        private string Files
        {
            // This is where the service keeps the account's files, which lets a test compare what
            // the session did with the real folders.
            get { return System.IO.Path.Combine(StandIn.DataFolder, "dropbox", "files"); }
        }

        private void Put(string remote, byte[] data, bool overwrite = true)
        {
            TestFiles.Put(_session, remote, data, overwrite);
        }

        private byte[] Get(string remote)
        {
            return TestFiles.Get(_session, remote);
        }

        [Fact]
        public void AuthorizeStoresEncryptedTokensThatCheckAccepts()
        {
            // Single requires exactly one .config file in the folder, and the token entries must
            // be named Token and TokenSecret.
            string config = File.ReadAllText(Directory.GetFiles(_account.ConfigFolder, "*.config").Single());
            Assert.Contains("key=\"Token\"", config);
            Assert.Contains("key=\"TokenSecret\"", config);
            var stored = _session.SessionConfiguration.AppSettings.Settings["Token"].Value;
            // The stored value differs from the plain token yet decrypts to it, so the setting
            // holds the token only in encrypted form.
            Assert.NotEqual(((WDTransport.OAuth1.OAuthV1)_session).Token.ConvertToUnsecureString(), stored);
            Assert.Equal(((WDTransport.OAuth1.OAuthV1)_session).Token.ConvertToUnsecureString(), stored.ConvertToEncryptedSecureString().ConvertToUnsecureString());
            // A new session on the same folder finds the stored tokens valid without logging in.
            Assert.True(((ISessionAuthentication)SessionFactory.GetSession(DropboxAccount.Path, _account.ConfigFolder)).HasValidCredentials);
        }

        [Fact]
        public void CheckIsFalseForTokensTheServiceDoesNotKnowAndWithoutTokens()
        {
            // A new config folder holds no tokens, so the check is false before anything is
            // stored.
            string folder = StandIn.NewConfigFolder();
            var session = (ISessionAuthentication)SessionFactory.GetSession(DropboxAccount.Path, folder);
            Assert.False(session.HasValidCredentials);
            // The tokens are stored encrypted, in the same form the session writes, so only the
            // service's refusal of them can make the check fail.
            session.SessionConfiguration.AppSettings.Settings.Add("Token", "unknown".ConvertToSecureString().ConvertToEncryptedString());
            session.SessionConfiguration.AppSettings.Settings.Add("TokenSecret", "unknown".ConvertToSecureString().ConvertToEncryptedString());
            session.SessionConfiguration.Save();
            // Reopening makes the session read the saved file instead of the in-memory settings.
            var reopened = (ISessionAuthentication)SessionFactory.GetSession(DropboxAccount.Path, folder);
            Assert.False(reopened.HasValidCredentials);
        }

        [Fact]
        public void InfoGivesTheAccountsQuota()
        {
            IStorageInfo info = _session.StorageInfo;
            Assert.Equal("Dropbox", info.MachineName);
            Assert.Equal("Stand-in User", info.FolderName);
            // Only relations are checked, because the quota numbers come from the service.
            Assert.True(info.TotalCapacity > 0 && info.FreeCapacity <= info.TotalCapacity);
        }

        [Fact]
        public void MkdirCreatesNestedFoldersAndLsListsThem()
        {
            // One CreateFullPath call creates ls, ls\b and ls\b\c.
            _session.Folder.Folder(@"ls\b\c").CreateFullPath();
            Put(@"ls\b\f.txt", Encoding.UTF8.GetBytes("hello"));
            Assert.True(Directory.Exists(System.IO.Path.Combine(Files, "ls", "b", "c")));

            // Names may come back with a trailing slash or backslash, so they are trimmed before
            // comparing.
            Assert.Contains(_session.Folder.Items().Cast<IItem>(), i => i is IFolder && i.Name.TrimEnd('/', '\\') == "ls");
            var items = _session.Folder.Folder(@"ls\b").Items().Cast<IItem>().ToList();
            Assert.Equal(new[] { "c", "f.txt" }, items.Select(i => i.Name.TrimEnd('/', '\\')).OrderBy(n => n));
            // The only file is f.txt, whose five UTF-8 bytes of "hello" give Size 5.
            Assert.Equal(5UL, items.OfType<IFile>().Single().Size);
            Assert.True(_session.Folder.Folder(@"ls\b\c").Exists);
            // The folder name f.txtdir begins with a file name, and the file inside it must still
            // be found as an existing file.
            Put(@"ls\f.txtdir\f.txt", new byte[] { 1 });
            Assert.True(_session.Folder.File(@"ls\f.txtdir\f.txt").Exists);
            DateTime written = _session.Folder.Folder(@"ls\b").LastWriteTimeUTC;
            Assert.Equal(DateTimeKind.Utc, written.Kind);
            DateTime local = Directory.GetLastWriteTimeUtc(System.IO.Path.Combine(Files, "ls", "b"));
            // The expected value is the disk time cut to whole seconds. For example, a time
            // 4,567,890 ticks past 10:00:00 loses those ticks and becomes 10:00:00, so the session
            // reports times with one-second precision and marks them as UTC.
            Assert.Equal(local.AddTicks(-(local.Ticks % TimeSpan.TicksPerSecond)), written);
        }

        [Fact]
        public void PutOfSeveralChunksAndOfAnEmptyFileGetsTheSameBytesBack()
        {
            // 5 * 1024 * 1024 + 123 = 5,243,003 bytes, a size meant to span several upload chunks;
            // seed 7 makes the data repeatable.
            var data = new byte[5 * 1024 * 1024 + 123];
            new Random(7).NextBytes(data);
            Put(@"put\big.bin", data);
            // An empty file must still be created as an existing file, not skipped.
            Put(@"put\empty.bin", new byte[0]);
            Assert.Equal(data, Get(@"put\big.bin"));
            Assert.Empty(Get(@"put\empty.bin"));
            Assert.True(_session.Folder.File(@"put\empty.bin").Exists);

            // Each synchronous write makes the whole file of its buffer.
            using (IStream stream = _session.Folder.File(@"put\twice.bin").OpenWrite(true))
            {
                stream.Write(new byte[] { 1, 2, 3 }, 3);
                stream.Write(new byte[] { 4 }, 1);
            }
            // The file holds only the last buffer, a single 4, not all four bytes that were
            // written.
            Assert.Equal(new byte[] { 4 }, Get(@"put\twice.bin"));
        }

        [Fact]
        public void PutFailsWhenEveryAttemptAtAChunkFails()
        {
            // Exactly 5 MiB, seeded with 8 so a failure never depends on which random bytes were
            // drawn.
            var data = new byte[5 * 1024 * 1024];
            new Random(8).NextBytes(data);
            // The test settings allow two attempts a chunk; both of the first chunk's fail.
            using (var client = new WebClient())
                client.DownloadString(_account.Url + "api-content/1/chunked_upload-errors?next=2");
            // ThrowsAny allows for the WebException arriving wrapped; GetBaseException digs it
            // out.
            var e = Assert.ThrowsAny<Exception>(() => Put(@"fail\big.bin", data));
            Assert.IsType<WebException>(e.GetBaseException());
            // A failed upload leaves no partial file at the target path.
            Assert.False(File.Exists(System.IO.Path.Combine(Files, "fail", "big.bin")));
        }

        [Fact]
        public void PutOverAnExistingFileWithoutOverwriteIsRefused()
        {
            Put(@"over\f.txt", new byte[] { 1 });
            // Without overwrite, the second Put fails with a COMException carrying this HResult,
            // and the file keeps its first byte.
            var e = Assert.Throws<COMException>(() => Put(@"over\f.txt", new byte[] { 2 }, false));
            Assert.Equal(unchecked((int)0x800700B7), e.HResult);
            Assert.Equal(new byte[] { 1 }, Get(@"over\f.txt"));
        }

        [Fact]
        public void MvMovesFilesAndFoldersAndOverwritesOnlyWhenAsked()
        {
            Put(@"mv\a.txt", new byte[] { 1 });
            Put(@"mv\b.txt", new byte[] { 2 });
            _session.Folder.File(@"mv\a.txt").Move(@"mv\c.txt", false);
            Assert.Equal(new byte[] { 1 }, Get(@"mv\c.txt"));

            // Moving onto an existing file without overwrite yields a 403 Forbidden response,
            // surfaced as the raw WebException rather than as a transport exception.
            var refused = Assert.Throws<WebException>(() => _session.Folder.File(@"mv\c.txt").Move(@"mv\b.txt", false));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
            // With overwrite, the same move replaces b.txt with the bytes from a.txt.
            _session.Folder.File(@"mv\c.txt").Move(@"mv\b.txt", true);
            Assert.Equal(new byte[] { 1 }, Get(@"mv\b.txt"));

            _session.Folder.Folder(@"mv\sub").CreateFullPath();
            // The source folder path ends in a backslash and the target does not; the move must
            // work with both forms.
            _session.Folder.Folder(@"mv\sub\").Move(@"mv\sub2", false);
            Assert.True(Directory.Exists(System.IO.Path.Combine(Files, "mv", "sub2")));
            Assert.False(Directory.Exists(System.IO.Path.Combine(Files, "mv", "sub")));
        }

        [Fact]
        public void RmDeletesFilesAndWholeFoldersAndIgnoresMissingOnes()
        {
            Put(@"rm\x\f.txt", new byte[] { 1 });
            Put(@"rm\g.txt", new byte[] { 1 });
            _session.Folder.File(@"rm\g.txt").Delete();
            // Deleting a folder removes its contents as well, leaving the rm folder empty on disk.
            _session.Folder.Folder(@"rm\x").Delete();
            Assert.Empty(Directory.GetFileSystemEntries(System.IO.Path.Combine(Files, "rm")));
            // Deleting a file that is already gone and creating an existing folder twice must
            // return normally; the test fails if any of these calls throws.
            _session.Folder.File(@"rm\g.txt").Delete();
            _session.Folder.Folder(@"rm\x").Create();
            _session.Folder.Folder(@"rm\x").Create();
        }

        [Fact]
        public void ChangesReportsCreatedChangedAndDeletedItemsOnceWithTheirKind()
        {
            Put(@"changes\old.txt", new byte[] { 1 });
            Put(@"changes\gone.txt", new byte[] { 1 });
            IJournal journal = _session.CreateJournal();
            // A first pass with an empty handler only brings the journal up to date, so the saved
            // cursor marks the state before the changes below.
            journal.NotifyChanges((item, reason) => { }, CancellationToken.None);
            string cursor = journal.Cursor;

            Put(@"changes\old.txt", new byte[] { 1, 2 });
            _session.Folder.Folder(@"changes\new").CreateFullPath();
            Put(@"changes\new\b.txt", new byte[] { 3 });
            _session.Folder.File(@"changes\gone.txt").Delete();

            var seen = new System.Collections.Generic.List<IItem>();
            var deleted = new System.Collections.Generic.List<IItem>();
            // A new journal given the old cursor starts from the same point, so the cursor alone
            // carries the position.
            journal = _session.CreateJournal();
            journal.Cursor = cursor;
            // A callback that fails leaves the cursor where it was, so nothing is lost.
            Assert.Throws<IOException>(() => journal.NotifyChanges((item, reason) => { throw new IOException(); }, CancellationToken.None));
            Assert.Equal(cursor, journal.Cursor);
            // Delete reasons go to one list and every other reason to the other.
            journal.NotifyChanges((item, reason) => (reason.FileDelete() ? deleted : seen).Add(item), CancellationToken.None);
            Assert.NotEqual(cursor, journal.Cursor);

            // Each name is cut to the part after changes\ and prefixed with d or f by kind; the
            // changes folder itself becomes "d " with an empty name.
            var names = seen.Where(i => i.TransportPath.Contains("changes")).Select(i => (i is IFolder ? "d " : "f ") + i.TransportPath.Replace('/', '\\').Split(new[] { @"changes\" }, StringSplitOptions.None)[1].TrimEnd('\\')).OrderBy(n => n);
            // The folder "changes" itself changed too: its contents did.
            Assert.Equal(new[] { "d ", "d new", "f new\\b.txt", "f old.txt" }, names);
            Assert.EndsWith(@"changes\gone.txt", deleted.Single().TransportPath.Replace('/', '\\'));
            // old.txt is reported just once, with its new size of 2.
            Assert.Equal(2UL, seen.OfType<IFile>().Single(f => f.TransportPath.EndsWith("old.txt")).Size);

            var again = new System.Collections.Generic.List<IItem>();
            // A third pass from the advanced cursor finds nothing, so each change is reported once
            // only.
            journal.NotifyChanges((item, reason) => again.Add(item), CancellationToken.None);
            Assert.Empty(again);
        }

        [Fact]
        public void UrlPathsTokenizeFromTheirRoot()
        {
            // A URL path splits into its root URL and the rest, while a transport path splits into
            // the account prefix, the root and each folder, each part keeping its trailing
            // backslash.
            Assert.Equal(new[] { "https://host/dropbox/", "a.txt" }, _session.PathHelper.Tokenize("https://host/dropbox/a.txt"));
            Assert.Equal(new[] { @"dropbox:x\", @"dropbox\", @"a\", "b.txt" }, _session.PathHelper.Tokenize(@"dropbox:x\dropbox\a\b.txt"));
        }

        [Fact]
        public void BlacklistedFollowsDropboxBlacklistXml()
        {
            string thumbs = @"dropbox:12345678-1234-1234-1234-123456789abc\dropbox\a\Thumbs.db";
            string text = @"dropbox:12345678-1234-1234-1234-123456789abc\dropbox\a\notes.txt";
            // BlacklistFactory answers from the path alone, and the item's IsBlacklisted must give
            // the same answer.
            Assert.True(BlacklistFactory.IsBlacklisted(thumbs));
            Assert.False(BlacklistFactory.IsBlacklisted(text));
            Assert.True(_session.Folder.File(thumbs).IsBlacklisted);
            Assert.False(_session.Folder.File(text).IsBlacklisted);
        }
    }
}

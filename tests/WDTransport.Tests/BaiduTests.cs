/*
 * BaiduAccount is an xUnit class fixture that writes a config folder pointing the Baidu service at
 * StandIn.Url and authorizes once. Each BaiduTests instance then opens its own logged-in session
 * from that shared folder. Sign-in is answered by TypeTheCode: the session puts the sign-in page
 * URL in Tag, and the callback downloads that page and writes the shown code back into Tag. Tests
 * drive the session's folder, file and journal API and check the results through the API and
 * directly in StandIn's data folder. Tests that alter tokens or the service root use their own
 * config folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using Xunit;

namespace WDTransport.Tests
{
    /// <summary>
    /// One Baidu account on the stand-in, authorized once through the session's own sign-in.
    /// </summary>
    public class BaiduAccount
    {
        public const string Path = @"baidu:me\";

        /// <summary>
        /// xUnit builds this fixture once for all BaiduTests, so every test starts from a token
        /// already saved in ConfigFolder.
        /// </summary>
        public BaiduAccount()
        {
            ConfigFolder = NewConfigFolder();
            Authorize(ConfigFolder);
        }

        public string ConfigFolder { get; private set; }

        /// <summary>
        /// A configuration folder whose Baidu.config points the service at the stand-in.
        /// </summary>
        public static string NewConfigFolder()
        {
            string folder = StandIn.NewConfigFolder();
            // Overwrites any Baidu.config that StandIn.NewConfigFolder left, and also sets a high
            // RequestsPerMinute value.
            File.WriteAllText(System.IO.Path.Combine(folder, "Baidu.config"), string.Format(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings><add key=\"BaiduServiceRoot\" value=\"{0}\" />"
                + "<add key=\"RequestsPerMinute\" value=\"60000\" /></appSettings></configuration>", StandIn.Url));
            return folder;
        }

        public static void Authorize(string configFolder)
        {
            ((ISessionAuthentication)SessionFactory.GetSession(Path, configFolder)).Authorize(TypeTheCode);
        }

        /// <summary>
        /// Opens the sign-in page the session put into Tag and types back the code it shows.
        /// </summary>
        public static bool TypeTheCode(ISession session, Action<string> setUser, Action<SecureString> setSecret)
        {
            // If the page has no element with id="code", Groups[1].Value is an empty string and
            // that becomes the code. Returning true lets sign-in go ahead, while
            // ACancelledSignInIsUnauthorized returns false instead.
            using (var client = new WebClient())
                session.Tag = Regex.Match(client.DownloadString(session.Tag.ToString()), "id=\"code\">([^<]+)<").Groups[1].Value;
            return true;
        }

        public static ISession Open(string configFolder)
        {
            // Login runs before the session is handed out, so callers use it directly.
            var session = (ISessionAuthentication)SessionFactory.GetSession(Path, configFolder);
            session.Login();
            return session;
        }
    }

    public class BaiduTests : IClassFixture<BaiduAccount>
    {
        private readonly BaiduAccount _account;
        private readonly ISession _session;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh session over the
        /// same account folder.
        /// </summary>
        public BaiduTests(BaiduAccount account)
        {
            _account = account;
            _session = BaiduAccount.Open(account.ConfigFolder);
        }

        /// <summary>
        /// The folder where StandIn keeps uploaded files, so tests can check their effects on disk.
        /// </summary>
        private static string Files
        {
            get { return Path.Combine(StandIn.DataFolder, "baidu", "files"); }
        }

        /// <summary>
        /// A session whose configuration is loaded (checking the credentials loads it).
        /// </summary>
        private static ISessionAuthentication Loaded(string configFolder)
        {
            var session = (ISessionAuthentication)SessionFactory.GetSession(BaiduAccount.Path, configFolder);
            Assert.True(session.HasValidCredentials);
            return session;
        }

        private static string Setting(string configFolder, string key)
        {
            // A key missing from the loaded settings makes the indexer return null and .Value
            // throw.
            return Loaded(configFolder).SessionConfiguration.AppSettings.Settings[key].Value;
        }

        [Fact]
        public void AuthorizeStoresEncryptedTokensThatCheckAccepts()
        {
            string config = File.ReadAllText(Path.Combine(_account.ConfigFolder, "Baidu.config"));
            // The stored Token is encrypted. Decrypting it must give a token that StandIn's
            // tokens.txt lists but that never appears in plain form in the config.
            string token = Regex.Match(config, "key=\"Token\" value=\"([^\"]+)\"").Groups[1].Value;
            string plain = token.ConvertToEncryptedSecureString().ConvertToUnsecureString();
            Assert.Contains(plain, File.ReadAllText(Path.Combine(StandIn.DataFolder, "baidu", "tokens.txt")));
            Assert.DoesNotContain(plain, config);
            Assert.Contains("key=\"DisplayName\" value=\"StandInUser\"", config);
            Loaded(_account.ConfigFolder);
        }

        [Fact]
        public void ARejectedTokenIsNotValidAndAuthorizeSignsInAnew()
        {
            // A fresh folder holds no tokens, so the check fails before any are added.
            string folder = BaiduAccount.NewConfigFolder();
            var session = (ISessionAuthentication)SessionFactory.GetSession(BaiduAccount.Path, folder);
            Assert.False(session.HasValidCredentials);
            // Saves encrypted tokens that the service does not know. A new session then reads them
            // back from disk.
            session.SessionConfiguration.AppSettings.Settings.Add("Token", "unknown".ConvertToSecureString().ConvertToEncryptedString());
            session.SessionConfiguration.AppSettings.Settings.Add("RefreshToken", "unknown".ConvertToSecureString().ConvertToEncryptedString());
            session.SessionConfiguration.Save();

            var rejected = (ISessionAuthentication)SessionFactory.GetSession(BaiduAccount.Path, folder);
            Assert.False(rejected.HasValidCredentials);
            // Authorize with rejected tokens goes through sign-in again, and Loaded confirms the
            // new tokens pass.
            rejected.Authorize(BaiduAccount.TypeTheCode);
            Loaded(folder);
        }

        [Fact]
        public void CheckRaisesTheApiErrorWhenTheServiceAnswersNoJsonOrNothing()
        {
            // A page that is not JSON (the stand-in's 404 text), and no answer at all (a closed port).
            foreach (string root in new[] { StandIn.Url + "nowhere/", "http://127.0.0.1:1/" })
            {
                string folder = StandIn.NewConfigFolder();
                // Copies the account's config with only the service root replaced, so valid tokens
                // are sent to a root that gives no JSON.
                File.WriteAllText(Path.Combine(folder, "Baidu.config"), File.ReadAllText(Path.Combine(_account.ConfigFolder, "Baidu.config")).Replace(StandIn.Url, root));
                var session = (ISessionAuthentication)SessionFactory.GetSession(BaiduAccount.Path, folder);
                var e = Assert.ThrowsAny<Exception>(() => session.HasValidCredentials);
                // The exception type is compared by its full name, and its inner exception must be
                // the WebException from the failed request.
                Assert.Equal("ElsaVio.BaiduApiException", e.GetType().FullName);
                Assert.IsType<WebException>(e.InnerException);
            }
            // Points the client back at the stand-in.
            Loaded(_account.ConfigFolder);
        }

        [Fact]
        public void ACancelledSignInIsUnauthorized()
        {
            var session = (ISessionAuthentication)SessionFactory.GetSession(BaiduAccount.Path, BaiduAccount.NewConfigFolder());
            Assert.Throws<UnauthorizedAccessException>(() => session.Authorize((s, user, secret) => false));
        }

        [Fact]
        public void ATokenAboutToExpireIsRefreshedAndSaved()
        {
            string folder = BaiduAccount.NewConfigFolder();
            BaiduAccount.Authorize(folder);
            string token = Setting(folder, "Token");
            var session = Loaded(folder);
            // An expiration five seconds ahead counts as about to expire, so the next request must
            // refresh the token first.
            session.SessionConfiguration.AppSettings.Settings["TokenExpiration"].Value = DateTime.Now.AddSeconds(5).ToString();
            session.SessionConfiguration.Save();

            // A new session reads the saved expiration. Asking for StorageInfo triggers the
            // refresh, which saves a different token and an expiration more than a day away.
            Assert.NotNull(BaiduAccount.Open(folder).StorageInfo);
            Assert.NotEqual(token, Setting(folder, "Token"));
            Assert.True(DateTime.Parse(Setting(folder, "TokenExpiration")) > DateTime.Now.AddDays(1));
        }

        [Fact]
        public void InfoGivesTheQuota()
        {
            IStorageInfo info = _session.StorageInfo;
            Assert.Equal("Baidu", info.MachineName);
            Assert.True(info.TotalCapacity > 0 && info.FreeCapacity <= info.TotalCapacity);
        }

        [Fact]
        public void MkdirCreatesNestedFoldersAndLsListsThem()
        {
            // CreateFullPath makes every missing level, which the disk check confirms for ls\b\c.
            _session.Folder.Folder(@"ls\b\c").CreateFullPath();
            TestFiles.Put(_session, @"ls\b\f.txt", new byte[] { 1, 2, 3 });
            Assert.True(Directory.Exists(Path.Combine(Files, "ls", "b", "c")));

            Assert.Contains(_session.Folder.Items().Cast<IItem>(), i => i is IFolder && i.Name == "ls");
            var items = _session.Folder.Folder(@"ls\b").Items().Cast<IItem>().ToList();
            // Names are sorted because the listing order is not part of what is checked.
            Assert.Equal(new[] { "c", "f.txt" }, items.Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(3UL, items.OfType<IFile>().Single().Size);
        }

        [Fact]
        public void PutOfSeveralChunksAndOfAnEmptyFileGetsTheSameBytesBack()
        {
            // 9 MiB plus 7 bytes spans several chunks with a short last one, and seed 3 makes the
            // data the same on every run.
            var data = new byte[9 * 1024 * 1024 + 7];
            new Random(3).NextBytes(data);
            TestFiles.Put(_session, @"put\big.bin", data);
            TestFiles.Put(_session, @"put\empty.bin", new byte[0]);
            Assert.Equal(data, TestFiles.Get(_session, @"put\big.bin"));
            Assert.Empty(TestFiles.Get(_session, @"put\empty.bin"));
            Assert.True(_session.Folder.File(@"put\empty.bin").Exists);

            // A file that shrinks after it is opened gives the bytes it still has.
            TestFiles.Put(_session, @"put\shrinks.bin", new byte[100]);
            using (IStream stream = _session.Folder.File(@"put\shrinks.bin").OpenRead())
            {
                // Shrinks the file on disk after it was opened. Asking for 100 bytes must then
                // return the 50 left, and the 10 s wait makes a hung read fail instead of
                // blocking.
                File.WriteAllBytes(Path.Combine(Files, "put", "shrinks.bin"), new byte[50]);
                var read = stream.ReadAsync(new byte[100], 100, CancellationToken.None);
                Assert.True(read.Wait(10000));
                Assert.Equal(50, read.Result);
            }
        }

        [Fact]
        public void MvMovesAndOverwritesOnlyWhenAsked()
        {
            TestFiles.Put(_session, @"mv\a.txt", new byte[] { 1 });
            TestFiles.Put(_session, @"mv\b.txt", new byte[] { 2 });
            _session.Folder.File(@"mv\a.txt").Move(@"mv\c.txt", false);
            Assert.Equal(new byte[] { 1 }, TestFiles.Get(_session, @"mv\c.txt"));

            // With overwrite false and an existing target, Move throws a COMException with this
            // HResult. With true it replaces b.txt with a.txt's content and removes c.txt.
            var refused = Assert.Throws<COMException>(() => _session.Folder.File(@"mv\c.txt").Move(@"mv\b.txt", false));
            Assert.Equal(unchecked((int)0x800700B7), refused.HResult);
            _session.Folder.File(@"mv\c.txt").Move(@"mv\b.txt", true);
            Assert.Equal(new byte[] { 1 }, TestFiles.Get(_session, @"mv\b.txt"));
            Assert.False(_session.Folder.File(@"mv\c.txt").Exists);

            _session.Folder.Folder(@"mv\sub").CreateFullPath();
            _session.Folder.Folder(@"mv\sub").Move(@"mv\sub2", false);
            Assert.True(Directory.Exists(Path.Combine(Files, "mv", "sub2")));
        }

        [Fact]
        public void RmDeletesFilesAndWholeFoldersAndMissingItemsDoNotExist()
        {
            TestFiles.Put(_session, @"rm\x\f.txt", new byte[] { 1 });
            TestFiles.Put(_session, @"rm\g.txt", new byte[] { 1 });
            _session.Folder.File(@"rm\g.txt").Delete();
            // Deleting a folder removes its contents too, leaving the rm folder empty on disk.
            _session.Folder.Folder(@"rm\x").Delete();
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Files, "rm")));
            Assert.False(_session.Folder.File(@"rm\g.txt").Exists);
            // Deleting an item that no longer exists must not throw.
            _session.Folder.File(@"rm\g.txt").Delete();
        }

        [Fact]
        public void ChangesReportsCreatedChangedAndDeletedItemsOverSeveralPages()
        {
            TestFiles.Put(_session, @"changes\old.txt", new byte[] { 1 });
            TestFiles.Put(_session, @"changes\gone.txt", new byte[] { 1 });
            // A first pass with a no-op handler brings the journal up to date, and its Cursor
            // becomes the baseline.
            IJournal journal = _session.CreateJournal();
            journal.NotifyChanges((item, reason) => { }, CancellationToken.None);
            string cursor = journal.Cursor;

            TestFiles.Put(_session, @"changes\old.txt", new byte[] { 1, 2 });
            _session.Folder.File(@"changes\gone.txt").Delete();
            // Twelve new files plus their new folder give enough changes to need several pages.
            for (int i = 0; i < 12; i++)
                TestFiles.Put(_session, string.Format(@"changes\new\{0:00}.txt", i), new byte[] { 3 });

            var seen = new List<string>();
            journal = _session.CreateJournal();
            journal.Cursor = cursor;
            // Each change is recorded as "reason kind path", with the path cut after "\changes\"
            // (9 characters). For example, "...\changes\old.txt" becomes "old.txt".
            journal.NotifyChanges((item, reason) => seen.Add(string.Format("{0} {1} {2}", reason, item is IFolder ? "d" : "f",
                item.TransportPath.Substring(item.TransportPath.IndexOf(@"\changes\") + 9))), CancellationToken.None);

            Assert.Contains(@"BasicInfoChange f old.txt", seen);
            Assert.Contains(@"FileDelete f gone.txt", seen);
            // A folder's path is reported with a trailing backslash.
            Assert.Contains(@"BasicInfoChange d new\", seen);
            Assert.Equal(12, seen.Count(s => s.StartsWith(@"BasicInfoChange f new\")));
            // No change may be reported twice across pages.
            Assert.Equal(seen.Count, seen.Distinct().Count());

            // After the pass the cursor has moved on, so a pass started from it reports nothing.
            string next = journal.Cursor;
            journal.NotifyChanges((item, reason) => seen.Add("again"), CancellationToken.None);
            Assert.DoesNotContain("again", seen);
            Assert.NotEqual(cursor, next);
        }

        [Fact]
        public void BlacklistedFollowsBaiduBlacklistXml()
        {
            // IsBlacklisted on full transport paths and on the session's items must agree:
            // Thumbs.db is blacklisted, notes.txt is not.
            string thumbs = @"baidu:12345678-1234-1234-1234-123456789abc\a\Thumbs.db";
            string text = @"baidu:12345678-1234-1234-1234-123456789abc\a\notes.txt";
            Assert.True(BlacklistFactory.IsBlacklisted(thumbs));
            Assert.False(BlacklistFactory.IsBlacklisted(text));
            Assert.True(_session.Folder.File(@"a\Thumbs.db").IsBlacklisted);
            Assert.False(_session.Folder.File(@"a\notes.txt").IsBlacklisted);
        }
    }
}

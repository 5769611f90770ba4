/*
 * Exercises a network-share session end to end: signing in, reading capacity, listing, creating,
 * uploading, downloading, moving, deleting, and reading and setting times, attributes and security
 * descriptors. SambaShares is the class fixture and holds one share that all tests use, plus a
 * helper that makes fresh shares. Each test opens its own session through Open, which sets the
 * session URL, host URL and credentials callback and then calls Login. Tests work in separate
 * top-level folders (ls, put, mv, rm, times) so they do not collide on the shared share.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using Xunit;

namespace WDTransport.Tests
{
    /// <summary>
    /// Shares of host 127.0.0.1 on the Windows API stand-in: "share" (user alice, password secret),
    /// and each test's own when it needs one that is not connected yet.
    /// </summary>
    public class SambaShares
    {
        /// <summary>
        /// xUnit builds this fixture once for the SambaTests class, so the share in Share is
        /// created once and used by every test in that class.
        /// </summary>
        public SambaShares()
        {
            Root = StandIn.Win32Root;
            Share = NewShare();
        }

        public string Root { get; private set; }
        public string Share { get; private set; }

        /// <summary>
        /// A new share with a credentials file; its local folder.
        /// </summary>
        public string NewShare()
        {
            // The share folder sits under Root in a folder named after the host that Open puts in
            // the session URL, with an 8-hex-character random name so repeated runs never reuse a
            // share.
            string share = Path.Combine(Root, "127.0.0.1", "s" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(share);
            // The credentials file lies beside the share folder, not inside it, and holds the user
            // and password separated by a tab; Open must supply the same pair for Login to
            // succeed.
            File.WriteAllText(share + ".credentials", "alice\tsecret\n");
            return share;
        }

        /// <summary>
        /// A session on the share, signed in as a caller does: Url, Authorize, Login.
        /// </summary>
        public static ISessionMyCloud Open(string share, string password = "secret")
        {
            // The session string names only the share's folder name, not its full local path; the
            // host comes from the Url set next.
            var session = (ISessionMyCloud)SessionFactory.GetSession(@"samba:NAS\" + Path.GetFileName(share) + @"\", null);
            session.Url = new Uri("http://127.0.0.1/");
            // The callback returns true after handing over the user and password, which lets Login
            // go ahead with these credentials.
            session.Authorize((s, setUser, setSecret) => { setUser("alice"); setSecret(password.ConvertToSecureString()); return true; });
            session.Login();
            return session;
        }
    }

    /// <summary>
    /// xUnit constructs this class anew for each test, so each test gets a fresh session on the one
    /// share held by the fixture.
    /// </summary>
    public class SambaTests : IClassFixture<SambaShares>
    {
        private readonly SambaShares _shares;
        private readonly ISessionMyCloud _session;

        public SambaTests(SambaShares shares)
        {
            _shares = shares;
            _session = SambaShares.Open(shares.Share);
        }

        [Fact]
        public void LoginConnectsTheShareOnlyWithTheRightPassword()
        {
            // A fresh share is used so that the wrong-password attempt is the first sign-in on it.
            string share = _shares.NewShare();
            Assert.Throws<AccessDeniedException>(() => SambaShares.Open(share, "wrong"));
            SambaShares.Open(share);
            var missing = (ISessionMyCloud)SessionFactory.GetSession(@"samba:NAS\nosuchshare\", null);
            missing.Url = new Uri("http://127.0.0.1/");
            missing.Authorize((s, setUser, setSecret) => { setUser("alice"); setSecret("secret".ConvertToSecureString()); return true; });
            // Signing in to a share that has no folder fails at Login, not at GetSession, and the
            // test pins the exact HRESULT that is thrown.
            Assert.Equal(unchecked((int)0x80070043), Assert.ThrowsAny<Exception>(() => missing.Login()).HResult);
        }

        [Fact]
        public void InfoGivesTheSharesSpace()
        {
            IStorageInfo info = _session.StorageInfo;
            Assert.True(info.TotalCapacity > 0 && info.FreeCapacity > 0 && info.FreeCapacity <= info.TotalCapacity);
            // Free is what the volume leaves to the caller, not its total free bytes (reserved blocks included).
            var drive = new DriveInfo(Path.GetPathRoot(_shares.Share));
            long free = (long)info.FreeCapacity;
            // The reported free space must be closer to the volume's space available to the caller
            // than to its total free space.
            Assert.True(Math.Abs(free - drive.AvailableFreeSpace) < Math.Abs(free - drive.TotalFreeSpace));
        }

        [Fact]
        public void MkdirCreatesNestedFoldersAndLsListsTheRootAndASubFolder()
        {
            // CreateFullPath makes ls, ls\b and ls\b\c in one call.
            _session.Folder.Folder(@"ls\b\c").CreateFullPath();
            TestFiles.Put(_session, @"ls\b\f.txt", new byte[] { 1, 2, 3 });
            Assert.True(Directory.Exists(Path.Combine(_shares.Share, "ls", "b", "c")));

            Assert.Contains(_session.Folder.Items().Cast<IItem>(), i => i is IFolder && i.Name == "ls");
            var items = _session.Folder.Folder(@"ls\b").Items().Cast<IItem>().ToList();
            // Names are sorted before comparison so that the order of the listing does not matter.
            Assert.Equal(new[] { "c", "f.txt" }, items.Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(3UL, items.OfType<IFile>().Single().Size);
            // Only the Directory flag is compared, because the folder may carry other attribute
            // flags as well.
            Assert.Equal(ItemAttributes.Directory, items.OfType<IFolder>().Single().Attributes & ItemAttributes.Directory);

            // A session below the share keeps every folder of its path.
            ISession below = SessionFactory.GetSession(@"samba:NAS\" + Path.GetFileName(_shares.Share) + @"\ls\b\", null);
            // Path is read by name through reflection from the concrete session type; it is split
            // on both separators with empty entries dropped, so a leading or trailing separator
            // does not change the result.
            string path = (string)below.GetType().GetProperty("Path").GetValue(below);
            Assert.Equal(new[] { "ls", "b" }, path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void PutAndGetKeepTheBytesAndReadingLeavesTheFileIntact()
        {
            // 5 MiB plus 11 bytes is 5,242,891 bytes, which is not a multiple of the 100,000-byte
            // buffer in TestFiles.Get: 52 full reads are followed by one 42,891-byte read. The
            // fixed seed gives the same data on every run.
            var data = new byte[5 * 1024 * 1024 + 11];
            new Random(5).NextBytes(data);
            _session.Folder.Folder("put").Create();
            TestFiles.Put(_session, @"put\big.bin", data);
            Assert.Equal(data, TestFiles.Get(_session, @"put\big.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_shares.Share, "put", "big.bin")));
            // Put overwrites by default, so the 5 MiB file is replaced by a single byte, and the
            // shorter content must not keep any trailing old bytes.
            TestFiles.Put(_session, @"put\big.bin", new byte[] { 9 });
            Assert.Equal(new byte[] { 9 }, TestFiles.Get(_session, @"put\big.bin"));
            // Without overwrite an existing file is refused and kept.
            Assert.ThrowsAny<IOException>(() => TestFiles.Put(_session, @"put\big.bin", new byte[] { 7 }, false));
            Assert.Equal(new byte[] { 9 }, TestFiles.Get(_session, @"put\big.bin"));
        }

        [Fact]
        public void MvMovesAndRefusesAnExistingTargetUnlessOverwriting()
        {
            _session.Folder.Folder("mv").Create();
            TestFiles.Put(_session, @"mv\a.txt", new byte[] { 1 });
            TestFiles.Put(_session, @"mv\b.txt", new byte[] { 2 });
            // Move takes the target as a whole transport path, which Rooted builds from the
            // session's root folder.
            _session.Folder.File(@"mv\a.txt").Move(TestFiles.Rooted(_session, @"mv\c.txt"), false);
            Assert.Equal(new byte[] { 1 }, TestFiles.Get(_session, @"mv\c.txt"));

            // c.txt onto the existing b.txt without overwrite must fail with this HRESULT and
            // leave both files in place; the next move, with overwrite, then replaces b.txt.
            var refused = Assert.Throws<COMException>(() => _session.Folder.File(@"mv\c.txt").Move(TestFiles.Rooted(_session, @"mv\b.txt"), false));
            Assert.Equal(unchecked((int)0x800700B7), refused.HResult);
            _session.Folder.File(@"mv\c.txt").Move(TestFiles.Rooted(_session, @"mv\b.txt"), true);
            Assert.Equal(new byte[] { 1 }, TestFiles.Get(_session, @"mv\b.txt"));

            _session.Folder.Folder(@"mv\sub\deep").CreateFullPath();
            // Moving a folder carries its subfolders along, which the check on sub2\deep confirms
            // on disk.
            _session.Folder.Folder(@"mv\sub").Move(TestFiles.Rooted(_session, @"mv\sub2"), false);
            Assert.True(Directory.Exists(Path.Combine(_shares.Share, "mv", "sub2", "deep")));
            Assert.Throws<COMException>(() => _session.Folder.Folder(@"mv\sub2").Move(TestFiles.Rooted(_session, @"mv\b.txt"), false));
        }

        [Fact]
        public void RmDeletesAFileAndAFolderWithItsContents()
        {
            _session.Folder.Folder(@"rm\x\y").CreateFullPath();
            TestFiles.Put(_session, @"rm\x\y\f.txt", new byte[] { 1 });
            TestFiles.Put(_session, @"rm\g.txt", new byte[] { 1 });
            _session.Folder.File(@"rm\g.txt").Delete();
            // Deleting x also removes y and f.txt below it; the assertion that follows needs rm to
            // be fully empty.
            _session.Folder.Folder(@"rm\x").Delete();
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_shares.Share, "rm")));
            // A second delete of the same file throws, while Exists on it just returns false.
            Assert.Throws<FileNotFoundException>(() => _session.Folder.File(@"rm\g.txt").Delete());
            Assert.False(_session.Folder.File(@"rm\g.txt").Exists);
        }

        [Fact]
        public void TimesAndAttributesAreReadAndKeptAfterAPutThatSetsThem()
        {
            _session.Folder.Folder("times").Create();
            TestFiles.Put(_session, @"times\f.txt", new byte[] { 1 });
            IFile file = _session.Folder.File(@"times\f.txt");
            var created = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var written = new DateTime(2021, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            file.CreationTimeUTC = created;
            file.LastWriteTimeUTC = written;
            file.Attributes = ItemAttributes.Archive | (ItemAttributes)0x2;
            // A new descriptor of another length replaces the one read before.
            Assert.NotEmpty(file.AccessControl);
            // The descriptor holds a DACL with two allow entries, turned into its binary form so
            // that it can be compared byte for byte with what is read back.
            var dacl = new RawSecurityDescriptor("D:(A;;FA;;;WD)(A;;FR;;;BU)");
            var security = new byte[dacl.BinaryLength];
            dacl.GetBinaryForm(security, 0);
            file.AccessControl = security;
            Assert.Equal(security, file.AccessControl);
            IFolder folder = _session.Folder.Folder("times");
            folder.CreationTimeUTC = created;
            folder.LastWriteTimeUTC = written;

            // A second session reads the values from the share again rather than from the objects
            // that were set, and the listing of times must hold only f.txt for Single to succeed.
            ISession reopened = SambaShares.Open(_shares.Share);
            IItem again = reopened.Folder.Folder("times").Items().Cast<IItem>().Single();
            Assert.Equal(created, again.CreationTimeUTC);
            Assert.Equal(written, again.LastWriteTimeUTC);
            Assert.Equal(ItemAttributes.Archive | (ItemAttributes)0x2, again.Attributes);
            Assert.Equal(security, again.AccessControl);
            IItem times = reopened.Folder.Items().Cast<IItem>().Single(i => i.Name == "times");
            Assert.Equal(created, times.CreationTimeUTC);
            Assert.Equal(written, times.LastWriteTimeUTC);
        }
    }
}

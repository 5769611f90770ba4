/*
 * Integration tests that drive a MyCloud session against StandIn, which plays a storage device
 * described by a .device file and serves its share from folders under StandIn.Win32Root.
 * MyCloudDevice writes those files once as a class fixture. Its Open method makes a session in a
 * given config folder, authorizes it with the device user and an auth code, and sets its LAN URLs
 * through reflection. Most tests run twice: once by host name, where files go through the Orion
 * channel, and once by IP address, where a Samba channel opens too, each checking results in the
 * matching share folder.
 */
using System;
using System.IO;
using System.Linq;
using WDTransport.Extensions;
using WDTransport.Factories;
using WDTransport.Functions;
using Xunit;

namespace WDTransport.Tests
{
    /// <summary>
    /// A storage device on the stand-in (device MYCLOUD1, device user dev1 with auth code code123,
    /// share Public), reached at its LAN URL by host name, so through the Orion channel.
    /// </summary>
    public class MyCloudDevice
    {
        public const string Path = @"mycloud:MYCLOUD1\Public\";

        public MyCloudDevice()
        {
            Lan = new Uri(StandIn.Url.Replace("127.0.0.1", "localhost"));
            Directory.CreateDirectory(System.IO.Path.Combine(StandIn.DataFolder, "devices"));
            // This text supplies the device ID, user and auth code that Open and the wrong-code
            // test depend on.
            File.WriteAllText(System.IO.Path.Combine(StandIn.DataFolder, "devices", "MYCLOUD1.device"),
                "DeviceID=MYCLOUD1\nDeviceType=urn:standin:device:nas:1\nName=nas1\nUser=dev1\nAuthCode=code123\n");
            // There is one Public folder per address form, because files reached by name and by IP
            // address land under different roots.
            Directory.CreateDirectory(System.IO.Path.Combine(StandIn.Win32Root, "localhost", "Public"));
            Directory.CreateDirectory(System.IO.Path.Combine(StandIn.Win32Root, "127.0.0.1", "Public"));
        }

        public Uri Lan { get; private set; }

        /// <summary>
        /// A session with its own settings folder, signed up with the auth code and given the LAN URLs.
        /// </summary>
        public ISessionMyCloud Open(string configFolder, string authCode = "code123", Uri lan = null)
        {
            var session = (ISessionMyCloud)SessionFactory.GetSession(Path, configFolder);
            // The callback supplies the user and the auth code as a SecureString and returns true
            // to go ahead.
            session.Authorize((s, setUser, setSecret) => { setUser("dev1"); setSecret(authCode.ConvertToSecureString()); return true; });
            lan = lan ?? Lan;
            // lan and lanSecure are set through reflection; lanSecure is the same URL with its
            // http: scheme replaced by https:.
            session.GetType().GetProperty("lan").SetValue(session, lan);
            session.GetType().GetProperty("lanSecure").SetValue(session, new Uri(lan.ToString().Replace("http:", "https:")));
            return session;
        }
    }

    public class MyCloudTests : IClassFixture<MyCloudDevice>
    {
        private readonly MyCloudDevice _device;

        public MyCloudTests(MyCloudDevice device)
        {
            _device = device;
        }

        [Fact]
        public void AuthorizeKeepsTheDeviceUserWithTheAuthCodeEncrypted()
        {
            string folder = StandIn.NewConfigFolder();
            _device.Open(folder);
            // Settings go to a .settings file, where the device user is stored as plain text and
            // the auth code only in a form that does not contain it.
            string settings = File.ReadAllText(Directory.GetFiles(folder, "*.settings").Single());
            Assert.Contains("User=\"dev1\"", settings);
            Assert.DoesNotContain("code123", settings);
            var reopened = (ISessionMyCloud)SessionFactory.GetSession(MyCloudDevice.Path, folder);
            Assert.True(reopened.HasValidCredentials);
            // GetCredentials under DeviceUser returns a pair whose second item is the decrypted
            // auth code.
            Assert.Equal("code123", ((Tuple<string, string>)reopened.GetType().GetMethod("GetCredentials").Invoke(reopened, new object[] { "DeviceUser" })).Item2);
        }

        /// <summary>
        /// By host name the session's Url is the secure LAN URL and the Orion channel does the work;
        /// by IP address it is the LAN URL and a Samba channel opens with the share's user.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LoginReachesTheLanAgainWithTheSavedSettingsAndLogsOut(bool byName)
        {
            string folder = StandIn.NewConfigFolder();
            // By name, the fixture's localhost URL is used; otherwise the StandIn URL with its IP
            // address.
            Uri lan = byName ? _device.Lan : new Uri(StandIn.Url);
            ISessionMyCloud session = _device.Open(folder, lan: lan);
            // The share user is stored under the User key before Login.
            session.GetType().GetMethod("SetCredentials").Invoke(session, new object[] { "User", Tuple.Create("alice", "secret") });
            session.Login();
            // By name, the session's Url becomes the https form of the LAN URL; by IP address it
            // stays the LAN URL as given.
            Assert.Equal(byName ? new Uri(lan.ToString().Replace("http:", "https:")) : lan, session.Url);
            Assert.NotNull(Channel(session, "OrionSession"));
            // A Samba channel exists only by IP address, while the Orion channel exists in both
            // cases.
            Assert.Equal(byName, Channel(session, "SambaSession") == null);
            session.Logout();
            // Logout drops the Orion channel.
            Assert.Null(Channel(session, "OrionSession"));

            var again = (ISessionMyCloud)SessionFactory.GetSession(MyCloudDevice.Path, folder);
            // A new session on the same folder must reach the same Url from the saved settings
            // alone.
            again.Login();
            Assert.Equal(session.Url, again.Url);

            // A device address by host name gives the WAN pair.
            session.Url = new Uri("https://device.example:8443/");
            // The expected value keeps the host and port and switches https to http.
            Assert.Equal(new Uri("http://device.example:8443/"), Channel(session, "wan"));
        }

        private static object Channel(ISession session, string name)
        {
            // Reads a property of the concrete session by name; the value is null when that
            // channel is not open.
            return session.GetType().GetProperty(name).GetValue(session);
        }

        [Fact]
        public void AWrongAuthCodeOrNoDeviceAnsweringEndsOffline()
        {
            // Both a wrong auth code and an address where nothing answers end in OfflineException.
            Assert.Throws<OfflineException>(() => _device.Open(StandIn.NewConfigFolder(), "wrong").Login());
            Assert.Throws<OfflineException>(() => _device.Open(StandIn.NewConfigFolder(), "code123", new Uri("http://localhost:1/")).Login());
        }

        /// <summary>
        /// A signed-in session whose files go through the Orion channel (by host name) or the Samba
        /// channel (by IP address, as the share's user).
        /// </summary>
        private ISession Login(bool byName)
        {
            ISessionMyCloud session = _device.Open(StandIn.NewConfigFolder(), lan: byName ? _device.Lan : new Uri(StandIn.Url));
            session.GetType().GetMethod("SetCredentials").Invoke(session, new object[] { "User", Tuple.Create("alice", "secret") });
            session.Login();
            // The channel choice is checked before any file test relies on it.
            Assert.Equal(byName, Channel(session, "SambaSession") == null);
            return session;
        }

        private static string Share(bool byName)
        {
            // The share folder on disk that matches the address form used.
            return Path.Combine(StandIn.Win32Root, byName ? "localhost" : "127.0.0.1", "Public");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MkdirAndLsOfAFolder(bool byName)
        {
            ISession session = Login(byName);
            session.Folder.Folder(@"ls\b\c").CreateFullPath();
            TestFiles.Put(session, @"ls\b\f.txt", new byte[] { 1, 2, 3 });
            Assert.True(Directory.Exists(Path.Combine(Share(byName), "ls", "b", "c")));
            var items = session.Folder.Folder(@"ls\b").Items().Cast<IItem>().ToList();
            // Names are compared untrimmed, and every TransportPath must keep the mycloud session
            // prefix.
            Assert.Equal(new[] { "c", "f.txt" }, items.Select(i => i.Name).OrderBy(n => n));
            Assert.Equal(3UL, items.OfType<IFile>().Single().Size);
            Assert.All(items, i => Assert.StartsWith(MyCloudDevice.Path, i.TransportPath));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PutAndGetKeepTheBytes(bool byName)
        {
            ISession session = Login(byName);
            // The parent folder is created before Put writes into it.
            session.Folder.Folder("put").CreateFullPath();
            // 5 * 1024 * 1024 + 3 = 5,242,883 bytes, checked both through Get and in the share on
            // disk.
            var data = new byte[5 * 1024 * 1024 + 3];
            new Random(9).NextBytes(data);
            TestFiles.Put(session, @"put\big.bin", data);
            Assert.Equal(data, TestFiles.Get(session, @"put\big.bin"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(Share(byName), "put", "big.bin")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MvMovesAndOverwritesOnlyWhenAsked(bool byName)
        {
            ISession session = Login(byName);
            session.Folder.Folder("mv").CreateFullPath();
            TestFiles.Put(session, @"mv\a.txt", new byte[] { 1 });
            TestFiles.Put(session, @"mv\b.txt", new byte[] { 2 });
            // Move targets are passed through TestFiles.Rooted rather than as bare relative paths.
            session.Folder.File(@"mv\a.txt").Move(TestFiles.Rooted(session, @"mv\c.txt"), false);
            // A refused move without overwrite surfaces here as a COMException, whereas the
            // Dropbox session throws a WebException.
            Assert.Throws<System.Runtime.InteropServices.COMException>(() => session.Folder.File(@"mv\c.txt").Move(TestFiles.Rooted(session, @"mv\b.txt"), false));
            session.Folder.File(@"mv\c.txt").Move(TestFiles.Rooted(session, @"mv\b.txt"), true);
            Assert.Equal(new byte[] { 1 }, TestFiles.Get(session, @"mv\b.txt"));
            // After the overwriting move, b.txt is the only file left in the mv folder.
            Assert.Equal(new[] { "b.txt" }, Directory.GetFiles(Path.Combine(Share(byName), "mv")).Select(Path.GetFileName));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RmDeletesAFileAndAFolderWithItsContents(bool byName)
        {
            ISession session = Login(byName);
            session.Folder.Folder(@"rm\x").CreateFullPath();
            TestFiles.Put(session, @"rm\x\f.txt", new byte[] { 1 });
            TestFiles.Put(session, @"rm\g.txt", new byte[] { 1 });
            session.Folder.File(@"rm\g.txt").Delete();
            session.Folder.Folder(@"rm\x").Delete();
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Share(byName), "rm")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InfoComesFromTheChannel(bool byName)
        {
            IStorageInfo info = Login(byName).StorageInfo;
            Assert.True(info.TotalCapacity > 0 && info.FreeCapacity <= info.TotalCapacity);
            // FolderName names the channel that answered, with an orion: or samba: prefix.
            Assert.StartsWith(byName ? "orion:" : "samba:", info.FolderName);
        }

        [Fact]
        public void ChangesReportCreatedChangedAndDeletedItemsAsMyCloudItems()
        {
            // Changes are tested by host name only.
            ISession session = Login(true);
            session.Folder.Folder("changes").CreateFullPath();
            TestFiles.Put(session, @"changes\old.txt", new byte[] { 1 });
            TestFiles.Put(session, @"changes\gone.txt", new byte[] { 1 });
            IJournal journal = session.CreateJournal();
            journal.NotifyChanges((item, reason) => { }, System.Threading.CancellationToken.None);
            string cursor = journal.Cursor;

            // The one-second pause puts the later writes in a later second than the state the
            // cursor was taken at.
            System.Threading.Thread.Sleep(1000);
            TestFiles.Put(session, @"changes\old.txt", new byte[] { 1, 2 });
            TestFiles.Put(session, @"changes\new.txt", new byte[] { 3 });
            session.Folder.File(@"changes\gone.txt").Delete();

            var seen = new System.Collections.Generic.List<string>();
            journal = session.CreateJournal();
            journal.Cursor = cursor;
            // Each entry is the reason's name followed by the path relative to the session prefix.
            journal.NotifyChanges((item, reason) => seen.Add(reason + " " + item.TransportPath.Substring(MyCloudDevice.Path.Length)), System.Threading.CancellationToken.None);
            Assert.Contains(@"FileCreate changes\new.txt", seen);
            Assert.Contains(@"DataOverwrite changes\old.txt", seen);
            Assert.Contains(@"FileDelete changes\gone.txt", seen);
            Assert.NotEqual(cursor, journal.Cursor);
        }

        [Fact]
        public void BlacklistedIsAnsweredByTheOrionChannel()
        {
            File.WriteAllText(Path.Combine(StandIn.Win32Root, "127.0.0.1", "blacklist.xml"),
                "<Blacklist><Rule Pattern=\"[\\\\/]Thumbs\\.db$\" /></Blacklist>");
            // Logging in by IP address matches the root where blacklist.xml was written.
            ISession session = Login(false);
            Assert.True(session.Folder.File(@"a\Thumbs.db").IsBlacklisted);
            Assert.False(session.Folder.File(@"a\notes.txt").IsBlacklisted);
        }
    }
}

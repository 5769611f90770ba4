using System;
using System.IO;
using System.Linq;
using WDTransport.Extensions;
using WDTransport.Factories;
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
            File.WriteAllText(System.IO.Path.Combine(StandIn.DataFolder, "devices", "MYCLOUD1.device"),
                "DeviceID=MYCLOUD1\nDeviceType=urn:standin:device:nas:1\nName=nas1\nUser=dev1\nAuthCode=code123\n");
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
            session.Authorize((s, setUser, setSecret) => { setUser("dev1"); setSecret(authCode.ConvertToSecureString()); return true; });
            lan = lan ?? Lan;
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
            string settings = File.ReadAllText(Directory.GetFiles(folder, "*.settings").Single());
            Assert.Contains("User=\"dev1\"", settings);
            Assert.DoesNotContain("code123", settings);
            var reopened = (ISessionMyCloud)SessionFactory.GetSession(MyCloudDevice.Path, folder);
            Assert.True(reopened.HasValidCredentials);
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
            Uri lan = byName ? _device.Lan : new Uri(StandIn.Url);
            ISessionMyCloud session = _device.Open(folder, lan: lan);
            session.GetType().GetMethod("SetCredentials").Invoke(session, new object[] { "User", Tuple.Create("alice", "secret") });
            session.Login();
            Assert.Equal(byName ? new Uri(lan.ToString().Replace("http:", "https:")) : lan, session.Url);
            Assert.NotNull(Channel(session, "OrionSession"));
            Assert.Equal(byName, Channel(session, "SambaSession") == null);
            session.Logout();
            Assert.Null(Channel(session, "OrionSession"));

            var again = (ISessionMyCloud)SessionFactory.GetSession(MyCloudDevice.Path, folder);
            again.Login();
            Assert.Equal(session.Url, again.Url);
        }

        private static object Channel(ISession session, string name)
        {
            return session.GetType().GetProperty(name).GetValue(session);
        }

        [Fact]
        public void AWrongAuthCodeOrNoDeviceAnsweringEndsOffline()
        {
            Assert.Throws<OfflineException>(() => _device.Open(StandIn.NewConfigFolder(), "wrong").Login());
            Assert.Throws<OfflineException>(() => _device.Open(StandIn.NewConfigFolder(), "code123", new Uri("http://localhost:1/")).Login());
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Users;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

namespace Pritemex.Tests.Ssh
{
    /// <summary>
    /// The server layer (SshServer/FileServer events as SftpServerHost hooks them): the path
    /// mapping rights that AccessAuthorizer applies to each file operation, and the IP filter that
    /// answers the server's EndPointValidating event. The server is the one the program's container
    /// builds, started after the program's licence check (ServerHost.StartAsync), on loopback.
    /// </summary>
    public class ServerLayerTests
    {
        private const string UserName = "carol";
        private const string Password = "Layer-31";

        private sealed class Server : IDisposable
        {
            public string Dir;
            public int Port;
            public IDisposable Host;
            public IWindsorContainer Container;

            public SftpClient Sftp()
                => new SftpClient(new ConnectionInfo("127.0.0.1", Port, UserName, new PasswordAuthenticationMethod(UserName, Password)) { Timeout = TimeSpan.FromSeconds(20) });

            public void Dispose()
            {
                try { Host?.Dispose(); } catch { }
                try { Container?.Dispose(); } catch { }
                try { Directory.Delete(Dir, true); } catch { }
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task<Server> StartAsync(string[] extraConfig, params PathMapping[] mappings)
        {
            var s = new Server();
            s.Dir = Path.Combine(Path.GetTempPath(), "pritemex-layer-" + Guid.NewGuid().ToString("N"));
            string keys = Path.Combine(s.Dir, "keys");
            Directory.CreateDirectory(keys);
            HostKeys.SaveKeysToDirectory(new[] { HostKeys.CreateKey("ecdsa", 256) }, keys, false);
            s.Port = FreePort();

            string config = Path.Combine(s.Dir, "config.yaml");
            File.WriteAllText(config, string.Join("\n", new[]
            {
                "bindings:",
                "  - ipAddress: 127.0.0.1",
                "    port: " + s.Port,
                "    sftp: true",
                "    scp: false",
                "keys:",
                "  - " + keys,
                "logging:",
                "  server:",
                "    location: " + Path.Combine(s.Dir, "logs"),
                "    minLevel: Debug",
                "  access:",
                "    location: " + Path.Combine(s.Dir, "logs"),
                "    minLevel: Information",
                "ssh:",
                "  encryptionAlgorithms: [__INTERMEDIATE]",
                "  hostKeyAlgorithms: [__INTERMEDIATE]",
                "  kexAlgorithms: [__INTERMEDIATE]",
                "  macAlgorithms: [__INTERMEDIATE]",
            }.Concat(extraConfig).Concat(new[] { "" })));

            var container = new WindsorContainer();
            var store = new LiteDBUserStore(Path.Combine(s.Dir, "users.ldb"));
            container.Register(
                Component.For<YamlConfigurationRepository>().Instance(new YamlConfigurationRepository(config, false, true)),
                Component.For<IUserStore, IUserLocator, ILoginHistoryStore>().Instance(store));
            ContainerSetup.RegisterServices(ContainerExtensions.RegisterServices(container));
            s.Container = container;

            var user = new User { Username = UserName };
            foreach (var mapping in mappings) user.PathMappings.Add(mapping);
            UserManager.SetUserPassword(user, Password, Rebex.Security.Cryptography.HashingAlgorithmId.SHA512, 20);
            container.Resolve<UserManager>().Add(user);

            s.Host = await container.Resolve<ServerHost>().StartAsync();
            return s;
        }

        [Fact]
        public async Task PathMappingRights_DecideEachFileOperation()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pritemex-layer-data-" + Guid.NewGuid().ToString("N"));
            string readOnly = Path.Combine(dir, "ro");
            string inbox = Path.Combine(dir, "in");
            Directory.CreateDirectory(readOnly);
            Directory.CreateDirectory(inbox);
            File.WriteAllText(Path.Combine(readOnly, "a.txt"), "readable");
            try
            {
                // "/" may only be read; "/in", the longer mapping, may be read and written but not
                // deleted from.
                using var server = await StartAsync(new string[0],
                    new PathMapping("/", readOnly, FileAccessRights.Read),
                    new PathMapping("/in", inbox, FileAccessRights.Read | FileAccessRights.Write));
                using var sftp = server.Sftp();
                sftp.Connect();

                Assert.Contains(sftp.ListDirectory("/"), f => f.Name == "a.txt");
                var download = new MemoryStream();
                sftp.DownloadFile("/a.txt", download);
                Assert.Equal("readable", Encoding.ASCII.GetString(download.ToArray()));

                Assert.Throws<SftpPermissionDeniedException>(() => sftp.UploadFile(new MemoryStream(Encoding.ASCII.GetBytes("x")), "/b.txt"));
                Assert.Throws<SftpPermissionDeniedException>(() => sftp.CreateDirectory("/d"));
                Assert.Throws<SftpPermissionDeniedException>(() => sftp.DeleteFile("/a.txt"));
                Assert.False(File.Exists(Path.Combine(readOnly, "b.txt")));
                Assert.False(Directory.Exists(Path.Combine(readOnly, "d")));
                Assert.True(File.Exists(Path.Combine(readOnly, "a.txt")));

                sftp.UploadFile(new MemoryStream(Encoding.ASCII.GetBytes("uploaded")), "/in/c.txt");
                Assert.Equal("uploaded", File.ReadAllText(Path.Combine(inbox, "c.txt")));
                Assert.Throws<SftpPermissionDeniedException>(() => sftp.DeleteFile("/in/c.txt"));
                Assert.True(File.Exists(Path.Combine(inbox, "c.txt")));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public async Task Stopping_EndsOpenSessionsAndListening()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pritemex-layer-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using var server = await StartAsync(new string[0], new PathMapping("/", dir, FileAccessRights.All));
                using var sftp = server.Sftp();
                sftp.Connect();
                sftp.ListDirectory("/");

                server.Host.Dispose();

                Assert.ThrowsAny<Exception>(() => sftp.ListDirectory("/"));
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, server.Port));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public async Task IPFilter_DeniedClientIsDroppedBeforeLogin()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pritemex-layer-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using var server = await StartAsync(new[] { "ipFilter:", "  deny:", "    - 127.0.0.0/8" },
                    new PathMapping("/", dir, FileAccessRights.All));
                using var sftp = server.Sftp();
                Assert.ThrowsAny<Exception>(() => sftp.Connect());
                Assert.False(sftp.IsConnected);
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }
    }
}

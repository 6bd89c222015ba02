/*
 * Tests the server layer end to end by starting a fixture server on loopback with an ECDSA P-256
 * host key, one user and the given path mappings, then connecting real SSH.NET clients. StartAsync
 * adds an ssh section that sets all four algorithm lists to the same token, then appends each
 * test's extra lines, such as the IP filter's section. The tests cover mapping rights, stopping
 * the host, disposing an SFTP module, unbinding an extra endpoint and the IP filter. Each test
 * that touches disk makes its own temporary folder and deletes it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rebex.SftpServer.Config.RuntimeConfig;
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
        /// <summary>
        /// The password is given both to the user record and as the last argument of the fixture's
        /// StartAsync.
        /// </summary>
        private const string UserName = "carol";
        private const string Password = "Layer-31";

        /// <summary>
        /// Config order is the fixture's lines, then the ssh block, then extraConfig. An extra
        /// section therefore lands at top level after everything else. All mappings belong to the
        /// single user.
        /// </summary>
        private static async Task<ServerFixture> StartAsync(string[] extraConfig, params PathMapping[] mappings)
        {
            var s = new ServerFixture("layer", HostKeys.CreateKey("ecdsa", 256));
            await s.StartAsync(s.Config(false).Concat(new[]
            {
                "ssh:",
                "  encryptionAlgorithms: [__INTERMEDIATE]",
                "  hostKeyAlgorithms: [__INTERMEDIATE]",
                "  kexAlgorithms: [__INTERMEDIATE]",
                "  macAlgorithms: [__INTERMEDIATE]",
            }).Concat(extraConfig), ServerFixture.NewUser(UserName, Password, mappings), Password);
            return s;
        }

        [Fact]
        public async Task PathMappingRights_DecideEachFileOperation()
        {
            // A GUID in "N" format (32 hex digits) keeps each test's folder apart from those of
            // concurrent or earlier runs.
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
                using var sftp = new SftpClient(server.Connection());
                sftp.Connect();

                // "/" resolves to the readOnly folder, so the file written on disk above is
                // visible and downloadable.
                Assert.Contains(sftp.ListDirectory("/"), f => f.Name == "a.txt");
                var download = new MemoryStream();
                sftp.DownloadFile("/a.txt", download);
                Assert.Equal("readable", Encoding.ASCII.GetString(download.ToArray()));

                // Each write-type operation under "/" needs a right that mapping lacks, so each is
                // refused with a permission error.
                Assert.Throws<SftpPermissionDeniedException>(() => sftp.UploadFile(new MemoryStream(Encoding.ASCII.GetBytes("x")), "/b.txt"));
                Assert.Throws<SftpPermissionDeniedException>(() => sftp.CreateDirectory("/d"));
                Assert.Throws<SftpPermissionDeniedException>(() => sftp.DeleteFile("/a.txt"));
                // The disk checks show that the refusals left the folder untouched, with no
                // partial file or directory created.
                Assert.False(File.Exists(Path.Combine(readOnly, "b.txt")));
                Assert.False(Directory.Exists(Path.Combine(readOnly, "d")));
                Assert.True(File.Exists(Path.Combine(readOnly, "a.txt")));

                // "/in/c.txt" matches the longer "/in" mapping rather than "/", so it is written
                // into inbox with that mapping's Write right.
                sftp.UploadFile(new MemoryStream(Encoding.ASCII.GetBytes("uploaded")), "/in/c.txt");
                Assert.Equal("uploaded", File.ReadAllText(Path.Combine(inbox, "c.txt")));
                Assert.Throws<SftpPermissionDeniedException>(() => sftp.DeleteFile("/in/c.txt"));
                // The refused delete leaves the uploaded file on disk.
                Assert.True(File.Exists(Path.Combine(inbox, "c.txt")));
            }
            finally
            {
                // Cleanup errors, such as a file still held open, are swallowed so they cannot
                // hide the test's own result.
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
                using var sftp = new SftpClient(server.Connection());
                sftp.Connect();
                // One successful request proves the session is live before the host is stopped.
                sftp.ListDirectory("/");

                server.Host.Dispose();

                // Any exception type is accepted, because how the closed session surfaces depends
                // on the client.
                Assert.ThrowsAny<Exception>(() => sftp.ListDirectory("/"));
                // A fresh TCP connect to the same port must be refused, which shows the listener
                // was closed and not just the session.
                Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, server.Port));
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        /// <summary>
        /// Exposes CreateModule through a public method, so a test can build an SFTP module without
        /// starting a server or opening sockets.
        /// </summary>
        private class ModuleServer : FileServer
        {
            public SubsystemBase Create() => CreateModule(FileServerProtocol.Sftp);
        }

        [Fact]
        public void DisposedHost_LeavesTheServersHosts()
        {
            using var server = new ModuleServer();
            var host = server.Create();

            host.Dispose();

            // After Dispose, the module must no longer be listed by GetHandlers.
            Assert.DoesNotContain(host, server.GetHandlers());
        }

        [Fact]
        public async Task UnbindingAnEndPoint_KeepsTheOtherPortOfItsAddress()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pritemex-layer-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                using var server = await StartAsync(new string[0], new PathMapping("/", dir, FileAccessRights.All));
                // The cast reaches the underlying file server so a second SFTP endpoint can be
                // bound by hand.
                var fileServer = ((ServerHost)server.Host).Server;
                var other = new IPEndPoint(IPAddress.Loopback, ServerFixture.FreePort());
                // The extra endpoint uses the same loopback address as the main one, on another
                // free port.
                fileServer.AddModuleOnEndPoint(other, FileServerProtocol.Sftp);

                fileServer.UnbindEndPoint(other);

                // A successful connect on the original port shows that unbinding removed only that
                // address-and-port pair, not every binding on the address.
                using var sftp = new SftpClient(server.Connection());
                sftp.Connect();
                Assert.True(sftp.IsConnected);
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
                using var sftp = new SftpClient(server.Connection());
                // The connection is dropped before authentication, so any exception type is
                // accepted, and the client must not report itself as connected.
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

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

namespace Pritemex.Tests.Ssh
{
    /// <summary>
    /// Starts the server the way the program does after its licence check (the container the
    /// program builds, ServerHost.StartAsync) on a free loopback port, and drives the SFTP, SCP,
    /// shell and tunnelling subsystems with a real SSH client.
    /// </summary>
    public class SubsystemTests
    {
        private const string UserName = "alice";
        private const string Password = "Secret-42";

        private sealed class Server : ServerFixture
        {
            /// <summary>
            /// The tunnel port is reserved once per instance. It is used both in the config's
            /// binding and as the port the tunnel test connects to.
            /// </summary>
            public readonly int TunnelPort = FreePort();

            public Server() : base("ssh", HostKeys.CreateKey("ecdsa", 256)) { }
        }

        /// <summary>
        /// Both subsystems are off unless a test asks for them. The binding lines are written
        /// either way, and only the enabled flag changes.
        /// </summary>
        private static async Task<Server> StartAsync(bool shell = false, bool tunneling = false)
        {
            var s = new Server();

            // With the shell enabled the program reads the aliases file that 'init' creates.
            if (shell && !File.Exists(ConfigPaths.AliasesPath))
                File.Copy(Path.Combine(ConfigPaths.ConfigFolder, ConfigPaths.AliasesDefaultFolderName), ConfigPaths.AliasesPath);

            // The MAC list is limited to hmac-sha2-256. The shell and tunnelling flags are written
            // as literal "true" or "false".
            await s.StartAsync(s.Config(true).Concat(new[]
            {
                // MACs the client of these tests speaks; the transport itself is tested elsewhere.
                "ssh:",
                "  macAlgorithms:",
                "    - hmac-sha2-256",
                "sshShell:",
                "  enabled: " + (shell ? "true" : "false"),
                "sshTunneling:",
                "  enabled: " + (tunneling ? "true" : "false"),
                "  bindings:",
                "    - ipAddress: 127.0.0.1",
                "      port: " + s.TunnelPort,
            }), ServerFixture.NewUser(UserName, Password, new PathMapping("/", s.Root, FileAccessRights.All)), Password);
            return s;
        }

        [Fact]
        public async Task Sftp_ListPutGetMkdirRenameRemove()
        {
            using var server = await StartAsync();
            using var client = new SftpClient(server.Connection());
            client.Connect();

            // Larger than one SFTP packet and one channel window, so it takes many reads and writes.
            var content = new byte[1 << 20];
            // A fixed seed of 7 makes the 1,048,576 random bytes the same on every run, so a
            // failure can be reproduced.
            new Random(7).NextBytes(content);
            client.CreateDirectory("/docs");
            client.UploadFile(new MemoryStream(content), "/docs/a.txt");
            // The bytes are compared on disk, not only through a download, so a fault on one side
            // is not masked by the matching fault on the other.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(server.Root, "docs", "a.txt")));
            Assert.Contains(client.ListDirectory("/docs"), f => f.Name == "a.txt" && f.Length == content.Length);

            var download = new MemoryStream();
            client.DownloadFile("/docs/a.txt", download);
            Assert.Equal(content, download.ToArray());

            client.RenameFile("/docs/a.txt", "/docs/b.txt");
            Assert.True(File.Exists(Path.Combine(server.Root, "docs", "b.txt")));
            // GetAttributes on the new name reporting a regular file shows that the rename kept
            // the file's type.
            Assert.True(client.GetAttributes("/docs/b.txt").IsRegularFile);

            // The file is removed first, so the directory is empty when DeleteDirectory runs.
            client.DeleteFile("/docs/b.txt");
            client.DeleteDirectory("/docs");
            Assert.False(Directory.Exists(Path.Combine(server.Root, "docs")));
        }

        [Fact]
        public async Task Sftp_MissingFileAndPathOutsideRoot_AreRefused()
        {
            using var server = await StartAsync();
            using var client = new SftpClient(server.Connection());
            client.Connect();

            // A missing file surfaces as SftpPathNotFoundException, not as a generic failure.
            Assert.Throws<SftpPathNotFoundException>(() => client.DownloadFile("/nothing.txt", new MemoryStream()));
            // ".." never climbs above the user's root.
            client.UploadFile(new MemoryStream(new byte[] { 1, 2, 3 }), "/../../escape.bin");
            // "/../../escape.bin" is clamped to the user's root, so the file appears under Root.
            // It must not appear in the fixture's Dir folder.
            Assert.True(File.Exists(Path.Combine(server.Root, "escape.bin")));
            Assert.False(File.Exists(Path.Combine(server.Dir, "escape.bin")));
        }

        [Fact]
        public async Task Sftp_TimesAreSetAndReadInTheirOwnFields()
        {
            using var server = await StartAsync();
            string file = Path.Combine(server.Root, "t.txt");
            File.WriteAllText(file, "x");
            using var client = new SftpClient(server.Connection());
            client.Connect();

            var attributes = client.GetAttributes("/t.txt");
            // The two times differ in every component, so a swapped or shared field would fail the
            // asserts.
            attributes.LastWriteTimeUtc = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            attributes.LastAccessTimeUtc = new DateTime(2021, 6, 7, 8, 9, 10, DateTimeKind.Utc);
            client.SetAttributes("/t.txt", attributes);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(file));
            Assert.Equal(new DateTime(2021, 6, 7, 8, 9, 10, DateTimeKind.Utc), File.GetLastAccessTimeUtc(file));

            // Only the access time is changed on disk. The write time read back must still be the
            // value set through SFTP, and the access time the new one.
            File.SetLastAccessTimeUtc(file, new DateTime(2019, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            var read = client.GetAttributes("/t.txt");
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), read.LastWriteTimeUtc);
            Assert.Equal(new DateTime(2019, 1, 1, 0, 0, 0, DateTimeKind.Utc), read.LastAccessTimeUtc);
        }

        [Fact]
        public async Task WrongPassword_IsRefused()
        {
            using var server = await StartAsync();
            // Connecting with "wrong" must fail with an authentication error, not a transport
            // error.
            using var client = new SftpClient(server.Connection("wrong"));
            Assert.Throws<SshAuthenticationException>(() => client.Connect());
        }

        [Fact]
        public async Task Scp_UploadAndDownload()
        {
            using var server = await StartAsync();
            using var client = new ScpClient(server.Connection());
            client.Connect();

            // More than the shell channel's input buffer, so the upload waits for the window.
            var content = new byte[300000];
            // A fixed seed of 11 gives the same 300,000 bytes on every run.
            new Random(11).NextBytes(content);
            client.Upload(new MemoryStream(content), "/c.txt");
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(server.Root, "c.txt")));

            // The file is written straight to disk, so the download checks the server's read path
            // on its own.
            File.WriteAllText(Path.Combine(server.Root, "d.txt"), "from server");
            var download = new MemoryStream();
            client.Download("/d.txt", download);
            Assert.Equal("from server", Encoding.UTF8.GetString(download.ToArray()));
        }

        [Fact]
        public async Task Scp_UploadCutShort_EndsTheCommand()
        {
            using var server = await StartAsync();
            // A plain SshClient is used so the raw SCP sink protocol can be driven by hand.
            using var client = new SshClient(server.Connection());
            client.Connect();

            // The C record announces 10 bytes, but the input ends after 3.
            using var command = client.CreateCommand("scp -t /");
            // The command starts asynchronously so its input can be written while it runs.
            var run = command.BeginExecute();
            // Disposing the input stream ends the input after "abc", 7 bytes short of the 10
            // announced.
            using (var input = command.CreateInputStream())
                input.Write(Encoding.ASCII.GetBytes("C0644 10 short.txt\nabc"));
            // The command must finish within 20,000 ms instead of waiting forever for the missing
            // bytes.
            Assert.True(run.AsyncWaitHandle.WaitOne(20000));
        }

        [Fact]
        public async Task Scp_WildcardDownloadWithoutRecursion_SendsTheMatch()
        {
            using var server = await StartAsync();
            using var client = new ScpClient(server.Connection());
            client.Connect();

            Directory.CreateDirectory(Path.Combine(server.Root, "w"));
            File.WriteAllText(Path.Combine(server.Root, "w", "e.txt"), "matched");
            File.WriteAllText(Path.Combine(server.Root, "w", "e.log"), "not matched");
            var download = new MemoryStream();
            // Only e.txt matches "*.txt", so the stream must hold exactly its content and nothing
            // from e.log.
            client.Download("/w/*.txt", download);
            Assert.Equal("matched", Encoding.UTF8.GetString(download.ToArray()));
        }

        [Fact]
        public async Task Scp_MissingSource_IsReported()
        {
            using var server = await StartAsync();
            using var client = new ScpClient(server.Connection());
            client.Connect();

            var ex = Assert.Throws<ScpException>(() => client.Download("/missing.txt", new MemoryStream()));
            // The error message must name the missing file.
            Assert.Contains("missing.txt", ex.Message);
        }

        [Fact]
        public async Task Shell_BuiltInCommandsRunInTheUsersRoot()
        {
            using var server = await StartAsync(shell: true);
            Directory.CreateDirectory(Path.Combine(server.Root, "sub"));
            using var client = new SshClient(server.Connection());
            client.Connect();

            // pwd prints the user's mapped root "/", not the host path behind it.
            Assert.Equal("/", client.RunCommand("pwd").Result.Trim());
            Assert.Contains("sub", client.RunCommand("ls").Result);
            var unknown = client.RunCommand("no-such-command");
            // Exit status 127 is the usual shell code for a command that was not found.
            Assert.Equal(127, unknown.ExitStatus);
        }

        [Fact]
        public async Task Tunnel_ForwardsToLocalPort_WhenEnabled()
        {
            // Port 0 lets the OS choose a free port for the forwarding target.
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            int targetPort = ((IPEndPoint)target.LocalEndpoint).Port;
            // The echo task reads exactly 4 bytes, looping because a read may return fewer, then
            // writes them back reversed.
            var echo = Task.Run(async () =>
            {
                using var c = await target.AcceptTcpClientAsync();
                var stream = c.GetStream();
                var buffer = new byte[4];
                int n = 0;
                while (n < 4) n += await stream.ReadAsync(buffer, n, 4 - n);
                await stream.WriteAsync(buffer.Reverse().ToArray(), 0, 4);
            });

            using var server = await StartAsync(tunneling: true);
            // The client connects to the tunnel binding's port, not the fixture's main port.
            var info = new Renci.SshNet.ConnectionInfo("127.0.0.1", server.TunnelPort, UserName, new PasswordAuthenticationMethod(UserName, Password));
            using var client = new SshClient(info);
            client.Connect();
            // Local port 0 lets SSH.NET pick the forwarding port, which is read back from
            // BoundPort.
            var forward = new ForwardedPortLocal("127.0.0.1", 0, "127.0.0.1", (uint)targetPort);
            client.AddForwardedPort(forward);
            forward.Start();

            using (var local = new TcpClient())
            {
                local.Connect(IPAddress.Loopback, (int)forward.BoundPort);
                var stream = local.GetStream();
                stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
                var reply = new byte[4];
                int n = 0;
                // A 10,000 ms read timeout makes a stalled tunnel fail the test instead of hanging
                // it.
                stream.ReadTimeout = 10000;
                while (n < 4) n += stream.Read(reply, n, 4 - n);
                // Getting back 4,3,2,1 for 1,2,3,4 shows that the bytes went through the server to
                // the target and back.
                Assert.Equal(new byte[] { 4, 3, 2, 1 }, reply);
            }
            forward.Stop();
            target.Stop();
        }

        [Fact]
        public async Task Tunnel_IsRefusedOnTheSftpPort()
        {
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            int targetPort = ((IPEndPoint)target.LocalEndpoint).Port;

            // With tunnelling off, forwarding is attempted over the regular SFTP connection.
            using var server = await StartAsync(tunneling: false);
            using var client = new SshClient(server.Connection());
            client.Connect();
            var forward = new ForwardedPortLocal("127.0.0.1", 0, "127.0.0.1", (uint)targetPort);
            client.AddForwardedPort(forward);
            forward.Start();

            using (var local = new TcpClient())
            {
                local.Connect(IPAddress.Loopback, (int)forward.BoundPort);
                var stream = local.GetStream();
                stream.ReadTimeout = 10000;
                // The server refuses the channel, so the forwarded connection is closed at once.
                Assert.Equal(0, stream.Read(new byte[1], 0, 1));
            }
            // No pending connection on the target shows the server never opened one on the
            // client's behalf.
            Assert.False(target.Pending());
            target.Stop();
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Users;
using Xunit;

namespace Pritemex.Tests.Ssh
{
    /// <summary>
    /// Extension info (RFC 8308): the server the program's container builds (ServerHost.StartAsync,
    /// after the program's licence check) tells OpenSSH its public key signature algorithms, so an
    /// RSA key logs in with rsa-sha2-* and the client's default options.
    /// </summary>
    public class ExtensionInfoTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task OpenSshSftp_LogsInWithAnRsaKeyAndDefaultOptions()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pritemex-extinfo-" + Guid.NewGuid().ToString("N"));
            string root = Path.Combine(dir, "data");
            string keys = Path.Combine(dir, "keys");
            Directory.CreateDirectory(root);
            Directory.CreateDirectory(keys);
            string keyFile = Path.Combine(dir, "id_rsa");
            Assert.Equal(0, Run("ssh-keygen", "-q -t rsa -b 2048 -N \"\" -f " + keyFile, null));
            HostKeys.SaveKeysToDirectory(new[] { HostKeys.CreateKey("ecdsa", 256) }, keys, false);
            int port = FreePort();
            string config = Path.Combine(dir, "config.yaml");
            File.WriteAllText(config, "bindings:\n  - ipAddress: 127.0.0.1\n    port: " + port + "\n    sftp: true\n    scp: false\nkeys:\n  - " + keys + "\nlogging:\n  server:\n    location: " + Path.Combine(dir, "logs") + "\n");

            using var container = new WindsorContainer();
            container.Register(
                Component.For<YamlConfigurationRepository>().Instance(new YamlConfigurationRepository(config, false, true)),
                Component.For<IUserStore, IUserLocator, ILoginHistoryStore>().Instance(new LiteDBUserStore(Path.Combine(dir, "users.ldb"))));
            ContainerSetup.RegisterServices(ContainerExtensions.RegisterServices(container));
            var user = new User { Username = "carol" };
            user.PathMappings.Add(new PathMapping("/", root, FileAccessRights.All));
            user.Keys = PublicKeySection.Load(File.ReadAllBytes(keyFile + ".pub"));
            container.Resolve<UserManager>().Add(user);

            using (await container.Resolve<ServerHost>().StartAsync())
            {
                Assert.Equal(0, Run("sftp", "-i " + keyFile + " -b - -o BatchMode=yes -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -P " + port + " carol@127.0.0.1", "mkdir /signed\n"));
            }

            Assert.True(Directory.Exists(Path.Combine(root, "signed")));
            try { Directory.Delete(dir, true); } catch { }
        }

        private static int Run(string program, string arguments, string input)
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true });
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEnd();
            process.WaitForExit(60000);
            return process.ExitCode;
        }
    }
}

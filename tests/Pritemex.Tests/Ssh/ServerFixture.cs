using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Rebex.Net;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Users;
using Renci.SshNet;

namespace Pritemex.Tests.Ssh
{
    /// <summary>
    /// The server the program starts after its licence check: a temporary folder with host keys and
    /// a config.yaml, the program's container (ContainerSetup, with the configuration and the user
    /// store registered first, which the program's registrations keep), a user, and
    /// ServerHost.StartAsync on a free loopback port.
    /// </summary>
    internal class ServerFixture : IDisposable
    {
        public readonly string Dir;
        public readonly string Root;
        public readonly string Keys;
        public readonly int Port;
        public IDisposable Host;
        public IWindsorContainer Container;
        private string userName;
        private string password;

        public ServerFixture(string name, params SshPrivateKey[] hostKeys)
        {
            Dir = Path.Combine(Path.GetTempPath(), "pritemex-" + name + "-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(Dir, "data");
            Keys = Path.Combine(Dir, "keys");
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Keys);
            HostKeys.SaveKeysToDirectory(hostKeys, Keys, false);
            Port = FreePort();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs an OpenSSH program with the input given (none if null) and gives its exit code.</summary>
        public static int Run(string program, string arguments, string input = null)
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true });
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
            process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEnd();
            process.WaitForExit(120000);
            return process.ExitCode;
        }

        /// <summary>The binding on <see cref="Port"/> and the host keys folder.</summary>
        public string[] Bindings(bool scp) => new[]
        {
            "bindings:",
            "  - ipAddress: 127.0.0.1",
            "    port: " + Port,
            "    sftp: true",
            "    scp: " + (scp ? "true" : "false"),
            "keys:",
            "  - " + Keys,
        };

        /// <summary><see cref="Bindings"/> and the server and access logs in the folder.</summary>
        public IEnumerable<string> Config(bool scp) => Bindings(scp).Concat(new[]
        {
            "logging:",
            "  server:",
            "    location: " + Path.Combine(Dir, "logs"),
            "    minLevel: Debug",
            "  access:",
            "    location: " + Path.Combine(Dir, "logs"),
            "    minLevel: Information",
        });

        /// <summary>A user mapped as given, with the password (if any) hashed as the program does.</summary>
        public static User NewUser(string name, string password, params PathMapping[] mappings)
        {
            var user = new User { Username = name };
            foreach (var mapping in mappings) user.PathMappings.Add(mapping);
            if (password != null)
                UserManager.SetUserPassword(user, password, Rebex.Security.Cryptography.HashingAlgorithmId.SHA512, 20);
            return user;
        }

        public async Task StartAsync(IEnumerable<string> config, User user, string password = null)
        {
            string file = Path.Combine(Dir, "config.yaml");
            File.WriteAllText(file, string.Join("\n", config.Concat(new[] { "" })));

            var container = new WindsorContainer();
            var store = new LiteDBUserStore(Path.Combine(Dir, "users.ldb"));
            container.Register(
                Component.For<YamlConfigurationRepository>().Instance(new YamlConfigurationRepository(file, false, true)),
                Component.For<IUserStore, IUserLocator, ILoginHistoryStore>().Instance(store));
            ContainerSetup.RegisterServices(ContainerExtensions.RegisterServices(container));
            Container = container;

            container.Resolve<UserManager>().Add(user);
            userName = user.Username;
            this.password = password;

            Host = await container.Resolve<ServerHost>().StartAsync();
        }

        /// <summary>A password login of the user, with the password given or the user's own.</summary>
        public Renci.SshNet.ConnectionInfo Connection(string password = null)
            => new Renci.SshNet.ConnectionInfo("127.0.0.1", Port, userName, new PasswordAuthenticationMethod(userName, password ?? this.password)) { Timeout = TimeSpan.FromSeconds(20) };

        public void Dispose()
        {
            try { Host?.Dispose(); } catch { }
            try { Container?.Dispose(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

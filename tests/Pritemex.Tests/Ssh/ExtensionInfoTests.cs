using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rebex.SftpServer.Config.RuntimeConfig;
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
        [Fact]
        public async Task OpenSshSftp_LogsInWithAnRsaKeyAndDefaultOptions()
        {
            using var server = new ServerFixture("extinfo", HostKeys.CreateKey("ecdsa", 256));
            string keyFile = Path.Combine(server.Dir, "id_rsa");
            Assert.Equal(0, ServerFixture.Run("ssh-keygen", "-q -t rsa -b 2048 -N \"\" -f " + keyFile, null));
            var user = ServerFixture.NewUser("carol", null, new PathMapping("/", server.Root, FileAccessRights.All));
            user.Keys = PublicKeySection.Load(File.ReadAllBytes(keyFile + ".pub"));
            await server.StartAsync(server.Bindings(false).Concat(new[] { "logging:", "  server:", "    location: " + Path.Combine(server.Dir, "logs") }), user);

            Assert.Equal(0, ServerFixture.Run("sftp", "-i " + keyFile + " -b - -o BatchMode=yes -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -P " + server.Port + " carol@127.0.0.1", "mkdir /signed\n"));
            Assert.True(Directory.Exists(Path.Combine(server.Root, "signed")));
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Config.YamlConfig;
using Rebex.SftpServer.Users;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;

namespace Pritemex.Tests.Ssh
{
    /// <summary>
    /// The SSH transport of the server the program's container builds (ServerHost.StartAsync, after
    /// the program's licence check), driven over loopback by a real client: key exchange, host key
    /// signature, ciphers and MACs, password and public key logins, and the refusals.
    /// </summary>
    public class TransportTests
    {
        private const string UserName = "bob";
        private const string Password = "Transport-7";

        /// <summary>
        /// sshSection lines are indented two spaces under "ssh:". With none, no ssh section is
        /// written and the defaults apply.
        /// </summary>
        private static async Task<ServerFixture> StartAsync(string publicKey = null, params string[] sshSection)
        {
            // Both an RSA and an ECDSA host key, so rsa-sha2-* and ecdsa-sha2-nistp256 can each be
            // negotiated.
            var s = new ServerFixture("transport", HostKeys.CreateKey("rsa", 2048), HostKeys.CreateKey("ecdsa", 256));
            var user = ServerFixture.NewUser(UserName, Password, new PathMapping("/", s.Root, FileAccessRights.All));
            if (publicKey != null)
                user.Keys = PublicKeySection.Load(Encoding.ASCII.GetBytes(publicKey));
            await s.StartAsync(s.Config(false).Concat(sshSection.Length == 0 ? new string[0] : new[] { "ssh:" }.Concat(sshSection.Select(l => "  " + l))), user, Password);
            return s;
        }

        private static Renci.SshNet.ConnectionInfo Password_(ServerFixture server, string password = Password)
            => server.Connection(password);

        /// <summary>
        /// An authorized-keys line: algorithm name, base64 public key blob, comment. It is only
        /// right for NIST P-256 keys.
        /// </summary>
        private static string OpenSshPublicKey(SshPrivateKey key)
            => "ecdsa-sha2-nistp256 " + Convert.ToBase64String(key.GetPublicKey()) + " test";

        /// <summary>
        /// Saved without a password in OpenSSH format and rewound, so PrivateKeyFile reads it from
        /// the start.
        /// </summary>
        private static PrivateKeyFile OpenSshPrivateKey(SshPrivateKey key)
        {
            var data = new MemoryStream();
            key.Save(data, null, KeyFormat.OpenSsh);
            data.Position = 0;
            return new PrivateKeyFile(data);
        }

        [Fact]
        public async Task PasswordLogin_OpensAChannel()
        {
            using var server = await StartAsync();
            using var client = new SftpClient(Password_(server));
            client.Connect();

            client.UploadFile(new MemoryStream(Encoding.ASCII.GetBytes("over ssh")), "/a.txt");
            Assert.Contains(client.ListDirectory("/"), f => f.Name == "a.txt" && f.Length == 8);
        }

        /// <summary>
        /// Debian's OpenSSH keeps many SFTP writes in flight, so the server's channel and packet
        /// buffers fill, grow and are compacted while data keeps arriving.
        /// </summary>
        [Fact]
        public async Task OpenSshScp_CarriesALargeFileBothWays()
        {
            var userKey = SshPrivateKey.Generate(SshHostKeyAlgorithm.ECDsaNistP256);
            using var server = await StartAsync(OpenSshPublicKey(userKey));
            string keyFile = Path.Combine(server.Dir, "id_client");
            userKey.Save(keyFile, null, KeyFormat.OpenSsh);
            string source = Path.Combine(server.Dir, "source.bin");
            string copy = Path.Combine(server.Dir, "copy.bin");
            // 20 × 1024 × 1024 = 20,971,520 bytes.
            var data = new byte[20 * 1024 * 1024];
            new Random(7).NextBytes(data);
            File.WriteAllBytes(source, data);

            // BatchMode makes scp fail instead of prompting. Host key checks are off and nothing
            // is written to known_hosts, because the fixture's host keys are new on every run.
            string options = "-i " + keyFile + " -o IdentitiesOnly=yes -o BatchMode=yes -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -P " + server.Port + " ";
            Assert.Equal(0, ServerFixture.Run("scp", options + source + " " + UserName + "@127.0.0.1:/large.bin"));
            Assert.Equal(0, ServerFixture.Run("scp", options + UserName + "@127.0.0.1:/large.bin " + copy));

            // One span comparison over the whole 20 MiB copy.
            Assert.True(data.AsSpan().SequenceEqual(File.ReadAllBytes(copy)));
        }


        [Fact]
        public async Task PublicKeyLogin_AcceptsTheUsersKeyOnly()
        {
            var userKey = SshPrivateKey.Generate(SshHostKeyAlgorithm.ECDsaNistP256);
            var otherKey = SshPrivateKey.Generate(SshHostKeyAlgorithm.ECDsaNistP256);
            using var server = await StartAsync(OpenSshPublicKey(userKey));

            using (var client = new SshClient(new Renci.SshNet.ConnectionInfo("127.0.0.1", server.Port, UserName, new PrivateKeyAuthenticationMethod(UserName, OpenSshPrivateKey(userKey))) { Timeout = TimeSpan.FromSeconds(20) }))
            {
                client.Connect();
                Assert.True(client.IsConnected);
            }

            // A key of the same algorithm that is not the user's must be refused.
            using (var client = new SshClient(new Renci.SshNet.ConnectionInfo("127.0.0.1", server.Port, UserName, new PrivateKeyAuthenticationMethod(UserName, OpenSshPrivateKey(otherKey))) { Timeout = TimeSpan.FromSeconds(20) }))
                Assert.Throws<SshAuthenticationException>(() => client.Connect());
        }

        [Fact]
        public async Task UnknownUser_IsRefused()
        {
            using var server = await StartAsync();
            var info = new Renci.SshNet.ConnectionInfo("127.0.0.1", server.Port, "nobody", new PasswordAuthenticationMethod("nobody", Password)) { Timeout = TimeSpan.FromSeconds(20) };
            using var client = new SshClient(info);
            Assert.Throws<SshAuthenticationException>(() => client.Connect());
        }

        /// <summary>
        /// Each key exchange, cipher and MAC runs its own code: ECDH over Curve25519 and the NIST
        /// curves, fixed and negotiated Diffie-Hellman groups, AES in counter mode with an HMAC
        /// (plain and encrypt-then-MAC), AES and 3DES in CBC mode, and AES-GCM with its own tag. The configuration's ssh
        /// section names what the server offers.
        /// </summary>
        [Theory]
        [InlineData("curve25519-sha256", "aes128-ctr", "hmac-sha2-256-etm@openssh.com", "rsa-sha2-512")]
        [InlineData("ecdh-sha2-nistp256", "aes256-gcm@openssh.com", "hmac-sha2-512", "ecdsa-sha2-nistp256")]
        [InlineData("diffie-hellman-group14-sha256", "aes256-ctr", "hmac-sha2-512", "rsa-sha2-512")]
        [InlineData("diffie-hellman-group-exchange-sha256", "aes192-ctr", "hmac-sha1", "rsa-sha2-256")]
        [InlineData("diffie-hellman-group14-sha1", "aes256-cbc", "hmac-sha2-256", "ecdsa-sha2-nistp256")]
        [InlineData("ecdh-sha2-nistp384", "3des-cbc", "hmac-sha1", "rsa-sha2-256")]
        public async Task NegotiatedAlgorithms_CarryASession(string kex, string cipher, string mac, string hostKey)
        {
            // The server offers exactly one algorithm in each list.
            using var server = await StartAsync(null, "kexAlgorithms: [" + kex + "]", "encryptionAlgorithms: [" + cipher + "]", "macAlgorithms: [" + mac + "]", "hostKeyAlgorithms: [" + hostKey + "]");
            var info = Password_(server);
            // The client is narrowed to the same one, so the session can only form with that exact
            // choice. ToList copies the keys because the dictionary cannot change while it is
            // being enumerated.
            foreach (var name in info.KeyExchangeAlgorithms.Keys.Where(k => k != kex).ToList()) info.KeyExchangeAlgorithms.Remove(name);
            foreach (var name in info.Encryptions.Keys.Where(k => k != cipher).ToList()) info.Encryptions.Remove(name);
            foreach (var name in info.HmacAlgorithms.Keys.Where(k => k != mac).ToList()) info.HmacAlgorithms.Remove(name);
            foreach (var name in info.HostKeyAlgorithms.Keys.Where(k => k != hostKey).ToList()) info.HostKeyAlgorithms.Remove(name);

            using var client = new SftpClient(info);
            client.Connect();
            // Uploading data makes payload packets, not just the handshake, pass through the
            // chosen cipher and MAC.
            client.UploadFile(new MemoryStream(new byte[70000]), "/big.bin");

            Assert.Equal(kex, info.CurrentKeyExchangeAlgorithm);
            Assert.Equal(cipher, info.CurrentServerEncryption);
            Assert.Equal(70000, client.GetAttributes("/big.bin").Size);
        }

        /// <summary>
        /// HMAC-MD5, which SSH.NET lacks, against Debian's OpenSSH.
        /// </summary>
        [Fact]
        public async Task OpenSsh_NegotiatesHmacMd5()
        {
            var userKey = SshPrivateKey.Generate(SshHostKeyAlgorithm.ECDsaNistP256);
            // The server offers every MAC, so the client's forced hmac-md5-96 is available.
            using var server = await StartAsync(OpenSshPublicKey(userKey), "macAlgorithms: [__ALL]");
            string keyFile = Path.Combine(server.Dir, "id_client");
            userKey.Save(keyFile, null, KeyFormat.OpenSsh);
            string source = Path.Combine(server.Dir, "source.bin");
            File.WriteAllBytes(source, new byte[100000]);

            // aes128-ctr is forced because an AEAD cipher such as GCM would use no separate MAC,
            // and then hmac-md5-96 would never run.
            Assert.Equal(0, ServerFixture.Run("scp", "-i " + keyFile + " -o IdentitiesOnly=yes -o BatchMode=yes -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null -o MACs=hmac-md5-96 -c aes128-ctr -P " + server.Port + " " + source + " " + UserName + "@127.0.0.1:/md5.bin"));
            // The user's "/" maps to Dir/data.
            Assert.Equal(100000, new FileInfo(Path.Combine(server.Dir, "data", "md5.bin")).Length);
        }

        /// <summary>
        /// The web administration sends the configuration back as it got it, with the suites
        /// expanded: every name the defaults (no ssh section, config-default.yaml's
        /// __INTERMEDIATE) and the widest suite expand to must pass.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("__INTERMEDIATE")]
        [InlineData("__ALL")]
        public void ExpandedSuites_PassTheValidator(string suite)
        {
            // null sets no algorithm lists, so the defaults are expanded.
            var names = suite == null ? null : new[] { suite };
            var section = new SshSectionYaml { EncryptionAlgorithms = names, KexAlgorithms = names, MacAlgorithms = names, HostKeyAlgorithms = names }.ToConfig();

            var result = new Rebex.SftpServer.AdminWeb.Models.Configuration.Validators.SshSectionModelValidator().Validate(section);

            // The validator's errors become the failure message.
            Assert.True(result.IsValid, string.Join("; ", result.Errors));
        }

        [Fact]
        public async Task ConfiguredAlgorithms_LimitWhatIsOffered()
        {
            // The server offers only aes128-ctr and the client only aes256-ctr. With no cipher in
            // common, the connect must fail.
            using var server = await StartAsync(null, "encryptionAlgorithms: [aes128-ctr]");
            var info = Password_(server);
            foreach (var name in info.Encryptions.Keys.Where(k => k != "aes256-ctr").ToList()) info.Encryptions.Remove(name);

            using var client = new SshClient(info);
            Assert.Throws<SshConnectionException>(() => client.Connect());
        }
    }
}

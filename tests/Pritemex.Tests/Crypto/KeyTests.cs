using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Rebex.Net;
using Rebex.Security.Cryptography;
using Rebex.SftpServer;
using Rebex.SftpServer.Config.RuntimeConfig;
using Xunit;

namespace Pritemex.Tests.Crypto
{
	/// <summary>
	/// SSH keys as the keygen, init and run jobs use them, checked against OpenSSH's
	/// ssh-keygen (Debian package openssh-client).
	/// </summary>
	public class KeyTests : IDisposable
	{
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "pritemex-keys-" + Guid.NewGuid().ToString("N"));

		public KeyTests()
		{
			Directory.CreateDirectory(_dir);
			PluginRegistration.RegisterPlugins();
		}

		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

		// keygen: every algorithm the verb offers gives a file that OpenSSH reads, and that loads back

		[Theory]
		[InlineData("rsa", 2048, 2048)]
		[InlineData("dsa", 0, 1024)]
		[InlineData("ecdsa", 256, 256)]
		[InlineData("ecdsa", 384, 384)]
		[InlineData("ecdsa", 0, 521)]
		[InlineData("ed25519", 0, 256)]
		public void Keygen_WritesOpenSshKeyThatSshKeygenAcceptsAndThatLoadsBack(string type, int size, int expectedSize)
		{
			var path = Path.Combine(_dir, "key");
			var key = HostKeys.CreateKey(type, size);
			key.Save(path, null, KeyFormat.OpenSsh);

			var publicLine = SshKeygen("-y -f " + path);
			var loaded = new SshPrivateKey(path);

			Assert.Equal(expectedSize, key.KeySize);
			Assert.True(new SshPublicKey(Encoding.ASCII.GetBytes(publicLine)).IsSame(new SshPublicKey(key.GetPublicKey())));
			Assert.Equal(key.KeyAlgorithm, loaded.KeyAlgorithm);
			Assert.Equal(key.GetPublicKey(), loaded.GetPublicKey());
		}

		[Theory]
		[InlineData("rsa", 3072)]
		[InlineData("rsa", 100)]
		[InlineData("dsa", 2048)]
		[InlineData("ecdsa", 512)]
		[InlineData("x25519", 0)]
		public void Keygen_RefusesBadTypeOrSize(string type, int size)
		{
			Assert.Throws<NotSupportedException>(() => HostKeys.CreateKey(type, size));
		}

		// keygen --all / init: default host keys are written once and load back through the key loader

		[Fact]
		public void DefaultHostKeys_AreSavedAndLoadBack()
		{
			HostKeys.SaveDefaultHostKeys(_dir, true);
			HostKeys.SaveDefaultHostKeys(_dir, true);

			var files = Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
			var keys = HostKeys.LoadKeysFromLocations(new[] { _dir });

			Assert.Equal(new[] { "key_ecdsanistp256_256", "key_ed25519_256", "key_rsa_2048" }, files);
			Assert.Equal(3, keys.Count);
			Assert.Throws<Exception>(() => HostKeys.SaveDefaultHostKeys(_dir, false));
		}

		[Fact]
		public void BadKeyFile_IsRefusedAndSkippedByTheLoader()
		{
			var bad = Path.Combine(_dir, "bad");
			File.WriteAllText(bad, "-----BEGIN OPENSSH PRIVATE KEY-----\nAAAA\n-----END OPENSSH PRIVATE KEY-----\n");
			File.WriteAllText(Path.Combine(_dir, "garbage"), "not a key");
			HostKeys.CreateKey("ecdsa", 256).Save(Path.Combine(_dir, "good"), null, KeyFormat.OpenSsh);

			Assert.Throws<CryptographicException>(() => new SshPrivateKey(bad));
			Assert.Single(HostKeys.LoadKeysFromLocations(new[] { _dir }));
		}

		// run: the server holds one host key of each algorithm

		[Fact]
		public void ServerHostKeys_HoldOneKeyPerAlgorithm()
		{
			var keys = new PrivateKeyCollection();
			foreach (var key in HostKeys.GetDefaultHostKeys())
				keys.Add(key);

			Assert.Equal(3, keys.Count);
			Assert.Throws<InvalidOperationException>(() => keys.Add(HostKeys.CreateKey("rsa", 1024)));
		}

		// keys written by OpenSSH in each of its formats load, with the same public key

		[Theory]
		[InlineData("rsa", "")]
		[InlineData("rsa", "-m PEM")]
		[InlineData("ecdsa", "-m PKCS8")]
		[InlineData("dsa", "-m PEM")]
		[InlineData("ed25519", "")]
		public void KeyWrittenByOpenSsh_Loads(string type, string format)
		{
			var path = Path.Combine(_dir, "id");
			SshKeygen($"-q -t {type} -N \"\" -C test -f {path}");
			if (format != "")
				SshKeygen($"-q -p -N \"\" {format} -f {path}");

			var key = new SshPrivateKey(path);
			var pub = new SshPublicKey(File.ReadAllBytes(path + ".pub"));

			Assert.Equal(pub.GetPublicKey(), key.GetPublicKey());
			Assert.Equal(SshKeygen("-l -f " + path + ".pub").Split(' ')[1], pub.Fingerprint.ToString());
		}

		// public key authentication: user keys are added from authorized_keys lines and SSH2 files

		[Fact]
		public void PublicKeySection_ParsesAuthorizedKeysSsh2AndPkcs8Files()
		{
			var path = Path.Combine(_dir, "id");
			SshKeygen($"-q -t ecdsa -N \"\" -f {path}");
			File.WriteAllText(path + ".pem", SshKeygen($"-e -m PKCS8 -f {path}.pub"));

			var keys = Enumerable.Range(0, 2).Select(i => SshPrivateKey.Generate(SshHostKeyAlgorithm.ED25519).GetSshPublicKey()).ToArray();
			var authorizedKeys = "# users\n" + keys[0] + " alice@host\nno-pty " + keys[1] + "\n";
			var ssh2 = "---- BEGIN SSH2 PUBLIC KEY ----\nComment: \"bob\"\n" + Convert.ToBase64String(keys[1].GetPublicKey()) + "\n---- END SSH2 PUBLIC KEY ----\n";

			var fromLines = PublicKeySection.Load(Encoding.ASCII.GetBytes(authorizedKeys));
			var fromSsh2 = PublicKeySection.Load(Encoding.ASCII.GetBytes(ssh2)).Single();
			var fromPkcs8 = PublicKeySection.LoadFromFile(path + ".pem").Single();

			Assert.Equal(2, fromLines.Length);
			Assert.True(fromPkcs8.PublicKey.IsSame(new SshPublicKey(File.ReadAllBytes(path + ".pub"))));
			Assert.True(fromLines[1].PublicKey.IsSame(keys[1]));
			Assert.Equal("ED25519", fromSsh2.Algorithm);
			Assert.Equal("bob", fromSsh2.Comment);
			Assert.Throws<CryptographicException>(() => PublicKeySection.Load(Encoding.ASCII.GetBytes("ssh-rsa notbase64!")));
		}

		// user authentication and host key signatures agree with OpenSSH (SSHSIG over the same
		// signature blobs the SSH protocol carries)

		[Theory]
		[InlineData("rsa")]
		[InlineData("ecdsa")]
		[InlineData("ed25519")]
		public void SignatureMadeByOpenSsh_Verifies(string type)
		{
			var path = Path.Combine(_dir, "id");
			SshKeygen($"-q -t {type} -N \"\" -f {path}");
			File.WriteAllText(path + ".msg", "message");
			SshKeygen($"-q -Y sign -n file -f {path} {path}.msg");

			var sig = ReadSshSig(File.ReadAllText(path + ".msg.sig"), out var publicKey, out var signedData);
			var key = new SshPublicKey(publicKey);

			Assert.True(key.VerifySignature(signedData, sig, ParseSignatureAlgorithm(sig)));
			signedData[signedData.Length - 1] ^= 1;
			Assert.False(key.VerifySignature(signedData, sig, ParseSignatureAlgorithm(sig)));
		}

		[Theory]
		[InlineData(SshHostKeyAlgorithm.RSA, "rsa-sha2-512")]
		[InlineData(SshHostKeyAlgorithm.DSS, "ssh-dss")]
		[InlineData(SshHostKeyAlgorithm.ECDsaNistP384, "ecdsa-sha2-nistp384")]
		[InlineData(SshHostKeyAlgorithm.ED25519, "ssh-ed25519")]
		public void HostKeySignature_IsAcceptedByOpenSsh(SshHostKeyAlgorithm algorithm, string signatureAlgorithm)
		{
			var key = SshPrivateKey.Generate(algorithm, algorithm == SshHostKeyAlgorithm.RSA ? 2048 : 1024);
			var message = Encoding.ASCII.GetBytes("exchange hash");
			var signedData = SshSigSignedData(message);
			var sig = key.CreateSignature(signedData, signatureAlgorithm, false);
			File.WriteAllText(Path.Combine(_dir, "m"), "exchange hash");
			File.WriteAllText(Path.Combine(_dir, "m.sig"), WriteSshSig(key.GetPublicKey(), sig));

			SshKeygen($"-Y check-novalidate -n file -s {_dir}/m.sig", Path.Combine(_dir, "m"));
		}

		// key exchange: both sides agree on the secret

		[Theory]
		[InlineData("1.2.840.10045.3.1.7")]
		[InlineData("1.3.132.0.35")]
		[InlineData("1.3.101.110")]
		public void EcdhKeyAgreement_GivesTheSameSecretOnBothSides(string curve)
		{
			using (var server = new CryptoProvider())
			using (var client = new CryptoProvider())
			{
				server.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve);
				client.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve);

				Assert.Equal(client.ComputeSecret(server.GetPublicKey()), server.ComputeSecret(client.GetPublicKey()));
			}
		}

		[Fact]
		public void DiffieHellmanGroup14_GivesTheSameSecretAndRefusesBadValues()
		{
			using (var server = new CryptoProvider())
			using (var client = new CryptoProvider())
			{
				var group = CryptoProvider.GetGroupParameters(14);
				server.ImportParameters(group);
				client.ImportParameters(group);

				Assert.Equal(2048, server.KeySize);
				Assert.Equal(client.DeriveSharedSecret(server.ExportPublicValue()), server.DeriveSharedSecret(client.ExportPublicValue()));
				Assert.Throws<CryptographicException>(() => server.DeriveSharedSecret(new byte[] { 1 }));
			}
		}

		// __issue: a licence signed with a private key file is read back only with its public key

		[Fact]
		public void Licence_SignedWithKeyFile_VerifiesOnlyWithItsPublicKey()
		{
			var path = Path.Combine(_dir, "master");
			var master = HostKeys.CreateKey("ecdsa", 256);
			master.Save(path, null, KeyFormat.OpenSsh);
			var other = HostKeys.CreateKey("ecdsa", 256);

			var licence = new PrivateKeyLicenseWriter(path).SerializeToString(new Dictionary<string, string> { { "Name", "Test" } });

			Assert.Equal("Test", new LicenseReader(master.GetPublicKey()).ParseLicense<Dictionary<string, string>>(licence)["Name"]);
			Assert.ThrowsAny<Exception>(() => new LicenseReader(other.GetPublicKey()).ParseLicense<Dictionary<string, string>>(licence));
		}

		// helpers

		private static string SshKeygen(string arguments, string stdinFile = null)
		{
			var psi = new ProcessStartInfo("ssh-keygen", arguments)
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				RedirectStandardInput = true,
			};
			using (var p = Process.Start(psi))
			{
				if (stdinFile != null)
					p.StandardInput.Write(File.ReadAllText(stdinFile));
				p.StandardInput.Close();
				var output = p.StandardOutput.ReadToEnd();
				var error = p.StandardError.ReadToEnd();
				p.WaitForExit();
				Assert.True(p.ExitCode == 0, "ssh-keygen " + arguments + ": " + error);
				return output.Trim();
			}
		}

		private static string ParseSignatureAlgorithm(byte[] sig) => Encoding.ASCII.GetString(sig, 4, sig[3]);

		// SSHSIG (OpenSSH PROTOCOL.sshsig): the signature covers "SSHSIG", namespace, reserved,
		// hash algorithm and the hash of the message.
		private static byte[] SshSigSignedData(byte[] message)
		{
			var w = new MemoryStream();
			w.Write(Encoding.ASCII.GetBytes("SSHSIG"));
			WriteString(w, Encoding.ASCII.GetBytes("file"));
			WriteString(w, new byte[0]);
			WriteString(w, Encoding.ASCII.GetBytes("sha512"));
			WriteString(w, SHA512.HashData(message));
			return w.ToArray();
		}

		private static string WriteSshSig(byte[] publicKey, byte[] signature)
		{
			var w = new MemoryStream();
			w.Write(Encoding.ASCII.GetBytes("SSHSIG"));
			w.Write(new byte[] { 0, 0, 0, 1 });
			WriteString(w, publicKey);
			WriteString(w, Encoding.ASCII.GetBytes("file"));
			WriteString(w, new byte[0]);
			WriteString(w, Encoding.ASCII.GetBytes("sha512"));
			WriteString(w, signature);
			return "-----BEGIN SSH SIGNATURE-----\n" + Convert.ToBase64String(w.ToArray(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END SSH SIGNATURE-----\n";
		}

		private static byte[] ReadSshSig(string armored, out byte[] publicKey, out byte[] signedData)
		{
			var b64 = string.Concat(armored.Split('\n').Where(l => !l.StartsWith("-----")).Select(l => l.Trim()));
			var r = new BinaryReader(new MemoryStream(Convert.FromBase64String(b64)));
			r.ReadBytes(6 + 4);
			publicKey = ReadString(r);
			var ns = ReadString(r);
			ReadString(r);
			var hash = Encoding.ASCII.GetString(ReadString(r));
			var sig = ReadString(r);
			Assert.Equal("sha512", hash);
			signedData = SshSigSignedData(Encoding.ASCII.GetBytes("message"));
			return sig;
		}

		private static void WriteString(Stream s, byte[] data)
		{
			s.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
			s.Write(data);
		}

		private static byte[] ReadString(BinaryReader r)
		{
			var len = r.ReadBytes(4);
			return r.ReadBytes(len[0] << 24 | len[1] << 16 | len[2] << 8 | len[3]);
		}
	}
}

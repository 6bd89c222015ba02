using System;
using Rebex.Security.Cryptography;
using Xunit;

namespace Pritemex.Tests.Tls
{
	/// <summary>
	/// TLS 1.3 key shares (RFC 8446 section 4.2.8) made by KeyExchangeFactory, and the
	/// (EC)DHE agreement of the key schedule's handshake secret over them.
	/// </summary>
	public class KeyShareTests
	{
		public KeyShareTests()
		{
			Rebex.SftpServer.PluginRegistration.RegisterPlugins();
		}

		[Theory]
		[InlineData((int)NamedGroup.X25519, 32)]
		[InlineData((int)NamedGroup.Secp256R1, 65)]
		[InlineData((int)NamedGroup.Ffdhe2048, 256)]
		public void BothSidesOfAKeyShareAgreeTheSameHandshakeSecret(int groupCode, int publicKeyLength)
		{
			var group = (NamedGroup)groupCode;
			using var factory = new KeyExchangeFactory();
			using var client = factory.CreateExchange(group);
			using var server = factory.CreateExchange(group);
			var signer = new Nonce();
			var kdf = new KeyDerivationParameters { HashAlgorithm = HashingAlgorithmId.SHA256, Salt = new byte[32], MacAlgorithm = "HMAC" };

			Secret clientSecret = signer.CreateKeyAgreement(group, client.Parameters.Certificates.GetValue()).DeriveSharedSecret(server.Parameters.PublicKey, kdf);
			Secret serverSecret = signer.CreateKeyAgreement(group, server.Parameters.Certificates.GetValue()).DeriveSharedSecret(client.Parameters.PublicKey, kdf);

			// X25519 is 32 bytes, an uncompressed P-256 point 65, an ffdhe2048 value the prime's 256.
			Assert.Equal(publicKeyLength, client.Parameters.PublicKey.Count);
			Assert.Equal(32, clientSecret.Bytes.Count);
			Assert.Equal(clientSecret.Bytes.ToArray(), serverSecret.Bytes.ToArray());
		}

		// RFC 7919 appendix A.1: the ffdhe2048 prime, by its first and last 16 bytes.
		[Fact]
		public void Ffdhe2048UsesTheRfc7919Prime()
		{
			using var factory = new KeyExchangeFactory();
			using var exchange = factory.CreateExchange(NamedGroup.Ffdhe2048);

			string prime = Convert.ToHexString(exchange.Parameters.Certificates.GetValue().ExportParameters(false).P);
			Assert.Equal(512, prime.Length);
			Assert.StartsWith("FFFFFFFFFFFFFFFFADF85458A2BB4A9A", prime);
			Assert.EndsWith("886B423861285C97FFFFFFFFFFFFFFFF", prime);
		}
	}
}

using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Xunit;

namespace Pritemex.Tests.Tls
{
	/// <summary>
	/// The TLS 1.3 key schedule (RFC 8446 section 7.1) through KeyFactory, the deriver the
	/// handshake state machine builds.
	/// </summary>
	public class KeyScheduleTests
	{
		// RFC 8448 section 3 (simple 1-RTT handshake, SHA-256): the early secret extracted from an
		// empty PSK, and Derive-Secret(early secret, "derived", "") that salts the handshake secret.
		[Fact]
		public void EarlyAndDerivedSecretsMatchRfc8448()
		{
			Clock deriver = new KeyFactory();
			using var hash = new HashProvider(HashingAlgorithmId.SHA256);
			var size = HashingAlgorithmId.SHA256.ToHashSettings();

			PseudoRandomKey early = deriver.Extract(new ExpandParameters(PreBaseSecret.Create(size), new InputKeyingMaterial((Segment<byte>)new byte[32]), size, hash));
			Assert.Equal("33ad0a1c607ec03b09e6cd9893680ce210adf300aa1f2660e1b22e10f170f92a", Hex(early.PseudoRandomKeyBytes));

			var emptyHash = new TranscriptHash((Segment<byte>)SHA256.HashData(Array.Empty<byte>()), HashingAlgorithmId.SHA256);
			Secret derived = deriver.DeriveSecret(new CipherParameters3((Secret)early, Tls13Constants.DerivedLabel, emptyHash, hash));
			Assert.Equal("6f2615a108c702c5678f54fc9dbab69716c076189c48250cebeac3576c3611ba", Hex(derived.Bytes));
		}

		// Finished (RFC 8446 section 4.4.4): HMAC(HKDF-Expand-Label(secret, "finished", "", 32),
		// transcript hash); the peer's verify data is accepted only when it matches.
		[Fact]
		public void FinishedVerifyDataIsTheHmacOfTheTranscriptAndAWrongOneIsRejected()
		{
			var schedule = new KeyScheduleDeriver(new KeyFactory(), new RandomBytes());
			var secret = new Secret((Segment<byte>)CreateBytes(32));
			var transcript = new TranscriptHash((Segment<byte>)SHA256.HashData("abc"u8.ToArray()), HashingAlgorithmId.SHA256);

			Segment<byte> verifyData = schedule.DeriveExpandedSecret(secret, transcript, HashingAlgorithmId.SHA256);
			Assert.Equal("409e81be5967012460dd009ddd88bea262814901ecc2958b8e2cfcd644a5648c", Hex(verifyData));

			Assert.True(schedule.VerifyServerFinished(secret, transcript, verifyData, HashingAlgorithmId.SHA256));
			byte[] wrong = verifyData.ToArray();
			wrong[31] ^= 1;
			Assert.False(schedule.VerifyServerFinished(secret, transcript, (Segment<byte>)wrong, HashingAlgorithmId.SHA256));
		}

		// RFC 8446 sections 7.1, 7.3 and 5.3 through TlsKeySchedule: a client without PSK or
		// (EC)DHE input gets handshake secret = HKDF-Extract(Derive-Secret(early, "derived", ""),
		// 0), client_handshake_traffic_secret over the transcript, and the AES-128-GCM write key and
		// IV expanded from it; its first record is sealed under nonce = IV XOR 0 with the record
		// header as additional data. The expected values are computed independently with HMAC-SHA256.
		[Fact]
		public void HandshakeTrafficKeysProtectTheClientsFirstRecord()
		{
			var schedule = new TlsKeySchedule(new KeyFactory(), new Nonce(), new RandomBytes(), new LogSink());
			using var transcript = new HandshakeContext2(HashingAlgorithmId.SHA256);
			transcript.Update((Segment<byte>)System.Text.Encoding.ASCII.GetBytes("ClientHello...ServerHello"));

			ChannelStateBase early = schedule.DeriveHandshakeSecrets(AlertLevel.Client, new InputKeyingMaterial((Segment<byte>)new byte[32]), transcript);
			Assert.Equal("33ad0a1c607ec03b09e6cd9893680ce210adf300aa1f2660e1b22e10f170f92a", Hex(early.Keys.BaseSecret.SecretBytes));

			ChannelStateBase handshake = schedule.DeriveClientSecrets(early, transcript, Optional<KeyMaterial2>.None, null, CipherSuite.Aes128GcmSha256);
			Assert.Equal("c449cc6d058030c1cffb39ba327d51903db0a636facf13ec5a32336e7c7fe579", Hex(handshake.Keys.ClientSecret.ClientBytes));

			// The client's write keys wait in the pending slot until its second flight.
			Assert.False(handshake.ReceiveSlot.HasValue);
			CipherParameters2 encryptor = handshake.PendingReceiveSlot.GetValue();
			byte[] header = { 23, 3, 3, 0, 21 };
			byte[] plaintext = System.Text.Encoding.ASCII.GetBytes("finished\u0016");
			byte[] sealedRecord = new byte[plaintext.Length];
			encryptor.SetSequenceNumber(RecordCounter2.NullCounter);
			encryptor.SetNonce((Segment<byte>)header);
			encryptor.Transform((Segment<byte>)plaintext, (Segment<byte>)sealedRecord);

			using var gcm = new AesGcm(Convert.FromHexString("e9b411601c7d88931aea0a231ad3e9b6"), 16);
			byte[] expected = new byte[plaintext.Length];
			gcm.Encrypt(Convert.FromHexString("05643d1af77537ee4e27910c"), plaintext, expected, new byte[16], header);
			Assert.Equal(expected, sealedRecord);
		}

		// RFC 8446 section 4.2.11.2: the binder of a PSK is HMAC(finished key of binder_key,
		// Transcript-Hash(truncated ClientHello)), binder_key = Derive-Secret(early secret,
		// "res binder", "") from the key schedule of that PSK (expected values computed
		// independently with HMAC-SHA256).
		[Fact]
		public void PskBinderIsTheFinishedMacOfTheBinderKey()
		{
			var hashes = new RandomBytes();
			var deriver = new KeyFactory();
			var schedule = new TlsKeySchedule(deriver, new Nonce(), hashes, new LogSink());
			using var transcript = new HandshakeContext2(HashingAlgorithmId.SHA256);
			byte[] psk = new byte[32];
			for (int i = 0; i < psk.Length; i++) psk[i] = (byte)(0x50 + i);

			ChannelStateBase early = schedule.DeriveHandshakeSecrets(AlertLevel.Client, new InputKeyingMaterial((Segment<byte>)psk), transcript);

			BinderResult binder = new PskBinderCalculator(hashes, deriver).ComputeBinder(early.Keys.PrivateKey, (Segment<byte>)System.Text.Encoding.ASCII.GetBytes("truncated ClientHello"), HashingAlgorithmId.SHA256);
			Assert.Equal("791eef3cae53f7925f1e0fc73c573eda7a6e18f3e28d933f3c3bcad4f8c10499", Hex(binder.Value));
		}

		private static byte[] CreateBytes(int count)
		{
			var bytes = new byte[count];
			for (int i = 0; i < count; i++) bytes[i] = (byte)i;
			return bytes;
		}

		private static string Hex(Segment<byte> bytes) => Convert.ToHexString(bytes.ToArray()).ToLowerInvariant();
	}
}

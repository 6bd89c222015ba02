using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace Pritemex.Tests.Crypto
{
	/// <summary>
	/// The managed ChaCha20 and Poly1305 against RFC 8439's vector and BouncyCastle.
	/// </summary>
	public class ChaChaPolyTests
	{
		/// <summary>
		/// Accepts the colon-separated form in which the vectors are written.
		/// </summary>
		private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(":", ""));

		[Fact]
		public void Poly1305GivesTheRfc8439Tag()
		{
			var poly = new Poly1305Hash(Hex("85:d6:be:78:57:55:6d:33:7f:44:52:fe:42:d5:06:a8:01:03:80:8a:fb:0d:b2:fd:4a:bf:f6:af:41:49:f5:1b"));
			byte[] message = Encoding.ASCII.GetBytes("Cryptographic Forum Research Group");
			poly.Update(message, 0, message.Length);
			Assert.Equal(Hex("a8:06:1d:c1:30:51:36:c6:c2:2b:8b:af:0c:01:27:a9"), poly.ComputeHash());
		}

		[Fact]
		public void Poly1305GivesTheRfc8439TagForAMessageFedInPieces()
		{
			var poly = new Poly1305Hash(Hex("85:d6:be:78:57:55:6d:33:7f:44:52:fe:42:d5:06:a8:01:03:80:8a:fb:0d:b2:fd:4a:bf:f6:af:41:49:f5:1b"));
			byte[] message = Encoding.ASCII.GetBytes("Cryptographic Forum Research Group");
			// The 34-byte message is split at 5, so the second update starts in the middle of a
			// 16-byte block.
			poly.Update(message, 0, 5);
			poly.Update(message, 5, message.Length - 5);
			Assert.Equal(Hex("a8:06:1d:c1:30:51:36:c6:c2:2b:8b:af:0c:01:27:a9"), poly.ComputeHash());
		}

		[Fact]
		public void ChaCha20AndItsPoly1305KeyMatchBouncyCastle()
		{
			byte[] key = Enumerable.Range(0, 32).Select(i => (byte)(i * 13 + 5)).ToArray();
			byte[] nonce = Enumerable.Range(0, 12).Select(i => (byte)(i + 200)).ToArray();
			byte[] input = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();

			var engine = new ChaCha7539Engine();
			// The 12-byte-nonce variant. Block 0 of its keystream is taken first, so the data is
			// encrypted from block 1, matching counter 1 below.
			engine.Init(true, new ParametersWithIV(new KeyParameter(key), nonce));
			byte[] block0 = new byte[64];
			engine.ProcessBytes(new byte[64], 0, 64, block0, 0);
			byte[] expected = new byte[input.Length];
			engine.ProcessBytes(input, 0, input.Length, expected, 0);

			Assert.Equal(expected, ChaCha20Transform.Process(key, 1, nonce, input));
			byte[] polyKey = ChaCha20Transform.GeneratePolyKey(key, nonce);
			// The Poly1305 key is the first 32 bytes of keystream block 0.
			Assert.Equal(block0.Take(32), polyKey);

			// The lengths cover the empty message, a single byte, and each side of the 16-byte
			// block boundary.
			foreach (int length in new[] { 0, 1, 15, 16, 17, 64, 131 })
			{
				var mac = new Poly1305();
				mac.Init(new KeyParameter(polyKey));
				mac.BlockUpdate(input, 0, length);
				byte[] tag = new byte[16];
				mac.DoFinal(tag, 0);
				var poly = new Poly1305Hash(polyKey);
				poly.Update(input, 0, length);
				Assert.Equal(tag, poly.ComputeHash());
			}
		}
	}
}

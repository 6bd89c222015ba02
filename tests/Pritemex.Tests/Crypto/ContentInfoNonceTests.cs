using Rebex.Security.Cryptography.Pkcs;
using Xunit;

namespace Pritemex.Tests.Crypto
{
	/// <summary>
	/// Files brought in from the left-out list: the CMS ContentInfo node (RFC 5652 section 3) and
	/// the TLS 1.3 per-record nonce (RFC 8446 section 5.3).
	/// </summary>
	public class ContentInfoNonceTests
	{
		// ContentInfo { id-data, [0] EXPLICIT OCTET STRING "hi" }
		private static readonly byte[] DataContentInfo =
		{
			0x30, 0x11,
			0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x01,
			0xA0, 0x04, 0x04, 0x02, 0x68, 0x69,
		};

		private static readonly byte[] Content = { 0x04, 0x02, 0x68, 0x69 };

		[Fact]
		public void ContentInfoNode_DecodesAndEncodesExplicitContent()
		{
			var node = new ContentInfoNode();
			Asn1Codec.Decode(node, DataContentInfo);
			Assert.Equal("1.2.840.113549.1.7.1", node.ContentType.Oid.Value);
			Assert.Equal(Content, node.GetContent().ToArray());
			Assert.Equal(DataContentInfo, Asn1Visitor.Write(node));
			Assert.Equal(DataContentInfo, Asn1Visitor.Write(node.Clone()));

			// Detached: only the type is written.
			byte[] detached = Asn1Visitor.Write(new ContentInfoNode(new ContentInfo(Content), true));
			Assert.Equal(new byte[] { 0x30, 0x0B }, detached[..2]);
			Assert.Equal(DataContentInfo[2..13], detached[2..]);
			Assert.Equal(DataContentInfo, Asn1Visitor.Write(new ContentInfoNode(new ContentInfo(Content), false)));
		}

		[Fact]
		public void AeadNonce_IsIvXorLeftPaddedSequenceNumber()
		{
			byte[] iv = { 0x5D, 0x31, 0x3E, 0xB2, 0x67, 0x12, 0x76, 0xEE, 0x13, 0x00, 0x0B, 0x30 };
			Segment<byte> nonce = AeadNonceCipher.EncryptWithNonce((Segment<byte>)iv, default(Segment<byte>), 0x0102030405060708UL);
			Assert.Equal(new byte[] { 0x5D, 0x31, 0x3E, 0xB2, 0x66, 0x10, 0x75, 0xEA, 0x16, 0x06, 0x0C, 0x38 }, nonce.ToArray());
		}
	}
}

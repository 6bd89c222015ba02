using System;
using Rebex.Security.Cryptography.Asn1;
using Xunit;

namespace Pritemex.Tests.Crypto
{
	/// <summary>
	/// The web part's X.509 CRL entry and CMS signer identifier nodes over the server's ASN.1 codec
	/// (RFC 5280 section 5.1, RFC 5652 section 5.3), against hand-made DER.
	/// </summary>
	public class CmsNodeTests
	{
		private static byte[] Hex(string hex) => Convert.FromHexString(hex);

		[Fact]
		public void CrlEntryWithReasonCodeDecodesAndEncodesToTheSameDer()
		{
			// SEQUENCE { INTEGER 18, UTCTime 991119191500Z, SEQUENCE { SEQUENCE { OID 2.5.29.21, OCTET STRING { ENUMERATED 1 } } } }
			byte[] der = Hex("3020020112170D3939313131393139313530305A300C300A0603551D1504030A0101");

			var entry = new RevokedCertificate();
			Asn1Codec.Decode(entry, der);

			Assert.Equal(new byte[] { 0x12 }, entry.GetSerialNumber());
			Assert.Equal(new DateTime(1999, 11, 19, 19, 15, 0, DateTimeKind.Utc), entry.RevocationDate);
			Assert.Equal((ErrorCode)1, entry.GetReasonCode());
			Assert.Equal(der, Asn1Visitor.Write(entry));
			Assert.Equal(der, Asn1Visitor.Write(new RevokedCertificate(18, new DateTime(1999, 11, 19, 19, 15, 0, DateTimeKind.Utc), (ErrorCode)1)));
		}

		[Fact]
		public void SignerIdentifierTakesTheImplicitSubjectKeyIdentifierAndDropsAnUnknownChoice()
		{
			// subjectKeyIdentifier [0] IMPLICIT OCTET STRING
			byte[] der = Hex("8003010203");

			var node = new SubjectIdentifierNode();
			Asn1Codec.Decode(node, der);

			Assert.Equal(new byte[] { 1, 2, 3 }, node.ToIdentifier().SubjectKeyIdentifier.Data);
			Assert.Equal(der, Asn1Visitor.Write(node));

			var unknown = new SubjectIdentifierNode();
			Asn1Codec.Decode(unknown, Hex("8203010203"));
			Assert.Null(unknown.ToIdentifier());
		}
	}
}

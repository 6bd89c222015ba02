using System;
using System.Formats.Asn1;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// ASN.1 OBJECT IDENTIFIER node.
/// </summary>
internal class DerOid : IAsn1Node
{
	private ObjectIdentifier oid;

	/// <summary>
	/// oid stays unset until ReadValue fills it while decoding.
	/// </summary>
	public DerOid()
	{
	}

	public DerOid(string value)
	{
		oid = new ObjectIdentifier(value);
	}

	public DerOid(ObjectIdentifier value)
	{
		oid = value;
	}

	/// <summary>
	/// The identifier.
	/// </summary>
	public ObjectIdentifier Oid => oid;

	/// <summary>
	/// Decodes the contents octets of an object identifier.
	/// </summary>
	public static DerOid FromContents(byte[] content)
	{
		if (content == null)
			throw new ArgumentNullException("content");
		return new DerOid(new ObjectIdentifier(Decode(content, 0, content.Length)));
	}

	/// <summary>
	/// Returns the contents octets of a dotted object identifier; throws on a malformed one.
	/// </summary>
	public static byte[] EncodeContents(string value)
	{
		// The library's DER writer checks the dotted form; only its contents octets are kept
		// below.
		var writer = new AsnWriter(AsnEncodingRules.DER);
		try
		{
			writer.WriteObjectIdentifier(value);
		}
		catch (ArgumentException ex)
		{
			// Rethrown as CryptographicException so callers see one exception type for a malformed
			// identifier.
			throw new CryptographicException("Invalid object identifier '" + value + "'.", ex);
		}
		byte[] encoded = writer.Encode();
		// Reads the tag and length header back to find where the contents start; tag and length
		// are cut off.
		AsnDecoder.ReadEncodedValue(encoded, AsnEncodingRules.DER, out int contentOffset, out int contentLength, out _);
		byte[] content = new byte[contentLength];
		Array.Copy(encoded, contentOffset, content, 0, contentLength);
		return content;
	}

	private static string Decode(byte[] buffer, int offset, int count)
	{
		// AsnDecoder reads whole encoded values, so the bare contents are first wrapped with the
		// OBJECT IDENTIFIER tag and length.
		var visitor = new Asn1Visitor();
		visitor.WriteValue(Asn1Type.ObjectIdentifier, buffer, offset, count);
		try
		{
			return AsnDecoder.ReadObjectIdentifier(visitor.ToArray(), AsnEncodingRules.DER, out _);
		}
		catch (AsnContentException ex)
		{
			throw new CryptographicException("Invalid object identifier.", ex);
		}
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.ObjectIdentifier, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		// A primitive value has no children.
		return null;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
		oid = new ObjectIdentifier(Decode(buffer, offset, count));
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		// Re-encoded from the dotted value on every write.
		byte[] content = EncodeContents(oid.Value);
		visitor.WriteValue(Asn1Type.ObjectIdentifier, content, 0, content.Length);
	}
}

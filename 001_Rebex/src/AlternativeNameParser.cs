using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Reads the names of a subject (or issuer) alternative name extension: GeneralNames ::= SEQUENCE
/// OF GeneralName, each a context-tagged choice (RFC 5280 section 4.2.1.6).
/// </summary>
internal class AlternativeNameParser : IAsn1Node
{
	private const int IPAddressTag = 7;

	private readonly List<KeyValuePair<int, KeyBlob>> names = new List<KeyValuePair<int, KeyBlob>>();

	/// <summary>
	/// The names of a kind whose value is an IA5String (rfc822Name, dNSName, URI).
	/// </summary>
	public string[] GetNames(AlternativeNameKind kind)
	{
		var result = new List<string>();
		foreach (KeyValuePair<int, KeyBlob> name in names)
		{
			if (name.Key == (int)kind)
				result.Add(Encoding.ASCII.GetString(name.Value.Data));
		}
		return result.ToArray();
	}

	/// <summary>
	/// The iPAddress names: four octets for IPv4, sixteen for IPv6.
	/// </summary>
	public IPAddress[] GetIPAddresses()
	{
		var result = new List<IPAddress>();
		foreach (KeyValuePair<int, KeyBlob> name in names)
		{
			if (name.Key == IPAddressTag && (name.Value.Data.Length == 4 || name.Value.Data.Length == 16))
				result.Add(new IPAddress(name.Value.Data));
		}
		return result.ToArray();
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
	{
		Asn1Codec.CheckType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool constructed, int index)
	{
		// Only the primitive choices are kept; otherName, directoryName and the other structured
		// ones are skipped.
		int tag = (int)type & 0xFFFF;
		if (constructed || ((int)type & ~0xFFFF) != (int)Asn1Type.Context0)
			return null;
		var value = new ContextValue();
		names.Add(new KeyValuePair<int, KeyBlob>(tag, value));
		return value;
	}

	void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.End()
	{
	}

	void IAsn1Node.Accept(Asn1Visitor visitor)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// The contents of an implicitly tagged primitive value.
	/// </summary>
	private sealed class ContextValue : KeyBlob, IAsn1Node
	{
		void IAsn1Node.Begin(Asn1Type type, bool constructed, int length)
		{
		}
	}
}

using System.IO;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Writes <see cref="IAsn1Node"/> trees as DER (X.690): each node's Accept writes its value here.
/// </summary>
internal class Asn1Visitor
{
	private readonly MemoryStream output = new MemoryStream();

	/// <summary>
	/// Returns the DER encoding of a node.
	/// </summary>
	public static byte[] Write(IAsn1Node node)
	{
		var visitor = new Asn1Visitor();
		node.Accept(visitor);
		return visitor.output.ToArray();
	}

	public static byte[] Encode(IAsn1Node node) => Write(node);

	/// <summary>
	/// Returns what has been written.
	/// </summary>
	public byte[] ToArray() => output.ToArray();

	public void WriteSequence(params IAsn1Node[] children)
	{
		WriteConstructed(Asn1Type.Sequence, children);
	}

	public void WriteSet(params IAsn1Node[] children)
	{
		WriteConstructed(Asn1Type.Set, children);
	}

	public void WriteConstructed(Asn1Type type, params IAsn1Node[] children)
	{
		var content = new Asn1Visitor();
		foreach (IAsn1Node child in children)
			child.Accept(content);
		WriteHeader(type, true, (int)content.output.Length);
		content.output.WriteTo(output);
	}

	/// <summary>
	/// Writes a primitive value with the given contents.
	/// </summary>
	public void WriteValue(Asn1Type type, byte[] buffer, int offset, int count)
	{
		WriteHeader(type, false, count);
		output.Write(buffer, offset, count);
	}

	/// <summary>
	/// Writes a value that is already encoded (identifier, length and contents).
	/// </summary>
	public void WriteEncoded(byte[] buffer, int offset, int count)
	{
		output.Write(buffer, offset, count);
	}

	private void WriteHeader(Asn1Type type, bool constructed, int length)
	{
		int number = (int)type & 0xFFFF;
		int identifier = (((int)type >> 16) & 0xC0) | (constructed ? 0x20 : 0);
		if (number < 0x1F)
		{
			output.WriteByte((byte)(identifier | number));
		}
		else
		{
			output.WriteByte((byte)(identifier | 0x1F));
			int shift = 14;
			while (shift > 0 && (number >> shift) == 0)
				shift -= 7;
			for (; shift > 0; shift -= 7)
				output.WriteByte((byte)(0x80 | ((number >> shift) & 0x7F)));
			output.WriteByte((byte)(number & 0x7F));
		}

		if (length < 0x80)
		{
			output.WriteByte((byte)length);
			return;
		}
		int octets = length > 0xFFFFFF ? 4 : length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
		output.WriteByte((byte)(0x80 | octets));
		for (int i = octets - 1; i >= 0; i--)
			output.WriteByte((byte)(length >> (8 * i)));
	}
}

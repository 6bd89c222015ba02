/*
 * Base for SSH key exchange methods: a subclass's Negotiate produces the key deriver, exchange
 * hash and host key. It serializes hash input with the big-endian helpers and checks the server
 * signature through VerifyHostKey against the algorithm fixed at construction.
 */
using System;
using System.IO;
using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// Base class for key exchange methods.
/// </summary>
internal abstract class KeyExchange
{
	private readonly string hostKeyAlgorithm;

	public KeyExchange(string hostKeyAlgorithm)
	{
		this.hostKeyAlgorithm = hostKeyAlgorithm;
	}

	public abstract void Negotiate(SshContext context, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out KeyMaterialDeriver deriver, out byte[] exchangeHash, out SshPublicKey hostKey);

	protected static void WriteLengthPrefixed(Stream stream, byte[] data)
	{
		// Writes a four-byte big-endian length before the data, e.g. 5 bytes gives 00 00 00 05;
		// the reversal corrects little-endian host byte order.
		byte[] length = BitConverter.GetBytes(data.Length);
		if (BitConverter.IsLittleEndian)
			Array.Reverse(length, 0, length.Length);
		stream.Write(length, 0, length.Length);
		stream.Write(data, 0, data.Length);
	}

	protected static void WriteUInt32(Stream stream, int value)
	{
		byte[] bytes = BitConverter.GetBytes(value);
		if (BitConverter.IsLittleEndian)
			Array.Reverse(bytes, 0, bytes.Length);
		stream.Write(bytes, 0, bytes.Length);
	}

	/// <summary>
	/// A non-certificate key whose algorithm differs from the negotiated one throws here, while a
	/// bad signature is returned as an exception for the caller to throw; null means the signature
	/// checked out.
	/// </summary>
	protected SshException VerifyHostKey(byte[] hostKeyBlob, byte[] exchangeHash, byte[] signature, out SshPublicKey hostKey)
	{
		SshHostKeyAlgorithm algorithm = SshPublicKey.vjy(hostKeyAlgorithm);
		if (algorithm == SshHostKeyAlgorithm.Certificate)
		{
			Certificate certificate = new Certificate(hostKeyBlob);
			hostKey = new SshPublicKey(certificate);
		}
		else
		{
			hostKey = new SshPublicKey(hostKeyBlob);
			if (hostKey.KeyAlgorithm != algorithm)
				throw new SshException(SshErrorCode.lww, "Host key algorithm mismatch.");
		}

		if (hostKey.vkq(exchangeHash, signature, hostKeyAlgorithm))
			return null;
		return new SshException(SshErrorCode.lww, "Server signature is not valid.");
	}

	internal static byte[] ToPositiveMpint(byte[] value)
	{
		// A value whose top bit is set gets a leading zero byte so it reads as positive, e.g.
		// {0x80, 0x01} becomes {0x00, 0x80, 0x01}; an empty array fails on value[0].
		if (value[0] < 128)
			return value;
		byte[] result = new byte[value.Length + 1];
		value.CopyTo(result, 1);
		return result;
	}
}

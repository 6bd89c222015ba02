using System;
using System.Security.Cryptography;

/// <summary>
/// An SSH MAC algorithm (RFC 4253 6.4, RFC 6668): HMAC over the sequence number and the plain
/// packet.
/// </summary>
internal class MacAlgorithm
{
	private readonly string name;
	private readonly HashAlgorithmName hash;
	private readonly int keySize;
	private byte[] key;

	private MacAlgorithm(string name, HashAlgorithmName hash, int keySize)
	{
		this.name = name;
		this.hash = hash;
		this.keySize = keySize;
	}

	/// <summary>
	/// Returns null for a name that is not supported.
	/// </summary>
	public static MacAlgorithm Create(string name)
	{
		switch (name)
		{
			case "hmac-sha2-256": return new MacAlgorithm(name, HashAlgorithmName.SHA256, 32);
			case "hmac-sha2-512": return new MacAlgorithm(name, HashAlgorithmName.SHA512, 64);
			case "hmac-sha1": return new MacAlgorithm(name, HashAlgorithmName.SHA1, 20);
			default: return null;
		}
	}

	public string Name => name;

	// Key and MAC length in bytes.
	public int KeySize => keySize;

	public int HashSize => keySize;

	public byte[] Key
	{
		get { return key; }
		set { key = value; }
	}

	public byte[] ComputeHash(int sequenceNumber, byte[] buffer, int offset, int count)
	{
		using (IncrementalHash mac = IncrementalHash.CreateHMAC(hash, key))
		{
			byte[] seq = new byte[] { (byte)(sequenceNumber >> 24), (byte)(sequenceNumber >> 16), (byte)(sequenceNumber >> 8), (byte)sequenceNumber };
			mac.AppendData(seq);
			mac.AppendData(buffer, offset, count);
			return mac.GetHashAndReset();
		}
	}
}

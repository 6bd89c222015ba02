using System;
using System.Security.Cryptography;

/// <summary>
/// An SSH MAC algorithm (RFC 4253 6.4, RFC 6668, RFC 2104 HMAC-MD5): HMAC over the sequence number and the plain
/// packet.
/// </summary>
internal class MacAlgorithm
{
	private readonly string name;
	private readonly HashAlgorithmName hash;
	private readonly int keySize;
	private readonly int hashSize;
	private readonly bool encryptThenMac;
	private byte[] key;

	private MacAlgorithm(string name, HashAlgorithmName hash, int keySize, int hashSize, bool encryptThenMac)
	{
		this.name = name;
		this.hash = hash;
		this.keySize = keySize;
		this.hashSize = hashSize;
		this.encryptThenMac = encryptThenMac;
	}

	/// <summary>
	/// Returns null for a name that is not supported.
	/// </summary>
	public static MacAlgorithm Create(string name)
	{
		switch (name)
		{
			case "hmac-sha2-256": return new MacAlgorithm(name, HashAlgorithmName.SHA256, 32, 32, false);
			case "hmac-sha2-512": return new MacAlgorithm(name, HashAlgorithmName.SHA512, 64, 64, false);
			case "hmac-sha1": return new MacAlgorithm(name, HashAlgorithmName.SHA1, 20, 20, false);
			case "hmac-sha1-96": return new MacAlgorithm(name, HashAlgorithmName.SHA1, 20, 12, false);
			case "hmac-md5": return new MacAlgorithm(name, HashAlgorithmName.MD5, 16, 16, false);
			case "hmac-md5-96": return new MacAlgorithm(name, HashAlgorithmName.MD5, 16, 12, false);
			// OpenSSH's encrypt-then-MAC forms: the MAC covers the encrypted packet, whose length
			// field stays in clear.
			case "hmac-sha2-256-etm@openssh.com": return new MacAlgorithm(name, HashAlgorithmName.SHA256, 32, 32, true);
			case "hmac-sha2-512-etm@openssh.com": return new MacAlgorithm(name, HashAlgorithmName.SHA512, 64, 64, true);
			case "hmac-sha2-256-96-etm@openssh.com": return new MacAlgorithm(name, HashAlgorithmName.SHA256, 32, 12, true);
			case "hmac-sha2-512-96-etm@openssh.com": return new MacAlgorithm(name, HashAlgorithmName.SHA512, 64, 12, true);
			case "hmac-sha1-etm@openssh.com": return new MacAlgorithm(name, HashAlgorithmName.SHA1, 20, 20, true);
			default: return null;
		}
	}

	public string Name => name;

	// Key length in bytes.
	public int KeySize => keySize;

	// MAC length in bytes.
	public int HashSize => hashSize;

	public bool IsEncryptThenMac => encryptThenMac;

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
			byte[] result = mac.GetHashAndReset();
			if (result.Length != hashSize)
				Array.Resize(ref result, hashSize);
			return result;
		}
	}
}

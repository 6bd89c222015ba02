/*
 * Holds one pre-shared-key identity entry: a byte string of 1 to 65535 bytes and a 32-bit ticket
 * age. Read parses the entry from a BigEndianReader and WriteTo writes back the same layout: a
 * 2-byte length, the identity bytes, then the 4-byte age. A default-constructed value is not
 * initialized, and GetSerializedLength and WriteTo throw on it.
 */
using System;

internal struct PskIdentity : IEquatable<PskIdentity>
{
	[Sensitive]
	private bool isInitialized;
	[Sensitive]
	private Segment<byte> identity;
	[Sensitive]
	private uint obfuscatedTicketAge;

	public PskIdentity(Segment<byte> identity, uint obfuscatedTicketAge) : this()
	{
		// The length has to fit the 2-byte prefix that WriteTo emits, and zero is refused, so Read
		// also throws when it finds an empty identity.
		if (identity.IsNull || identity.Count > UInt16.MaxValue || identity.Count < 1) throw new ArgumentException("identity");

		this.identity = identity;
		this.obfuscatedTicketAge = obfuscatedTicketAge;
		this.isInitialized = true;
	}

	public bool IsInitialized { get { return isInitialized; } }
	public Segment<byte> Identity { get { return identity; } }
	public uint ObfuscatedTicketAge { get { return obfuscatedTicketAge; } }

	public int GetSerializedLength()
	{
		EnsureInitialized();
		// The size is the 2-byte prefix, the identity bytes and the 4-byte age, so a 10-byte
		// identity gives 16.
		return 2 + identity.Count + 4;
	}

	public static PskIdentity Read(BigEndianReader reader)
	{
		if (reader == null) throw new ArgumentNullException("bigEndianDataReader");

		// The fields are read in wire order: length, identity, age.
		UInt16 identityLength = reader.ReadUInt16();
		Segment<byte> identity = reader.ReadBytes(identityLength);
		var obfuscatedTicketAge = reader.ReadUInt32();

		return new PskIdentity(identity, obfuscatedTicketAge);
	}

	public void WriteTo(BigEndianWriter writer)
	{
		if (writer == null) throw new ArgumentNullException("stream");

		EnsureInitialized();
		// This cast cannot truncate, because the constructor caps Count at 65535.
		writer.WriteUInt16((ushort)this.identity.Count);
		PacketWriteExtensions.WriteSegments(writer, identity);
		writer.WriteUInt32(obfuscatedTicketAge);
	}

	private void EnsureInitialized()
	{
		if (!IsInitialized) ThrowHelper.ThrowNotInitialized<PskIdentity>();
	}

	public bool Equals(PskIdentity other)
	{
		// isInitialized is not compared, so equality depends only on identity and age.
		return Identity.Equals(other.Identity) && ObfuscatedTicketAge == other.ObfuscatedTicketAge;
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is PskIdentity && Equals((PskIdentity)obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			// Unchecked lets the multiply by 397 wrap on overflow instead of throwing.
			return (this.Identity.GetHashCode() * 397) ^ (int)this.ObfuscatedTicketAge;
		}
	}
}

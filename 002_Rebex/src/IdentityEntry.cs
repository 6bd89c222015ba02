/*
 * Holds one identity entry: a byte identity of 1 to 65535 bytes plus a 32-bit age value, with a
 * flag that tells a constructed entry from a default one. ReadFrom and WriteTo share one layout: a
 * 16-bit length, the identity bytes, then the 32-bit age. GetSize reports the length of that
 * layout.
 */
using System;

internal struct IdentityEntry : IEquatable<IdentityEntry>
{
    [Persisted]
    private bool isIdentitySet;

    [Persisted]
    private DataBuffer<byte> identity;

    [Persisted]
    private uint obfuscatedAge;

    public IdentityEntry(DataBuffer<byte> identity, uint obfuscatedAge)
    {
        this = default;

        // The 1 to 65535 range keeps the ushort cast in WriteTo exact. ReadFrom can read a zero
        // length, and that case ends here as an ArgumentException.
        if (identity.IsNull || identity.Count > ushort.MaxValue || identity.Count < 1)
            throw new ArgumentException("identity");

        this.identity = identity;
        this.obfuscatedAge = obfuscatedAge;
        this.isIdentitySet = true;
    }

    public bool IsIdentitySet => isIdentitySet;

    public DataBuffer<byte> Identity => identity;

    public uint ObfuscatedAge => obfuscatedAge;

    public bool Equals(IdentityEntry other)
    {
        if (!Identity.Equals(other.Identity))
            return false;

        return ObfuscatedAge == other.ObfuscatedAge;
    }

    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
            return false;

        return obj is IdentityEntry && Equals((IdentityEntry)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return (Identity.GetHashCode() * 397) ^ (int)ObfuscatedAge;
        }
    }

    public int GetSize()
    {
        EnsureValid();

        // The size is 2 length bytes plus the identity bytes plus 4 age bytes, so a 32-byte
        // identity gives 38.
        return 2 + identity.Count + 4;
    }

    public static IdentityEntry ReadFrom(IBufferedReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException("bigEndianDataReader");

        var length = reader.ReadUInt16();
        var identity = reader.ReadBytes(length);
        var obfuscatedAge = reader.ReadUInt32();

        return new IdentityEntry(identity, obfuscatedAge);
    }

    public void WriteTo(PacketWriter writer)
    {
        if (writer == null)
            throw new ArgumentNullException("stream");

        // A default entry has no identity, so writing it throws instead of emitting an empty
        // length prefix.
        EnsureValid();

        writer.WriteUInt16((ushort)identity.Count);
        PacketWriterExtensions.WriteBuffer(writer, identity);
        writer.WriteUInt32(obfuscatedAge);
    }

    private void EnsureValid()
    {
        if (!IsIdentitySet)
            ExceptionHelper.ThrowInvalidState<IdentityEntry>();
    }
}

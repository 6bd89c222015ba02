/*
 * Converts the TLS 1.3 early_data extension between a typed value with an optional maximum early
 * data size and the generic Extension form. FromExtension decodes Extension.Data and is handed to
 * Extension.Create through Deserializer. ToExtension builds a TypedExtension that holds this value
 * and writes its bytes on demand. A null size encodes as an empty body, and a present size as a
 * four-byte value. A default instance is not present and cannot be converted.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <remarks>
/// For details about "Early Data Indication" extension itself, see "4.2.10. Early Data Indication" in RFC 8446.
/// </remarks>
internal readonly struct EarlyDataIndication : IEquatable<EarlyDataIndication>
{
    [Sensitive] private static Func<Extension, EarlyDataIndication> deserializer = FromExtension;

    /// <summary>
    /// Set by every constructor call, so it tells a default instance apart from one built with a
    /// null size.
    /// </summary>
    [Sensitive] private readonly bool earlyDataMaxSizeStored;
    [Sensitive] private readonly uint? earlyDataMaxSize;

    /// <summary>Initializes a new instance of <see cref="EarlyDataIndication"/>.</summary>
    public EarlyDataIndication(uint? earlyDataMaxSize)
    {
        earlyDataMaxSizeStored = true;
        this.earlyDataMaxSize = earlyDataMaxSize;
    }

    public bool IsPresent => earlyDataMaxSizeStored;

    public uint? MaxEarlyDataSize => earlyDataMaxSize;

    public static Func<Extension, EarlyDataIndication> Deserializer => deserializer;

    public bool Equals(EarlyDataIndication other) => earlyDataMaxSizeStored == other.earlyDataMaxSizeStored && earlyDataMaxSize == other.earlyDataMaxSize;

    public override bool Equals(object obj) => obj is EarlyDataIndication other && Equals(other);

    public override int GetHashCode() => earlyDataMaxSizeStored.GetHashCode() * 397 ^ MaxEarlyDataSize.GetHashCode();

    public static implicit operator Extension(EarlyDataIndication earlyDataIndication) => earlyDataIndication.ToExtension();

    public static explicit operator EarlyDataIndication(Extension extension) => FromExtension(extension);

    private static EarlyDataIndication FromExtension(Extension extension)
    {
        if (extension.Type != ExtensionType.EarlyData) throw new InvalidCastException();

        uint? tempEarlyDataMaxSize;
        var reader = ReaderFactory.Instance.CreateReader(extension.Data);
        try
        {
            // An empty extension carries no maximum early data size.
            if (reader.ReadUInt16() != 0)
            {
                // A non-zero length means a four-byte size follows; any other extra bytes fail the
                // AllRead check below.
                tempEarlyDataMaxSize = reader.ReadUInt32();
            }
            else
            {
                tempEarlyDataMaxSize = null;
            }

            if (!ListReader.AllRead(reader)) throw new DecodeException("Invalid raw (byte[]) data for extension.");
        }
        finally
        {
            reader?.Dispose();
        }

        return new EarlyDataIndication(tempEarlyDataMaxSize);
    }

    public Extension ToExtension()
    {
        if (!earlyDataMaxSizeStored) ThrowHelper.ThrowUninitialized<EarlyDataIndication>();

        var maxSize = MaxEarlyDataSize;
        // Example: a size of 16384 gives 4 here, writes 0x0004 and then the size, and GetLength
        // returns 8. A null size gives 0, writes only 0x0000, and GetLength returns 4.
        ushort extensionDataLength = (ushort)(maxSize.HasValue ? sizeof(uint) : 0); // uint size or emptiness

        void WriteData(BigEndianWriter streamToWrite)
        {
            streamToWrite.WriteUInt16(extensionDataLength);

            if (maxSize.HasValue)
            {
                streamToWrite.WriteUInt32(maxSize.Value);
            }
        }

        return new TypedExtension<EarlyDataIndication>(ExtensionType.EarlyData, this, WriteData, extensionDataLength);
    }
}

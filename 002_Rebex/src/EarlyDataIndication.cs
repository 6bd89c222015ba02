/*
 * Models the early data extension, which carries either nothing or a 32-bit maximum early data
 * size. ParseData reads a two-byte length and, if it is non-zero, a uint32. ToExtension writes the
 * same layout through a delegate wrapped in a TypedExtension. IsPresent is false only for a
 * default instance, because every constructed instance counts as present, with or without a size.
 */
using System;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// <see href="https://tools.ietf.org/html/rfc8446#section-4.2.10">RFC 8446, Section 4.2.10.</see>
/// </summary>
internal struct EarlyDataIndication : IEquatable<EarlyDataIndication>
{
    public bool IsPresent => m_isPresentInExtensions;

    public uint? MaxEarlyDataSize => m_maxEarlyDataSize;

    [Persisted]
    private bool m_isPresentInExtensions;

    [Persisted]
    private uint? m_maxEarlyDataSize;

    public static Func<Extension, EarlyDataIndication> Deserializer => s_earlyDataExtensionCaster;

    public static explicit operator EarlyDataIndication(Extension extension)
    {
        return ParseData(extension);
    }

    public static implicit operator Extension(EarlyDataIndication earlyDataIndication)
    {
        return earlyDataIndication.ToExtension();
    }

    public EarlyDataIndication(uint? maxEarlyDataSize) : this()
    {
        m_isPresentInExtensions = true;
        m_maxEarlyDataSize = maxEarlyDataSize;
    }

    private static EarlyDataIndication ParseData(Extension extension)
    {
        if (extension.Type != ExtensionType.EarlyData) { throw new InvalidCastException(); }
        using (IBufferedReader packetStream = ReaderPool.Shared.Encode(extension.ExtensionData))
        {
            // For the length prefix only zero versus non-zero matters. 00 00 gives a null size,
            // while 00 04 00 00 04 00 gives 1024. A trailing byte after either form fails the end
            // check.
            uint? maxEarlyDataSize = packetStream.ReadUInt16() != 0 ? (uint?)packetStream.ReadUInt32() : null;

            if (!ReaderExtensions.IsAtEnd(packetStream)) { throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension."); }

            return new EarlyDataIndication(maxEarlyDataSize);
        }
    }

    public Extension ToExtension()
    {
        if (!m_isPresentInExtensions)
            ExceptionHelper.ThrowInvalidState<EarlyDataIndication>();

        uint? maxSize = MaxEarlyDataSize;
        // A null size writes only the 00 00 prefix, two bytes in all. A set size writes 00 04
        // followed by four bytes.
        ushort length = maxSize.HasValue ? (ushort)4 : (ushort)0;

        Action<PacketWriter> extensionWritingDelegate = writer =>
        {
            writer.WriteUInt16(length);
            if (maxSize.HasValue) writer.WriteUInt32(maxSize.Value);
        };

        return new TypedExtension<EarlyDataIndication>(ExtensionType.EarlyData, this, extensionWritingDelegate, length);
    }

    #region Boilerplate routines
    public bool Equals(EarlyDataIndication other)
    {
        // This is a lifted nullable comparison, so two null sizes are equal but null and 0 are
        // not.
        return this.m_isPresentInExtensions == other.m_isPresentInExtensions && this.m_maxEarlyDataSize == other.m_maxEarlyDataSize;
    }

    public override bool Equals(object obj)
    {
        return !(obj is null) && obj is EarlyDataIndication && Equals((EarlyDataIndication)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return (this.m_isPresentInExtensions.GetHashCode() * 397) ^ this.m_maxEarlyDataSize.GetHashCode();
        }
    }

    [Persisted]
    private static Func<Extension, EarlyDataIndication> s_earlyDataExtensionCaster = ParseData;
    #endregion
}

/*
 * Represents the cookie extension as a struct that holds one non-empty byte buffer and a flag
 * telling whether it was set. ParseData turns a generic Extension of type Cookie into this struct
 * and is exposed through Deserializer and the explicit cast. ToExtension goes the other way by
 * capturing the cookie in a writer delegate wrapped in a TypedExtension. A default instance has
 * the flag unset and is rejected by ToExtension.
 */
using System;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// <see href="https://tools.ietf.org/html/rfc8446#section-4.2.2">RFC 8446, Section 4.2.2.</see>
/// </summary>
internal struct CookieExtension : IEquatable<CookieExtension>
{
    public bool IsInitialized => m_isValueSet;

    public DataBuffer<byte> CookieData => m_cookieValue;

    [Persisted]
    private bool m_isValueSet;

    [Persisted]
    private DataBuffer<byte> m_cookieValue;

    public static Func<Extension, CookieExtension> Deserializer
    {
        get { return s_cookieCaster; }
    }

    public static explicit operator CookieExtension(Extension extension)
    {
        return ParseData(extension);
    }

    public static implicit operator Extension(CookieExtension cookieExtension)
    {
        return cookieExtension.ToExtension();
    }

    /// <summary>
    /// The chained this() zeroes both fields first. An empty buffer is refused, so any instance
    /// with m_isValueSet true holds at least one byte.
    /// </summary>
    public CookieExtension(DataBuffer<byte> value) : this()
    {
        if (value.IsEmpty)
            throw new ArgumentNullException(nameof(value));

        m_cookieValue = value;
        m_isValueSet = true;
    }

    private static CookieExtension ParseData(Extension extension)
    {
        if (extension.Type != ExtensionType.Cookie)
            throw new InvalidCastException();

        using (IBufferedReader packetStream = ReaderPool.Shared.Encode(extension.ExtensionData))
        {
            // check length
            ushort extensionLength = packetStream.ReadUInt16();
            // The outer length must be at least 4 and is not used otherwise. The end-of-data check
            // below makes the inner length account for every remaining byte, so 00 05 00 03 AA BB
            // CC yields a three-byte cookie.
            if (extensionLength < 4)
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            ushort remainingLength = packetStream.ReadUInt16();
            if (remainingLength == 0)
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            // parse data
            DataBuffer<byte> cookieValue = packetStream.ReadBytes(remainingLength);

            // check that the packet ends
            if (!ReaderExtensions.IsAtEnd(packetStream))
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            return new CookieExtension(cookieValue);
        }
    }

    public Extension ToExtension()
    {
        if (!m_isValueSet)
            ExceptionHelper.ThrowInvalidState<CookieExtension>();

        DataBuffer<byte> cookieValue = CookieData;
        // The prefix counts the two-byte inner length plus the cookie. A three-byte cookie gives
        // 5: the delegate writes 00 05, then 00 03, then the bytes, and the base reports a total
        // length of 4 + 5 = 9.
        ushort length = (ushort)(cookieValue.Length + 2);

        // The delegate captures these local copies, so every later write reproduces the cookie as
        // it was when ToExtension ran.
        Action<PacketWriter> extensionWritingDelegate = writer =>
        {
            int cookieLength = cookieValue.Length;
            writer.WriteUInt16(length);
            writer.WriteUInt16((ushort)cookieLength);
            PacketWriterExtensions.WriteBuffer(writer, cookieValue);
        };

        return new TypedExtension<CookieExtension>(ExtensionType.Cookie, this, extensionWritingDelegate, length);
    }

    #region Boilerplate routines
    public bool Equals(CookieExtension other)
    {
        return m_isValueSet == other.m_isValueSet && m_cookieValue.Equals(other.m_cookieValue);
    }

    public override bool Equals(object obj)
    {
        return !(obj is null) && obj is CookieExtension && Equals((CookieExtension)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return (m_isValueSet.GetHashCode() * 397) ^ m_cookieValue.GetHashCode();
        }
    }

    /// <summary>
    /// Deserializer hands out this delegate, and Extension.Create passes it to TypedExtension so
    /// that Cookie extensions are parsed lazily.
    /// </summary>
    [Persisted]
    private static Func<Extension, CookieExtension> s_cookieCaster = ParseData;
    #endregion
}

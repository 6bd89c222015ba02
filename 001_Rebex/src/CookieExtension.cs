/*
 * Converts the TLS 1.3 cookie extension between a typed value holding a non-empty byte segment and
 * the generic Extension form. FromExtension parses Extension.Data and reaches Extension.Create
 * through Deserializer. ToExtension goes the other way: it returns a TypedExtension that keeps
 * this value and writes the bytes lazily through a local writer. A default instance has no cookie,
 * so HasCookie reads false and ToExtension throws.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <remarks>
/// For details about "Cookie" extension itself, see "4.2.2. Cookie" in RFC 8446.
/// </remarks>
internal readonly struct CookieExtension : IEquatable<CookieExtension>
{
    /// <summary>
    /// Exposed through Deserializer; Extension.Create passes it to TypedExtension as the parser for
    /// cookie extensions.
    /// </summary>
    [Sensitive] private static Func<Extension, CookieExtension> deserializer = FromExtension;

    /// <summary>
    /// False only in a default instance, because the constructor always sets it; ToExtension
    /// refuses to run in that case.
    /// </summary>
    [Sensitive] private readonly bool cookieStored;
    [Sensitive] private readonly Segment<byte> cookie;

    /// <summary>Initializes a new instance of the <see cref="CookieExtension"/> structure.</summary>
    /// <param name="cookie">The application-specific cookie to be stored in the extension.</param>
    public CookieExtension(Segment<byte> cookie)
    {
        if (cookie.IsEmpty) throw new ArgumentNullException("value");

        this.cookie = cookie;
        cookieStored = true;
    }

    public bool HasCookie => cookieStored;

    public Segment<byte> CookieData => cookie;

    public static Func<Extension, CookieExtension> Deserializer => deserializer;

    public static implicit operator Extension(CookieExtension cookieExtension) => cookieExtension.ToExtension();

    public static explicit operator CookieExtension(Extension extension) => FromExtension(extension);

    private static CookieExtension FromExtension(Extension extension)
    {
        if (extension.Type != ExtensionType.Cookie) throw new InvalidCastException();

        Segment<byte> cookie;
        var reader = ReaderFactory.Instance.CreateReader(extension.Data);
        try
        {
            // The leading length field must be at least 4, otherwise decoding fails.
            if (reader.ReadUInt16() < 4) throw new DecodeException("Invalid raw (byte[]) data for extension.");

            ushort cookieLength = reader.ReadUInt16();
            if (cookieLength < 1) throw new DecodeException("Invalid raw (byte[]) data for extension.");

            cookie = reader.ReadBytes(cookieLength);

            // Any trailing bytes after the cookie make the data invalid.
            if (!ListReader.AllRead(reader)) throw new DecodeException("Invalid raw (byte[]) data for extension.");
        }
        finally
        {
            reader?.Dispose();
        }

        return new CookieExtension(cookie);
    }

    public Extension ToExtension()
    {
        if (!cookieStored) ThrowHelper.ThrowUninitialized<CookieExtension>();

        var cookieData = CookieData;
        // Example: a 10-byte cookie gives 12 here. The writer emits 12, then 10, then the 10
        // bytes, and the base constructor adds 4 for type and length, so GetLength returns 16.
        ushort extensionDataLength = (ushort)(cookieData.Length + 2); // cookieLength + cookie bytes;

        void WriteData(BigEndianWriter streamToWrite)
        {
            streamToWrite.WriteUInt16(extensionDataLength);
            streamToWrite.WriteUInt16((ushort)cookieData.Length);
            PacketWriteExtensions.WriteSegments(streamToWrite, cookieData);
        }

        return new TypedExtension<CookieExtension>(ExtensionType.Cookie, this, WriteData, extensionDataLength);
    }

    public bool Equals(CookieExtension other) => cookieStored == other.cookieStored && cookie.Equals(other.cookie);

    public override bool Equals(object obj) => obj is CookieExtension other && Equals(other);

    public override int GetHashCode() => cookieStored.GetHashCode() * 397 ^ cookie.GetHashCode();
}

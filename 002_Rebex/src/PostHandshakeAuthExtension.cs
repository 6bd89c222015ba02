using System;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents the post-handshake authentication extension, through which the client and server indicate support for post-handshake authentication.
/// </summary>
internal struct PostHandshakeAuthExtension : IEquatable<PostHandshakeAuthExtension>
{
    /// <summary>
    /// The factory is created once per type and lets generic extension code build this struct from
    /// a raw Extension.
    /// </summary>
    [Persisted]
    private static Func<Extension, PostHandshakeAuthExtension> s_factory = FromRaw;

    public static Func<Extension, PostHandshakeAuthExtension> Factory => s_factory;

    /// <summary>
    /// Determines if two specified <see cref="PostHandshakeAuthExtension"/> instances are equal.
    /// </summary>
    /// <param name="other">Other instance to compare with <c>this</c> instance.</param>
    /// <returns><c>true</c> if <paramref name="other"/> and <c>this</c> are equal.</returns>
    public bool Equals(PostHandshakeAuthExtension other)
    {
        // The extension carries no data, so all instances are equal. The hash code is the type's
        // hash so that it stays consistent with this.
        return true;
    }

    /// <summary>
    /// Determines if two specified <see cref="PostHandshakeAuthExtension"/> instances are equal.
    /// </summary>
    /// <param name="obj">Other instance to compare with <c>this</c> instance.</param>
    /// <returns><c>true</c> if <paramref name="obj"/> and <c>this</c> are equal.</returns>
    public override bool Equals(object obj)
    {
        return (obj is PostHandshakeAuthExtension other) && this.Equals(other);
    }

    /// <summary>
    /// Returns a hash that can be used in hash-based data structures.
    /// </summary>
    /// <returns>A hash code for this instance.</returns>
    public override int GetHashCode()
    {
        return this.GetType().GetHashCode();
    }

    /// <summary>
    /// Constructs an <see cref="Extension"/> from an instance of <see cref="PostHandshakeAuthExtension"/> .
    /// </summary>
    /// <param name="postHandshakeAuthExtension">The instance of <see cref="PostHandshakeAuthExtension"/> from which to construct the <c>Extension</c>.</param>
    /// <returns>The constructed instance of <c>Extension</c>.</returns>
    public static implicit operator Extension(PostHandshakeAuthExtension postHandshakeAuthExtension) => postHandshakeAuthExtension.ToTlsExtension();

    /// <summary>
    /// Constructs a <see cref="PostHandshakeAuthExtension"/>  from an <see cref="Extension"/>.
    /// </summary>
    /// <param name="extension">The extension from which to construct the <c>PostHandshakeAuthExtension</c>.</param>
    /// <returns>The constructed instance of <c>PostHandshakeAuthExtension</c>.</returns>
    public static implicit operator PostHandshakeAuthExtension(Extension extension) => FromRaw(extension);

    private static PostHandshakeAuthExtension FromRaw(Extension extension)
    {
        if (extension.Type != ExtensionType.PostHandshakeAuth)
            throw new InvalidCastException();

        var dataReader = ReaderPool.Shared.Encode(extension.ExtensionData);
        try
        {
            // The body must be exactly an empty length prefix: a zero length with nothing after
            // it.
            if (dataReader.ReadUInt16() != 0 || !ReaderExtensions.IsAtEnd(dataReader))
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
        }
        finally
        {
            dataReader?.Dispose();
        }

        return new PostHandshakeAuthExtension();
    }

    /// <summary>
    /// Writes only the zero-length prefix, which is the exact form that FromRaw accepts.
    /// </summary>
    public Extension ToTlsExtension()
    {
        const ushort extensionSize = 0;

        void WriteExtension(PacketWriter writer)
        {
            writer.WriteUInt16(extensionSize);
        }

        return new TypedExtension<PostHandshakeAuthExtension>(ExtensionType.PostHandshakeAuth, this, WriteExtension, extensionSize);
    }
}

/*
 * Adds a typed value to an Extension through a function that GetValue calls with the extension
 * itself. The byte-based constructor wraps a parser that reads the stored bytes. The two
 * delegate-based constructors already hold the value and return it from a constant function, so no
 * parsing happens for them.
 */
using System;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// An extension that provides its typed value.
/// </summary>
/// <typeparam name="TTypedExtension"></typeparam>
internal class TypedExtension<TTypedExtension> : Extension where TTypedExtension : struct
{
    private readonly Func<Extension, TTypedExtension> m_deserializeTypedExtension;

    /// <summary>
    /// Creates an extension from its data; the typed value is parsed lazily and memoized.
    /// </summary>
    public TypedExtension(ExtensionType extensionType, DataBuffer<byte> extensionData,
        AlertDescription2 handshakeMessageType, Func<Extension, TTypedExtension> deserializeTypedExtension) : base(
        extensionType, extensionData, handshakeMessageType)
    {
        if (deserializeTypedExtension == null)
            throw new ArgumentNullException(nameof(deserializeTypedExtension));

        m_deserializeTypedExtension = Rebex.Utils.Functional.FuncUtils.Memoize<TTypedExtension, Extension>(deserializeTypedExtension);
    }

    /// <summary>
    /// The typed structs' ToExtension methods use this constructor. The captured struct value is
    /// returned as is, whatever the delegate writes.
    /// </summary>
    public TypedExtension(ExtensionType extensionType, TTypedExtension extension,
        Action<PacketWriter> writeDataWithoutTypeFunc,
        AlertDescription2 handshakeMessageType,
        ushort length) : base(extensionType, writeDataWithoutTypeFunc,
        handshakeMessageType, length) => m_deserializeTypedExtension = (Extension _) => extension;

    public TypedExtension(ExtensionType extensionType, TTypedExtension extension,
        Action<PacketWriter> writeDataWithoutTypeFunc,
        ushort length) : base(extensionType,
        writeDataWithoutTypeFunc,
        length) => m_deserializeTypedExtension = (Extension _) => extension;

    /// <summary>
    /// For parsed extensions the argument gives the parser access to ExtensionData, while the
    /// constant functions ignore it.
    /// </summary>
    public TTypedExtension GetValue() => m_deserializeTypedExtension(this);
}

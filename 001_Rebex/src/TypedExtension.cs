using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Utils.Functional;

/// <summary>
/// Specifies the storage format for TLS Extension contents, including raw <see cref="Extension.Data"/> and 
/// strongly typed <see cref="GetValue"/>.
/// </summary>
/// <typeparam name="TExtension">
/// An appropriate data type defined for a given <see cref="Extension"/>.
/// </typeparam>
internal class TypedExtension<TExtension> : Extension where TExtension : struct
{
    /// <summary>
    /// For parsed extensions this is a memoized parser; for built ones it returns the stored value.
    /// </summary>
    private readonly Func<Extension, TExtension> getDeserializedExtension;

    /// <summary>Initializes a new instance of <see cref="TypedExtension{TExtension}"/>.</summary>
    /// <param name="extensionType">
    /// The <see cref="ExtensionType"/> used to distinguish this <see cref="Extension"/> and to allow for its
    /// correct deserialization.
    /// </param>
    /// <param name="extensionData">
    /// The raw data to be stored within <see cref="Extension"/>.
    /// </param>
    /// <param name="handshakeMessageType">
    /// Context for "KeyShare" extension.
    /// </param>
    /// <param name="deserializeTypedExtension">
    /// A function to deserialize a previously stored <see cref="Extension"/> into respective <typeparamref name="TExtension"/>.
    /// </param>
    public TypedExtension(ExtensionType extensionType, Segment<byte> extensionData, HandshakeType handshakeMessageType, Func<Extension, TExtension> deserializeTypedExtension)
        : base(extensionType, extensionData, handshakeMessageType)
    {
        if (deserializeTypedExtension == null) throw new ArgumentNullException(nameof(deserializeTypedExtension));

        // Memoized so the raw bytes are parsed at most once; parse errors surface on the first
        // GetValue.
        getDeserializedExtension = FuncUtils.Memoize<TExtension, Extension>(deserializeTypedExtension);
    }

    /// <summary>Initializes a new instance of <see cref="TypedExtension{TExtension}"/> class.</summary>
    /// <param name="extensionType">
    /// The <see cref="ExtensionType"/> used to distinguish this <see cref="Extension"/> and to allow for its correct
    /// deserialization.
    /// </param>
    /// <param name="extensionValue">The strongly typed value to store within <see cref="TypedExtension{TExtension}"/>.</param>
    /// <param name="writeDataWithoutTypeAction">Serialization function.</param>
    /// <param name="handshakeMessageType">
    /// Context for "KeyShare" extension.
    /// </param>
    /// <param name="extensionLength">
    /// The length of <see cref="Extension"/> as a value so that is doesn't have to be evaluated by executing
    /// <paramref name="writeDataWithoutTypeAction"/> each time.
    /// </param>
    public TypedExtension(ExtensionType extensionType, TExtension extensionValue, Action<BigEndianWriter> writeDataWithoutTypeAction, HandshakeType handshakeMessageType, ushort extensionLength)
        : base(extensionType, writeDataWithoutTypeAction, handshakeMessageType, extensionLength) => getDeserializedExtension = _ => extensionValue;

    /// <summary>Initializes a new instance of <see cref="TypedExtension{TExtension}"/> class.</summary>
    /// <param name="extensionType">
    /// The <see cref="ExtensionType"/> used to distinguish this <see cref="Extension"/> and to allow for its correct
    /// deserialization.
    /// </param>
    /// <param name="extensionValue">The strongly typed value to store within <see cref="TypedExtension{TExtension}"/>.</param>
    /// <param name="writeDataWithoutTypeAction">Serialization function.</param>
    /// <param name="extensionLength">
    /// The length of <see cref="Extension"/> as a value so that is doesn't have to be evaluated by executing
    /// <paramref name="writeDataWithoutTypeAction"/> each time.
    /// </param>
    public TypedExtension(ExtensionType extensionType, TExtension extensionValue, Action<BigEndianWriter> writeDataWithoutTypeAction, ushort extensionLength)
        : base(extensionType, writeDataWithoutTypeAction, extensionLength) => getDeserializedExtension = _ => extensionValue;

    /// <summary>
    /// Passes this extension to the function; the built-value form ignores the argument.
    /// </summary>
    public TExtension GetValue() => getDeserializedExtension(this);
}

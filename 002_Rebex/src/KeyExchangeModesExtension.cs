/*
 * Wraps the list of PSK key exchange modes carried in a PskKeyExchangeModes extension and converts
 * between that list and the generic Extension. Parsing goes through either the implicit conversion
 * or the ExtensionConverter delegate, and both end in the same private method. That method decodes
 * a 16-bit outer length, a one-byte count, and one byte per mode. ToExtension writes the same
 * layout back through a writer callback. SupportsPskKe and SupportsPskDheKe only test whether a
 * given FlagKind value is in the list.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct KeyExchangeModesExtension : IEquatable<KeyExchangeModesExtension>
{
    [Persisted]
    private bool isMarkup;

    [Persisted]
    private DataBuffer<FlagKind> supportedGroup;

    [Persisted]
    private static Func<Extension, KeyExchangeModesExtension> converter = extensionToKeyShareHelloRetryRequest;

    public KeyExchangeModesExtension(DataBuffer<FlagKind> supportedGroup)
    {
        // Only a null buffer is rejected, so an empty list still makes a valid instance.
        if (supportedGroup.IsNull)
            throw new ArgumentException("keModes");

        this.supportedGroup = supportedGroup;
        this.isMarkup = true;
    }

    public DataBuffer<FlagKind> KeyExchangeModes => supportedGroup;

    public bool IsValid => isMarkup;

    public static Func<Extension, KeyExchangeModesExtension> ExtensionConverter => converter;

    private bool ContainsMode(FlagKind mode)
    {
        return supportedGroup.Any(g => g.Equals(mode));
    }

    public bool SupportsPskKe()
    {
        return ContainsMode(FlagKind.Disabled);
    }

    public bool SupportsPskDheKe()
    {
        return ContainsMode(FlagKind.Enabled);
    }

    #region Converter

    public static implicit operator KeyExchangeModesExtension(Extension extension)
    {
        return extensionToKeyShareHelloRetryRequest(extension);
    }

    private static KeyExchangeModesExtension extensionToKeyShareHelloRetryRequest(Extension extension)
    {
        // Any other extension type fails with an InvalidCastException before any data is read.
        if (extension.Type != ExtensionType.PskKeyExchangeModes)
            throw new InvalidCastException();

        FlagKind[] supported_groups;
        var data = extension.ExtensionData;
        using (var new_reader = ReaderPool.Shared.Encode(data))
        {
            // The outer 16-bit length is only checked to be nonzero; the bound that actually holds
            // is the IsAtEnd check after the items.
            if (new_reader.ReadUInt16() < 1)
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            // Each mode is one byte, so this byte is both the byte length of the list and its item
            // count.
            var length = new_reader.ReadByte();
            supported_groups = ReaderExtensions.ReadArray<FlagKind>(new_reader, ReadItem, length);

            if (!ReaderExtensions.IsAtEnd(new_reader))
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
        }

        return new KeyExchangeModesExtension((DataBuffer<FlagKind>)supported_groups);
    }

    private static FlagKind ReadItem(IBufferedReader reader)
    {
        var value = reader.ReadByte();
        // Each byte must be a known PSK key exchange mode; otherwise decoding fails instead of
        // keeping an unknown value.
        if (!TlsValueHelpers.IsValidPskKeyExchangeMode((FlagKind)value))
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

        return (FlagKind)value;
    }

    public static implicit operator Extension(KeyExchangeModesExtension keyShareHelloRetryRequest)
    {
        return keyShareHelloRetryRequest.ToExtension();
    }

    public Extension ToExtension()
    {
        if (!IsValid)
            ExceptionHelper.ThrowInvalidState<KeyExchangeModesExtension>();

        var supported_groups = supportedGroup;
        var supported_groups_count = supported_groups.Count;
        // The outer length is the count byte plus one byte per mode. For example, two modes give
        // an outer length of 3, then a count of 2, then 2 mode bytes, for 5 bytes in all.
        var supported_groups_byte_count = (ushort)(supported_groups_count + 1);

        return new TypedExtension<KeyExchangeModesExtension>(ExtensionType.PskKeyExchangeModes,
                             this,
                             writer =>
                             {
                                 // length
                                 writer.WriteUInt16(supported_groups_byte_count);

                                 writer.WriteByte((byte)supported_groups_count);

                                 supported_groups.ForEach(supported_group => writer.WriteByte((byte)supported_group));
                             },
                             supported_groups_byte_count);
    }

    #endregion

    public bool Equals(KeyExchangeModesExtension other)
    {
        return supportedGroup.Equals(other.supportedGroup);
    }

    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
            return false;

        return obj is KeyExchangeModesExtension && Equals((KeyExchangeModesExtension)obj);
    }

    public override int GetHashCode()
    {
        return supportedGroup.GetHashCode();
    }
}

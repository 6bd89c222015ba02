/*
 * Represents a SignatureAlgorithms or SignatureAlgorithmsCert extension as a list of 16-bit
 * signature schemes and converts between it and the generic Extension. The constructor and the
 * parser both accept only those two types. The type is kept so that ToExtension writes the
 * extension back under the type it came from. Decoding reads a 16-bit outer length, a 16-bit byte
 * length of the list, and two bytes per scheme, and encoding writes the same layout. Equality and
 * hashing use only the scheme buffer, so the same schemes under the two types compare equal.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct SignatureSchemeListExtension : IEquatable<SignatureSchemeListExtension>
{
    [Persisted]
    private bool isMarkup;

    [Persisted]
    private ExtensionType type;

    [Persisted]
    private DataBuffer<SignatureScheme> supportedSignatureSchemes;

    /// <summary>
    /// Parser exposes this delegate to callers that need decoding as a Func, and itemReader is
    /// cached the same way for ReadArray.
    /// </summary>
    [Persisted]
    private static Func<Extension, SignatureSchemeListExtension> parser = FromExtension;

    [Persisted]
    private static Func<IBufferedReader, SignatureScheme> itemReader = ReadItem;

    public SignatureSchemeListExtension(ExtensionType extensionType, DataBuffer<SignatureScheme> supportedSignatureSchemes)
    {
        if (extensionType != ExtensionType.SignatureAlgorithms &&
            extensionType != ExtensionType.SignatureAlgorithmsCert)
            throw new ArgumentException("extensionType");

        if (supportedSignatureSchemes.IsNull)
            throw new ArgumentNullException("supportedSignatureAlgorithms");

        this.type = extensionType;

        this.supportedSignatureSchemes = supportedSignatureSchemes;
        this.isMarkup = true;
    }

    public DataBuffer<SignatureScheme> SignatureSchemes => supportedSignatureSchemes;

    public bool IsValid => isMarkup;

    public ExtensionType ExtensionType => type;

    public static Func<Extension, SignatureSchemeListExtension> Parser => parser;

    #region Converter

    public static implicit operator Extension(SignatureSchemeListExtension signatureSchemeListExtension)
    {
        return signatureSchemeListExtension.ToExtension();
    }

    public static explicit operator SignatureSchemeListExtension(Extension extension)
    {
        return FromExtension(extension);
    }

    private static SignatureSchemeListExtension FromExtension(Extension extension)
    {
        if (extension.Type != ExtensionType.SignatureAlgorithms &&
            extension.Type != ExtensionType.SignatureAlgorithmsCert)
            throw new InvalidCastException();

        var data = extension.ExtensionData;
        using (var new_reader = ReaderPool.Shared.Encode(data))
        {
            // The outer length must cover at least the 2-byte inner length and one 2-byte scheme,
            // which gives the minimum of 4.
            if (new_reader.ReadUInt16() < 4)
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            var length = new_reader.ReadUInt16();
            // The list length must be even and hold at least one scheme, and the upper bound caps
            // it at 65534.
            if (length % 2 != 0 || length < 2 || length > ushort.MaxValue - 1)
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            // Bytes become items at two bytes each, so a length of 6 yields 3 schemes.
            var count = length / 2;
            var supportedSignatureAlgorithms = ReaderExtensions.ReadArray<SignatureScheme>(new_reader, itemReader, count);

            // Trailing bytes after the last scheme make the extension malformed.
            if (!ReaderExtensions.IsAtEnd(new_reader))
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            return new SignatureSchemeListExtension(extension.Type,
                                                    (DataBuffer<SignatureScheme>)supportedSignatureAlgorithms);
        }
    }

    public Extension ToExtension()
    {
        if (!IsValid)
            ExceptionHelper.ThrowInvalidState<SignatureSchemeListExtension>();

        var supported_signature_schemes = supportedSignatureSchemes;
        // For three schemes the list takes 6 bytes and the extension data takes 8: the 2-byte list
        // length plus the list. This matches the outer length that FromExtension reads.
        var supported_signature_schemes_byte_count = (ushort)(supported_signature_schemes.Count * 2);

        var extension_data_byte_count = (ushort)(supported_signature_schemes_byte_count + 2);

        return new TypedExtension<SignatureSchemeListExtension>(type,
                             this,
                             writer =>
                             {
                                 writer.WriteUInt16(extension_data_byte_count);
                                 writer.WriteUInt16(supported_signature_schemes_byte_count);
                                 supported_signature_schemes.ForEach(scheme => writer.WriteUInt16((ushort)scheme));
                             },
                             extension_data_byte_count);
    }

    private static SignatureScheme ReadItem(IBufferedReader reader)
    {
        // No check is made, so any 16-bit value becomes a SignatureScheme, including values with
        // no named member.
        return (SignatureScheme)reader.ReadUInt16();
    }

    #endregion

    public bool Equals(SignatureSchemeListExtension other)
    {
        return supportedSignatureSchemes.Equals(other.supportedSignatureSchemes);
    }

    public override bool Equals(object obj)
    {
        if (object.ReferenceEquals(null, obj))
            return false;

        return obj is SignatureSchemeListExtension &&
               Equals((SignatureSchemeListExtension)obj);
    }

    public override int GetHashCode()
    {
        return supportedSignatureSchemes.GetHashCode();
    }
}

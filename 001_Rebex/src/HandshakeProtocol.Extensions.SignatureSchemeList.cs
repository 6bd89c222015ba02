/*
 * Converts between a generic Extension of type SignatureAlgorithms or SignatureAlgorithmsCert and
 * a list of SignatureScheme values, and keeps which of the two types it came from. Create checks
 * the type and reads a 2-byte outer length. It then reads a 2-byte list byte length and decodes
 * one 16-bit scheme per two bytes, refusing trailing data. ToExtension writes the same layout
 * back. Conversion to Extension is implicit and conversion from it is explicit. A default value is
 * uninitialized, and ToExtension throws on it.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct SignatureSchemeListExtension : IEquatable<SignatureSchemeListExtension>
{
    [Sensitive]
    private bool isInitialized;
    [Sensitive]
    private ExtensionType extensionType;
    [Sensitive]
    private Segment<SignatureScheme> signatureSchemes;
    [Sensitive]
    private static Func<Extension, SignatureSchemeListExtension> parser = Create;
    [Sensitive]
    private static Func<BigEndianReader, SignatureScheme> schemeDecoder = Decode;

    public Segment<SignatureScheme> SignatureSchemes { get { return signatureSchemes; } }
    public bool IsInitialized { get { return isInitialized; } }
    public ExtensionType ExtensionType { get { return extensionType; } }

    public SignatureSchemeListExtension(ExtensionType extensionType, Segment<SignatureScheme> supportedSignatureAlgorithms) : this()
    {
        // Only these two extension types share this list format.
        if (extensionType != ExtensionType.SignatureAlgorithms && extensionType != ExtensionType.SignatureAlgorithmsCert)
            throw new ArgumentException("extensionType");
        if (supportedSignatureAlgorithms.IsNull) throw new ArgumentNullException("supportedSignatureAlgorithms");

        this.extensionType = extensionType;
        signatureSchemes = supportedSignatureAlgorithms;
        isInitialized = true;
    }

    public static Func<Extension, SignatureSchemeListExtension> Parser { get { return parser; } }

    public static implicit operator Extension(SignatureSchemeListExtension signatureSchemeListExtension)
    {
        return signatureSchemeListExtension.ToExtension();
    }

    public static explicit operator SignatureSchemeListExtension(Extension extension)
    {
        return Create(extension);
    }

    private static SignatureSchemeListExtension Create(Extension extension)
    {
        if (extension.Type != ExtensionType.SignatureAlgorithms &&
            extension.Type != ExtensionType.SignatureAlgorithmsCert)
            throw new InvalidCastException();

        var data = extension.Data;

        using (var reader = ReaderFactory.Instance.CreateReader(data))
        {
            // The minimum is 4: the 2-byte list length plus at least one 2-byte scheme. The value
            // is not otherwise compared with the list length.
            if (reader.ReadUInt16() < 4) throw new DecodeException("Invalid raw (byte[]) data for extension.");

            var length = reader.ReadUInt16();

            // Each scheme takes two bytes, so the byte length must be even and at least 2. Lengths
            // up to 65534 are allowed. For example, 6 is accepted, and 5 or 0 is refused.
            if (IsOdd(length) || length < 2 || length > UInt16.MaxValue - 1)
                throw new DecodeException("Invalid raw (byte[]) data for extension.");

            // A byte length of 6 gives 3 schemes to decode.
            var listLength = length / 2;
            var decodeArray = ListReader.ReadArray(reader, schemeDecoder, listLength);

            // Bytes after the last scheme make decoding fail.
            if (!ListReader.IsAtEnd(reader)) throw new DecodeException("Invalid raw (byte[]) data for extension.");

            // Passing the incoming type through keeps SignatureAlgorithmsCert from turning into
            // SignatureAlgorithms on a round trip.
            return new SignatureSchemeListExtension(extension.Type, decodeArray);
        }
    }

    private static bool IsOdd(UInt16 value)
    {
        return ((value % 2) != 0);
    }

    private static SignatureScheme Decode(BigEndianReader reader)
    {
        // The raw 16-bit value is cast directly to SignatureScheme.
        return (SignatureScheme)reader.ReadUInt16();
    }

    public Extension ToExtension()
    {
        if (!IsInitialized) ThrowHelper.ThrowNotInitialized<SignatureSchemeListExtension>();

        var schemes = SignatureSchemes;
        // For example, 3 schemes give a listLength of 6 and an extensionLength of 8, counting the
        // 2-byte list prefix.
        var listLength = (ushort)(schemes.Count * 2);
        var extensionLength = (ushort)(listLength + 2);

        return
            new TypedExtension<SignatureSchemeListExtension>(ExtensionType, this,
                w =>
                {
                    // This matches what Create reads: the outer length, the list byte length, then
                    // each scheme as a big-endian UInt16.
                    w.WriteUInt16(extensionLength);
                    w.WriteUInt16(listLength);
                    schemes.ForEach(item => w.WriteUInt16((ushort)item));
                }, extensionLength);
    }

    public bool Equals(SignatureSchemeListExtension other)
    {
        // The extension type is not compared, so SignatureAlgorithms and SignatureAlgorithmsCert
        // values with the same schemes are equal.
        return SignatureSchemes.Equals(other.SignatureSchemes);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        return obj is SignatureSchemeListExtension && Equals((SignatureSchemeListExtension)obj);
    }

    public override int GetHashCode()
    {
        return SignatureSchemes.GetHashCode();
    }
}

/*
 * Converts between a generic Extension of type PskKeyExchangeModes and a list of
 * PskKeyExchangeMode values. Create parses the data as a 2-byte prefix, a one-byte mode count and
 * one byte per mode. Each mode is validated, and leftover bytes are refused. ToExtension writes
 * the same layout back. The implicit operators and the static Parser delegate all go through
 * Create or ToExtension. A default value is unset, and ToExtension throws on it.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct PskKeyExchangeModesExtension : IEquatable<PskKeyExchangeModesExtension>
{
    [Sensitive]
    private bool isSet;
    [Sensitive]
    private Segment<PskKeyExchangeMode> modes;
    [Sensitive]
    private static Func<Extension, PskKeyExchangeModesExtension> parser = Create;

    public PskKeyExchangeModesExtension(Segment<PskKeyExchangeMode> keModes) : this()
    {
        if (keModes.IsNull) throw new ArgumentException("keModes");
        modes = keModes;
        isSet = true;
    }

    public Segment<PskKeyExchangeMode> Modes { get { return modes; } }
    public bool IsSet { get { return isSet; } }
    public static Func<Extension, PskKeyExchangeModesExtension> Parser { get { return parser; } }

    public bool SupportsPskKe() => Get(PskKeyExchangeMode.PskKe);

    public bool SupportsPskDheKe() => Get(PskKeyExchangeMode.PskDheKe);

    private bool Get(PskKeyExchangeMode pskKeyExchangeMode)
    {
        // This is a linear scan that stops at the first match, and duplicate modes do no harm.
        return modes.Any(mode => mode.Equals(pskKeyExchangeMode));
    }

    public static implicit operator PskKeyExchangeModesExtension(Extension extension)
    {
        return Create(extension);
    }

    static PskKeyExchangeModesExtension Create(Extension extension)
    {
        // Because of this check, the implicit conversion from Extension throws
        // InvalidCastException for any other extension type.
        if (extension.Type != ExtensionType.PskKeyExchangeModes) throw new InvalidCastException();

        var data = extension.Data;

        using (var reader = ReaderFactory.Instance.CreateReader(data))
        {
            // The outer 2-byte prefix only has to be at least 1. Its value is not compared with
            // the bytes that follow.
            if (reader.ReadUInt16() < 1) throw new DecodeException("Invalid raw (byte[]) data for extension.");
            // Each mode takes exactly one byte, so this count is both the number of bytes and the
            // number of items read.
            var length = reader.ReadByte();
            var decodeArray =
                ListReader.ReadList(reader, (r) =>
                {
                    var value = r.ReadByte();
                    // A byte that is not a valid mode makes the whole extension fail to decode.
                    // Nothing is skipped.
                    if (!TlsHelpers.IsValidPskMode((PskKeyExchangeMode)value)) throw new DecodeException("Invalid raw (byte[]) data for extension.");
                    return (PskKeyExchangeMode)value;
                }, length);

            // Any bytes left after the declared modes are refused.
            if (!ListReader.IsAtEnd(reader)) throw new DecodeException("Invalid raw (byte[]) data for extension.");

            return new PskKeyExchangeModesExtension(decodeArray);
        }
    }

    public static implicit operator Extension(PskKeyExchangeModesExtension keyShareHelloRetryRequest)
    {
        return keyShareHelloRetryRequest.ToExtension();
    }

    public Extension ToExtension()
    {
        if (!IsSet) ThrowHelper.ThrowNotInitialized<PskKeyExchangeModesExtension>();

        var items = Modes;
        var modeCount = items.Count;
        // The payload is the count byte plus one byte per mode, so two modes give 3.
        var payloadLength = (ushort)(modeCount + 1);

        return new TypedExtension<PskKeyExchangeModesExtension>(ExtensionType.PskKeyExchangeModes, this,
            (w) =>
            {
                // This writes the mirror of what Create reads: the prefix, the count, then the
                // mode bytes.
                w.WriteUInt16(payloadLength);
                w.WriteByte((byte)modeCount);
                items.ForEach(item => w.WriteByte((byte)item));
            }, payloadLength);
    }

    public bool Equals(PskKeyExchangeModesExtension other)
    {
        // isSet is not compared. Only the mode sequences decide equality.
        return Modes.Equals(other.Modes);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        return obj is PskKeyExchangeModesExtension && Equals((PskKeyExchangeModesExtension)obj);
    }

    public override int GetHashCode()
    {
        return Modes.GetHashCode();
    }
}

/*
 * Derives a new secret from an existing one. It builds a length-prefixed label structure and runs
 * Hkdf.Expand over it with an HMAC from the given provider, keyed once with the source secret.
 */
using System;
using Rebex.Security.Cryptography;

internal static class SecretDerivation
{
  public static Secret DeriveSecret(Secret secret, ProtocolLabel label, TranscriptHash messagesHash, HashProvider hashProvider)
  {
    // The transcript hash becomes the context bytes, and the integer value of the provider's
    // hashing settings becomes the output length.
    return DeriveSecretCore(secret, label, (ValidatedBytes)messagesHash, (int)HashingAlgorithmExtensions.ToHashingSettings(hashProvider), hashProvider);
  }

  public static Secret DeriveSecretCore(Secret secret, ProtocolLabel label, ValidatedBytes context, int length, HashProvider hashProvider)
  {
    var hmac = hashProvider;
    var isFirstBlock = false;

    // The provider is keyed only on the first call, because every Expand round uses the same
    // pseudo-random key. isFirstBlock is raised just before Expand so that this first call sets
    // the key and the output encoding.
    Func<Segment<byte>, Segment<byte>, Segment<byte>> computeBlock = (key, data) =>
    {
      if (isFirstBlock)
      {
        hmac.OutputEncoding = SignatureEncoding.Asn1;
        hmac.SetKey(key.ToArray());
        isFirstBlock = false;
      }

      return (Segment<byte>)hmac.ComputeHash(data.ToArray());
    };

    var info = BuildHkdfLabel(label, context, length);
    isFirstBlock = true;

    var outputKey = Hkdf.Expand((PseudoRandomKey)secret, info, (int)HashingAlgorithmExtensions.ToHashingSettings(hmac), length, computeBlock);
    // Wipes the label buffer once Expand no longer needs it.
    SecureMemory.Clear(info);
    return (Secret)outputKey;
  }

  private static Segment<byte> BuildHkdfLabel(ProtocolLabel label, ValidatedBytes context, int length)
  {
    var contextLength = context.Bytes.Length;
    var labelLength = label.LabelBytes.Length;
    // The four extra bytes are two for the output length, one for the label length and one for the
    // context length; a 10-byte label with 32 bytes of context gives 46.
    var size = 4 + labelLength + contextLength;

    var buffer = ArrayExtensions2.AsSegment(ArrayPool<byte>.Shared.Rent(size), 0, size);
    var writer = new BigEndianWriter(buffer);
    writer.WriteUInt16((ushort)length);
    writer.WriteByte((byte)labelLength);
    PacketWriteExtensions.WriteSegments(writer, (Segment<byte>)label);
    writer.WriteByte((byte)contextLength);
    PacketWriteExtensions.WriteSegments(writer, (Segment<byte>)context);
    return buffer;
  }
}

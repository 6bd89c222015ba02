/*
 * Implements the two HKDF steps over a caller-supplied HMAC delegate, called as (key, data).
 * Extract turns input keying material and a salt into a pseudo-random key, and Expand stretches
 * such a key into any requested number of output bytes.
 */
using System;
using JetBrains.Annotations;

internal static class Hkdf
{
  [NotNull, MustUseReturnValue]
  public static PseudoRandomKey Extract([NotNull] Segment<byte> salt, [NotNull] InputKeyingMaterial ikm, int hashSizeInBytes, [CanBeNull] Func<Segment<byte>, Segment<byte>, Segment<byte>> hMacFunc)
  {
    if (hashSizeInBytes <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(hashSizeInBytes));
    }

    if (ikm.KeyMaterial.IsEmpty)
    {
      throw new ArgumentException(nameof(ikm));
    }

    if (hMacFunc == null)
    {
      throw new ArgumentNullException(nameof(hMacFunc));
    }

    // An empty salt is replaced by hashSizeInBytes zero bytes, as HKDF prescribes.
    var loSalt = salt.IsEmpty ? (Segment<byte>)new byte[hashSizeInBytes] : salt;
    return new PseudoRandomKey(hMacFunc(loSalt, (Segment<byte>)ikm));
  }

  [NotNull, MustUseReturnValue]
  public static OutputKey Expand(PseudoRandomKey key, [CanBeNull] Segment<byte> contextSpan, int hashSize, int requiredOutputLength, [CanBeNull] Func<Segment<byte>, Segment<byte>, Segment<byte>> hMacFunc)
  {
    if (!key.IsKeyValid)
    {
      throw new ArgumentException(nameof(key));
    }

    if (requiredOutputLength <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(requiredOutputLength));
    }

    if (hMacFunc == null)
    {
      throw new ArgumentNullException(nameof(hMacFunc));
    }

    if (hashSize <= 0)
    {
      throw new ArgumentOutOfRangeException(nameof(hashSize));
    }

    // The key must be at least one hash output long.
    if (key.PseudoRandomKeyBytes.Length < hashSize)
    {
      throw new ArgumentException(nameof(key));
    }

    Segment<byte> emptyInfo = (Segment<byte>)new byte[0];
    var info = contextSpan.IsEmpty ? emptyInfo : contextSpan;

    var output = ArrayExtensions2.AsSegment(new byte[requiredOutputLength]);
    var t = ArrayExtensions2.AsSegment(new byte[0]);
    var counter = 1;
    var remainingBytes = requiredOutputLength;

    // Each round computes HMAC(key, previous block, info, one-byte counter). With hashSize 32 and
    // 40 bytes requested, round one keeps all 32 bytes of HMAC(info, 0x01), and round two keeps 8
    // bytes of HMAC(T1, info, 0x02).
    while (remainingBytes > 0)
    {
      var tLen = t.Length + contextSpan.Length + 1;

      var input = ArrayExtensions2.AsSegment(new byte[tLen]);

      t.CopyTo(input);
      info.CopyTo(input.Slice(t.Length));
      // The counter is cast to byte, so it wraps after 255 rounds.
      input[tLen - 1] = (byte)counter;

      t = hMacFunc(key.PseudoRandomKeyBytes, input);

      var currentOutputLength = Math.Min(remainingBytes, hashSize);

      t = t.Slice(0, currentOutputLength);
      t.CopyTo(output);
      output = output.Slice(currentOutputLength);

      remainingBytes -= t.Length;
      counter++;
    }

    return new OutputKey(ArrayExtensions2.AsSegment(output.Array));
  }
}

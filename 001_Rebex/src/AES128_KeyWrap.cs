/*
 * Builds a per-record nonce in an output buffer. The buffer is the caller's iv, or a new zeroed
 * array the length of currentIv when iv is empty. It puts the counter into the buffer's last eight
 * bytes, zeroes the bytes before them, and combines the buffer with currentIv through
 * BitUtils.Xor. The private Pad helper left-pads a segment with zero bytes to a target length.
 */
using System;

/// <summary>
/// Builds per-record nonces (RFC 8446 section 5.3): the counter goes big-endian into the last eight
/// bytes, the rest is zeroed, then the block is XORed in place with the IV.
/// </summary>
internal static class AeadNonceCipher {
    public static Segment<byte> EncryptWithNonce(Segment<byte> currentIv, Segment<byte> iv, ulong extraValue) {
        // currentIv must be non-empty and at least eight bytes long, because the counter takes
        // eight bytes.
        if (currentIv.IsEmpty) throw new ArgumentException(nameof(currentIv));
        if (currentIv.Length < 8) throw new ArgumentException(nameof(currentIv));
        if (iv.IsEmpty) iv = (Segment<byte>) new byte[currentIv.Length];

        // For a 12-byte iv, offsetIv covers indexes 4 to 11 and count is 4, so only indexes 0 to 3
        // are cleared.
        var offsetIv = iv.Slice(iv.Length - 8);
        var count = iv.Length - offsetIv.Length;
        WriteExtraValue(extraValue, offsetIv);
        SecureMemory.Clear(iv.Slice(0, count));
        // This runs last, after the counter and the zeroed prefix are in place, so it combines the
        // finished block with currentIv.
        BitUtils.Xor(currentIv, iv, iv);
        return iv;
    }

    /// <summary>
    /// Writes the most significant byte first. A counter of 1 gives 00 00 00 00 00 00 00 01. values
    /// must hold at least eight elements.
    /// </summary>
    private static void WriteExtraValue(ulong extraValue, Segment<byte> values) {
        values[0] = (byte) (extraValue >> 56);
        values[1] = (byte) (extraValue >> 48);
        values[2] = (byte) (extraValue >> 40);
        values[3] = (byte) (extraValue >> 32);
        values[4] = (byte) (extraValue >> 24);
        values[5] = (byte) (extraValue >> 16);
        values[6] = (byte) (extraValue >> 8);
        values[7] = (byte) extraValue;
    }

    /// <summary>
    /// With source length 12 and value length 8, padLength is 4. value fills result[4..11] and
    /// result[0..3] stays zero. When the lengths are equal, value itself is returned and nothing is
    /// copied.
    /// </summary>
    private static Segment<byte> Pad(Segment<byte> source, Segment<byte> value) {
        if (source.Length == value.Length) return value;

        var padLength = source.Length - value.Length;
        var result = new byte[source.Length];
        var tail = ArrayExtensions2.AsSegment(result, padLength);
        value.CopyTo(tail);
        var head = ArrayExtensions2.AsSegment(result, 0, padLength);
        for (var i = 0; i < head.Length; i++) head[i] = 0;

        return (Segment<byte>) result;
    }
}

/*
 * Holds a symmetric key together with the length descriptor it must match. The constructor rejects
 * any length mismatch. A default-constructed instance has valid false, so ThrowIfInvalid and the
 * implicit conversion to bytes throw for it. Equality and hashing use only the bytes and the
 * descriptor.
 */
using System;

internal struct CipherKey : IEquatable<CipherKey> {
    [Sensitive]
    private Segment<byte> key;
    [Sensitive]
    private readonly AesKeyLengthDescriptor aesKeyLengthDescriptor;
    [Sensitive]
    private bool valid;

    public CipherKey(Segment<byte> key, AesKeyLengthDescriptor aesKeyLengthDescriptor) {
        if (key.Length != aesKeyLengthDescriptor.NumberOfBytes) throw new ArgumentException(nameof(key));
        this.key = key;
        this.aesKeyLengthDescriptor = aesKeyLengthDescriptor;
        valid = true;
    }

    public bool IsValid => valid;

    public Segment<byte> KeyBytes => key;

    public AesKeyLengthDescriptor KeyParameters => aesKeyLengthDescriptor;

    public void ThrowIfInvalid() {
        if (!IsValid) ThrowHelper.ThrowValidationException<CipherKey>();
    }

    /// <summary>
    /// Only constructed keys pass this check, so a default(CipherKey) can't silently turn into an
    /// empty segment.
    /// </summary>
    public static implicit operator Segment<byte>(CipherKey iv) {
        iv.ThrowIfInvalid();
        return iv.KeyBytes;
    }

    /// <summary>
    /// The valid flag is not compared, so a default instance and an equal-content instance are
    /// judged only by key and descriptor.
    /// </summary>
    public bool Equals(CipherKey other)
        => key.Equals(other.key)
           && aesKeyLengthDescriptor.Equals(other.aesKeyLengthDescriptor);

    public override bool Equals(object obj) => obj is CipherKey && Equals((CipherKey) obj);

    /// <summary>
    /// Multiplication binds before XOR, so this is (key hash * 397) ^ descriptor hash.
    /// </summary>
    public override int GetHashCode() => key.GetHashCode() * 397 ^ aesKeyLengthDescriptor.GetHashCode();
}

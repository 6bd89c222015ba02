/*
 * Pairs MAC key bytes with the CipherSettings whose NumberOfBytes they must equal. It follows the
 * same validity rules as CipherKey. A default instance is invalid and can't convert to bytes.
 * Equality ignores the valid flag.
 */
using System;

internal struct MacKey : IEquatable<MacKey> {
    [Sensitive]
    private Segment<byte> key;
    [Sensitive]
    private readonly CipherSettings dhParameters;
    [Sensitive]
    private bool valid;

    public MacKey(Segment<byte> key, CipherSettings dhParameters) {
        // A 32-byte key passes only when dhParameters.NumberOfBytes is 32. Any other length throws
        // ArgumentException.
        if (key.Length != dhParameters.NumberOfBytes) throw new ArgumentException(nameof(key));
        this.key = key;
        this.dhParameters = dhParameters;
        valid = true;
    }

    public bool IsValid => valid;

    public Segment<byte> KeyBytes => key;

    public CipherSettings DhParameters => dhParameters;

    public void ThrowIfInvalid() {
        if (!IsValid) ThrowHelper.ThrowValidationException<MacKey>();
    }

    /// <summary>
    /// Throws for a default-constructed MacKey instead of yielding its empty segment.
    /// </summary>
    public static implicit operator Segment<byte>(MacKey key) {
        key.ThrowIfInvalid();
        return key.KeyBytes;
    }

    public bool Equals(MacKey other)
        => key.Equals(other.key)
           && dhParameters.Equals(other.dhParameters);

    public override bool Equals(object obj) => obj is MacKey && Equals((MacKey) obj);

    /// <summary>
    /// Evaluated as (key hash * 397) ^ settings hash.
    /// </summary>
    public override int GetHashCode() => key.GetHashCode() * 397 ^ dhParameters.GetHashCode();
}

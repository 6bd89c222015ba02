/*
 * Wraps a pseudo-random key together with the hash algorithm it belongs to, and checks when it is
 * built that the key length matches that algorithm. A default instance never passes the
 * constructor, so its validity flag stays false. ThrowIfInvalid uses that flag to guard the
 * implicit conversions to PseudoRandomKey, Segment<byte> and Secret. Two instances are equal only
 * when both the key and the algorithm are equal.
 */
using System;

internal readonly struct BaseSecret : IEquatable<BaseSecret>
{
    [Sensitive]
    private readonly PseudoRandomKey pseudoRandomKey;
    [Sensitive]
    private readonly HashAlgorithm2 hashAlgorithm;
    [Sensitive]
    private readonly bool isValid;

    public BaseSecret(PseudoRandomKey pseudoRandomKey, HashAlgorithm2 hashAlgorithm)
    {
        pseudoRandomKey.EnsureKeyValid();
        hashAlgorithm.EnsureDefined();
        this.pseudoRandomKey = pseudoRandomKey;
        this.hashAlgorithm = hashAlgorithm;

        // The key's byte count must equal the numeric value of hashAlgorithm. For example, a
        // 32-byte key passes only for an algorithm whose underlying value is 32; any other length
        // throws.
        if (pseudoRandomKey.PseudoRandomKeyBytes.Count != (int)hashAlgorithm)
            throw new ArgumentException("secret");

        // isValid is set only after every check has passed, so default(BaseSecret) keeps it false
        // and fails ThrowIfInvalid.
        this.isValid = true;
    }

    public Boolean IsValid => this.isValid;

    public void ThrowIfInvalid()
    { if (!this.IsValid) ThrowHelper.ThrowNotInitialized<BaseSecret>(); }

    public Segment<byte> SecretBytes { get => this.pseudoRandomKey.PseudoRandomKeyBytes; }

    public HashAlgorithm2 HashAlgorithm { get => this.hashAlgorithm; }

    public Boolean Equals(BaseSecret other)
    {
        if (!this.pseudoRandomKey.Equals(other.pseudoRandomKey))
            return false;

        return this.hashAlgorithm.Equals(other.hashAlgorithm);
    }

    public override Boolean Equals(Object? obj)
    {
        if (obj is null)
            return false;

        return obj is BaseSecret && this.Equals((BaseSecret)obj);
    }

    public override Int32 GetHashCode()
        => this.pseudoRandomKey.GetHashCode() * 397 ^ this.hashAlgorithm.GetHashCode();

    public override String ToString()
        => StringFormatter.Format("BaseSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { this.hashAlgorithm, this.pseudoRandomKey });

    public static implicit operator PseudoRandomKey(BaseSecret baseSecret)
    {
        // Each conversion calls ThrowIfInvalid first, so converting a default instance throws
        // instead of yielding an empty key.
        baseSecret.ThrowIfInvalid();
        return baseSecret.pseudoRandomKey;
    }

    public static implicit operator Segment<byte>(BaseSecret baseSecret)
    {
        baseSecret.ThrowIfInvalid();
        return baseSecret.SecretBytes;
    }

    public static implicit operator Secret(BaseSecret baseSecret)
    {
        baseSecret.ThrowIfInvalid();
        return (Secret)baseSecret.pseudoRandomKey;
    }
}

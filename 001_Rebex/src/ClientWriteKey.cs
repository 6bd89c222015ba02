using System;

/// <summary>
/// Client write key of the TLS 1.3 traffic keys (RFC 8446 section 7.3), its length fixed by the
/// cipher's settings; a default instance is invalid.
/// </summary>
internal struct ClientWriteKey : IEquatable<ClientWriteKey> {
    [Sensitive]
    private Segment<byte> key;
    [Sensitive]
    private readonly CipherSettings cipherSettings;
    [Sensitive]
    private bool valid;

    public ClientWriteKey(Segment<byte> key, CipherSettings cipherSettings) {
        // The key must be exactly as long as the cipher settings require; only this constructor
        // sets valid, so default(ClientWriteKey) stays invalid.
        if (key.Length != cipherSettings.NumberOfBytes) throw new ArgumentException(nameof(key));
        this.key = key;
        this.cipherSettings = cipherSettings;
        valid = true;
    }

    public bool IsValid => valid;

    public Segment<byte> KeyBytes => key;

    public CipherSettings CipherSettings => cipherSettings;

    public void ThrowIfInvalid() {
        if (!IsValid) ThrowHelper.ThrowValidationException<ClientWriteKey>();
    }

    /// <summary>
    /// An invalid key throws rather than converting to its empty bytes.
    /// </summary>
    public static implicit operator Segment<byte>(ClientWriteKey key) {
        key.ThrowIfInvalid();
        return key.KeyBytes;
    }

    public bool Equals(ClientWriteKey other)
        => key.Equals(other.key)
           && Equals(cipherSettings, other.cipherSettings);

    public override bool Equals(object obj) => obj is ClientWriteKey && Equals((ClientWriteKey) obj);

    /// <summary>
    /// cipherSettings is null in a default instance and then contributes 0 to the hash.
    /// </summary>
    public override int GetHashCode() => key.GetHashCode() * 397 ^ (cipherSettings?.GetHashCode() ?? 0);
}

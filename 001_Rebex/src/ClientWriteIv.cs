using System;

/// <summary>
/// Client write IV of the TLS 1.3 traffic keys (RFC 8446 section 7.3), of the cipher's IV length;
/// a default instance is invalid.
/// </summary>
internal struct ClientWriteIv : IEquatable<ClientWriteIv> {
    [Sensitive]
    private Segment<byte> iv;
    [Sensitive]
    private readonly IvLength ivLength;
    [Sensitive]
    private bool valid;

    public ClientWriteIv(Segment<byte> iv, IvLength ivLength) {
        // The length must equal the cipher's IV length; a mismatch throws before any field is set,
        // so valid is true only on instances built here.
        if (iv.Length != ivLength.NumberOfBytes) throw new ArgumentException(nameof(iv));
        this.iv = iv;
        this.ivLength = ivLength;
        valid = true;
    }

    public bool IsValid => valid;

    public Segment<byte> IvBytes => iv;

    public IvLength IvLength => ivLength;

    public void ThrowIfInvalid() {
        if (!IsValid) ThrowHelper.ThrowValidationException<ClientWriteIv>();
    }

    /// <summary>
    /// A default instance throws here instead of converting to its empty bytes.
    /// </summary>
    public static implicit operator Segment<byte>(ClientWriteIv iv) {
        iv.ThrowIfInvalid();
        return iv.IvBytes;
    }

    public bool Equals(ClientWriteIv other)
        => iv.Equals(other.iv)
           && Equals(ivLength, other.ivLength);

    public override bool Equals(object obj) => obj is ClientWriteIv && Equals((ClientWriteIv) obj);

    /// <summary>
    /// ivLength is null in a default instance and then hashes as 0.
    /// </summary>
    public override int GetHashCode() => iv.GetHashCode() * 397 ^ (ivLength?.GetHashCode() ?? 0);
}

/// <summary>
/// Stores a signature's bytes together with its signature scheme, rejecting a scheme value of 0
/// with ArgumentException. The scheme can be set only through the constructor, via the private
/// setter.
/// </summary>
internal class SignatureParameters2 {
    [Sensitive]
    private Segment<byte> signature;
    private SignatureScheme signatureAlgorithm;

    public SignatureParameters2(Segment<byte> signature, SignatureScheme signatureAlgorithm) {
        if (signatureAlgorithm == 0) throw new System.ArgumentException(nameof(signatureAlgorithm));
        SignatureAlgorithm = signatureAlgorithm;
        this.signature = signature;
    }

    public Segment<byte> Signature => signature;

    public SignatureScheme SignatureAlgorithm {
        get => signatureAlgorithm;
        private set => signatureAlgorithm = value;
    }
}

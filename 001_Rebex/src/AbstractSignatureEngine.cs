/*
 * Adapts the base algorithm to the signer and verifier interfaces: each entry point first calls
 * ThrowIfDisposed, then forwards its arguments unchanged to the base SignHash or VerifySignature.
 */
using System.Security;


[SecuritySafeCritical]
internal abstract class AbstractSignatureEngine : AsymmetricKeyAlgorithmBase, ISigner, IVerifier
{
    protected AbstractSignatureEngine(SshAlgorithmDescriptor descriptor)
        : base(descriptor)
    {
    }


    public virtual byte[] SignData(byte[] hash, SignaturePadding padding)
    {
        this.ThrowIfDisposed();
        return this.SignHash(hash, padding);
    }


    public virtual bool VerifyData(byte[] hash, byte[] signature, SignaturePadding padding)
    {
        this.ThrowIfDisposed();
        return this.VerifySignature(hash, signature, padding);
    }
}

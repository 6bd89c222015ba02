/*
 * A signature engine that also signs prehashed data. It accepts PKCS#1 padding with any hash
 * except MD5SHA1, or PSS padding when the mask-generation hash equals the message hash.
 */
using System.Security;
using Rebex.Security.Certificates;


[SecuritySafeCritical]
internal class HashedSignatureEngine : AbstractSignatureEngine, IPrehashSigner
{
    public HashedSignatureEngine(SshAlgorithmDescriptor descriptor)
        : base(descriptor)
    {
    }


    public override bool CanSign(SignaturePadding padding)
    {
        var mode = padding.Padding;

        if (mode == PaddingMode2.Pkcs1)
            return padding.HashAlgorithm != SignatureHashAlgorithm.MD5SHA1;

        // PSS with differing hash and MGF hash falls through to false, and so does any other
        // padding mode.
        if (mode == PaddingMode2.Pss && padding.HashAlgorithm == padding.MgfHashAlgorithm)
            return padding.HashAlgorithm != SignatureHashAlgorithm.MD5SHA1;

        return false;
    }


    /// <summary>
    /// Only requires the hash and MGF hash to match; the padding mode itself is not checked here.
    /// </summary>
    public override bool CanEncrypt(VerificationRequest request)
    {
        return request.HashAlgorithm == request.MgfHashAlgorithm;
    }


    public virtual byte[] SignPrehashed(byte[] data, VerificationRequest request)
    {
        this.ThrowIfDisposed();
        return this.EncryptData(data, request);
    }


    public virtual byte[] ProduceSignature(byte[] data, VerificationRequest request)
    {
        this.ThrowIfDisposed();
        return this.EncryptDataWithHash(data, request);
    }
}

/*
 * Configures AES in GCM mode with a tag, a tag length and associated data. CreateTransform uses
 * these instance settings. CreateEncryptor and CreateDecryptor use only the key and the TagSize
 * from their parameters. Both paths build an AesGcmTransform over a chained handle from the
 * descriptor.
 */
using System;
using System.Security.Cryptography;

internal class GcmChainingMode : BCryptSymmetricAlgorithm, ICipherFactory {
    public const string InvalidNonceSizeMessage = "AesGcmBcryptAlgorithm  - Nonce (IV) should have size 12 bytes.";
    private int tagSize;
    private byte[] tag;
    private byte[] associatedData;

    public GcmChainingMode()
        : base(BCryptSymmetricAlgorithmDescriptor.FindDescriptor(CngAlgorithm.Aes, "ChainingModeGCM")) {
        ResetDefaults();
    }

    public GcmChainingMode(BCryptSymmetricAlgorithmDescriptor descriptor)
        : base(descriptor) {
        ResetDefaults();
    }

    public virtual byte[] Tag {
        get => tag;
        set => tag = value;
    }

    public virtual int TagSize {
        get => tagSize;
        set {
            // Only lengths from 1 to 16 bytes are accepted.
            if (value <= 0 || value > 16) throw new ArgumentOutOfRangeException(nameof(value));
            tagSize = value;
        }
    }

    public virtual byte[] AssociatedData {
        get => associatedData;
        set => associatedData = value;
    }

    /// <summary>
    /// Decryptors run in the Decrypt direction and encryptors in the Encrypt direction.
    /// </summary>
    public virtual IDecryptor CreateDecryptor(byte[] key, CipherParameters parameters) => CreateAeadTransform(CipherDirection.Decrypt, key, parameters);
    public virtual IEncryptor CreateEncryptor(byte[] key, CipherParameters parameters) => CreateAeadTransform(CipherDirection.Encrypt, key, parameters);

    public override void GenerateKey() => Key = Descriptor.GenerateKey(NativeCryptoHelpers.BytesFromBits(KeySize));

    /// <summary>
    /// A null IV passes this check; any IV that is present must be exactly 12 bytes.
    /// </summary>
    protected override bool IsValidIV(byte[] iv) => iv == null || iv.Length == 12;

    internal override ICryptoTransform CreateTransform(CipherDirection mode, byte[] key, byte[] iv) {
        // When Tag is null, an encryptor gets null and a decryptor gets 16 random bytes. The
        // result goes into the authTag argument, and AssociatedData goes into the final argument.
        byte[] nonce = Tag ?? ResolveTag(mode);
        return CreateGcmTransform(mode, key, iv, TagSize, nonce, AssociatedData);
    }

    private byte[] ResolveTag(CipherDirection mode) {
        // Encryption keeps a null tag. Other modes get 16 random bytes when no tag is
        // set.
        if (Tag != null || mode == CipherDirection.Encrypt) return Tag;
        // This is reached only for non-encrypt directions with no tag set.
        return Descriptor.GenerateRandomBytes(16);
    }

    private void ResetDefaults() {
        Tag = null;
        // Uses the property setter, so the default of 16 passes the same range check.
        TagSize = 16;
    }

    private AesGcmTransform CreateAeadTransform(CipherDirection mode, byte[] rgbKey, CipherParameters parameters) {
        if (rgbKey == null) throw new ArgumentNullException(nameof(rgbKey));
        if (parameters == null) throw new ArgumentNullException(nameof(parameters));

        // The key length is converted with BitsFromBytes before the descriptor validates it.
        Descriptor.ValidateKeySize(NativeCryptoHelpers.BitsFromBytes(rgbKey.Length));

        // The IV, tag and final argument are all null here, so the instance's Tag and
        // AssociatedData have no effect on these transforms.
        return CreateGcmTransform(mode, rgbKey, null, parameters.TagSize, null, null);
    }

    private AesGcmTransform CreateGcmTransform(CipherDirection mode, byte[] key, byte[] iv, int authTagSize, byte[] authTag, byte[] data) =>
        new AesGcmTransform(new AesGcmTransformParams(new CipherContext(Descriptor.CreateChainedHandle(), mode, key, key.Length, iv, 16), authTag, authTagSize, data));
}

using System;
using System.Security.Cryptography;

internal class GcmCipher : BCryptSymmetricAlgorithm, ICipherFactory {
    public const string InvalidNonceSizeMessage = "AesGcmBcryptAlgorithm  - Nonce (IV) should have size 12 bytes.";
    private int tagSize;
    private byte[] tag;
    private byte[] associatedData;

    public GcmCipher()
        : base(BCryptAlgorithmDescriptor.LookupDescriptor(BCryptAlgorithmName.Aes, "ChainingModeGCM")) {
        ResetDefaults();
    }

    public GcmCipher(BCryptAlgorithmDescriptor descriptor)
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
            // The tag length must be 1 to 16 bytes, which is the AES block size. A value of 0 or
            // 17 throws.
            if (value <= 0 || value > 16) throw new ArgumentOutOfRangeException(nameof(value));
            tagSize = value;
        }
    }

    public virtual byte[] AssociatedData {
        get => associatedData;
        set => associatedData = value;
    }

    /// <summary>
    /// Decryptors use ReadPartial and encryptors use ReadAll.
    /// </summary>
    public virtual IDecryptor CreateDecryptor(byte[] key, AeadParameters parameters) => CreateAeadTransform(ReadMode.ReadPartial, key, parameters);
    public virtual IEncryptor CreateEncryptor(byte[] key, AeadParameters parameters) => CreateAeadTransform(ReadMode.ReadAll, key, parameters);

    public override void GenerateKey() => Key = Descriptor.GenerateBytes(12);

    /// <summary>
    /// A null IV is accepted. Otherwise only a 12-byte nonce passes.
    /// </summary>
    protected override bool IsValidIvSize(byte[] iv) => iv == null || iv.Length == 12;

    internal override ICryptoTransform CreateTransform(ReadMode mode, byte[] key, byte[] iv) {
        byte[] nonce = Tag ?? ResolveTag(mode);
        return CreateGcmTransform(mode, key, iv, TagSize, nonce, AssociatedData);
    }

    private byte[] ResolveTag(ReadMode mode) {
        // Encryption (ReadAll) keeps a null tag. Other modes get 16 random bytes when no tag is
        // set.
        if (Tag != null || mode == ReadMode.ReadAll) return Tag;
        return Descriptor.GenerateRandomBytes(16);
    }

    /// <summary>
    /// Both constructors call this, so every instance starts with no tag and a 16-byte tag size.
    /// </summary>
    private void ResetDefaults() {
        Tag = null;
        TagSize = 16;
    }

    private BCryptAesGcmTransform CreateAeadTransform(ReadMode mode, byte[] rgbKey, AeadParameters parameters) {
        if (rgbKey == null) throw new ArgumentNullException(nameof(rgbKey));
        if (parameters == null) throw new ArgumentNullException(nameof(parameters));

        // The key length is checked in bits, so a 16-byte key is tested as 128.
        Descriptor.ValidateKeySize(CryptoNativeHelpers.BytesToBits(rgbKey.Length));

        return CreateGcmTransform(mode, rgbKey, null, parameters.sgf, null, null);
    }

    private BCryptAesGcmTransform CreateGcmTransform(ReadMode mode, byte[] key, byte[] iv, int authTagSize, byte[] authTag, byte[] data) =>
        new BCryptAesGcmTransform(new BCryptAesGcmTransformParams(new CipherTransformContext(Descriptor.CreateModeHandle(), mode, key, key.Length, iv, 16), authTag, authTagSize, data));
}

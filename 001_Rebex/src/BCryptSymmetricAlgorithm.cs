/*
 * Holds the key, IV and key size for one BCrypt algorithm and chaining mode given by a descriptor,
 * and builds BCryptBlockTransform instances from them. Key and IV are generated lazily on first
 * read through the descriptor. Key sizes are checked against the descriptor's legal sizes. Each
 * transform receives its own newly opened algorithm handle with the chaining mode already set.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// Base of symmetric algorithms implemented on top of BCrypt.
/// </summary>
internal abstract class BCryptSymmetricAlgorithm : IChainingModeProvider
{
    private readonly BCryptSymmetricAlgorithmDescriptor descriptor;
    private byte[] iv;
    private byte[] key;
    private int keySize;

    internal BCryptSymmetricAlgorithm(CngAlgorithm algName, CipherMode mode)
    {
        if (algName == null)
            throw new ArgumentNullException("algName");

        // A null result means CNG is unavailable or the algorithm and mode pair is not registered;
        // both raise ArgumentException.
        descriptor = BCryptSymmetricAlgorithmDescriptor.FindDescriptorForMode(algName, mode);
        if (descriptor == null)
            throw new ArgumentException("algName");

        InitializeKeySize();
    }

    internal BCryptSymmetricAlgorithm(BCryptSymmetricAlgorithmDescriptor bCryptSymmetricAlgorithmDescriptor)
    {
        if (bCryptSymmetricAlgorithmDescriptor == null)
            throw new ArgumentNullException("bCryptSymmetricAlgorithmDescriptor");

        descriptor = bCryptSymmetricAlgorithmDescriptor;
        InitializeKeySize();
    }

    public virtual KeySizes[] LegalBlockSizes => descriptor.LegalBlockSizes;

    public virtual BCryptSymmetricAlgorithmDescriptor Descriptor => descriptor;

    public virtual byte[] Key
    {
        get
        {
            EnsureKey();
            return key;
        }
        set
        {
            // KeySize is set first so an invalid length throws before the stored key changes; a
            // null value clears the key but keeps KeySize, so the next read generates a new key of
            // that size.
            if (value != null)
                KeySize = NativeCryptoHelpers.BitsFromBytes(value.Length);

            key = value;
        }
    }

    public virtual int KeySize
    {
        get => keySize;
        set
        {
            descriptor.ValidateKeySize(value);
            keySize = value;
        }
    }

    public virtual byte[] IV
    {
        get
        {
            EnsureIV();
            return iv;
        }
        set
        {
            // Only null or an array of exactly the descriptor's block length in bytes is accepted;
            // null makes the next read generate a fresh IV.
            if (!IsValidIV(value))
                throw new ArgumentOutOfRangeException("value");

            iv = value;
        }
    }

    public virtual KeySizes[] LegalKeySizes => descriptor.LegalKeySizes;

    /// <summary>
    /// Reading Key and IV here generates either one if it is not yet set.
    /// </summary>
    public virtual ICryptoTransform CreateEncryptor() => CreateEncryptor(Key, IV);

    public virtual ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) => CreateTransform(CipherDirection.Encrypt, rgbKey, rgbIV);

    public virtual ICryptoTransform CreateDecryptor() => CreateDecryptor(Key, IV);

    public virtual ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) => CreateTransform(CipherDirection.Decrypt, rgbKey, rgbIV);

    public virtual void GenerateIV() => IV = descriptor.GenerateIV();

    public virtual void GenerateKey() => Key = descriptor.GenerateKey(NativeCryptoHelpers.BytesFromBits(KeySize));

    protected virtual bool IsValidIV(byte[] value)
    {
        if (value == null)
            return true;

        return value.Length == descriptor.BlockLength;
    }

    internal virtual ICryptoTransform CreateTransform(CipherDirection direction, byte[] rgbKey, byte[] rgbIV)
        => new BCryptBlockTransform(new CipherContext(descriptor.CreateChainedHandle(), direction, rgbKey, rgbKey.Length, rgbIV, descriptor.BlockLength));

    /// <summary>
    /// The default is the smallest legal size, because the descriptor sorts its size list
    /// ascending.
    /// </summary>
    private void InitializeKeySize() => keySize = descriptor.GetDefaultKeySize();

    private void EnsureKey()
    {
        if (key == null)
            GenerateKey();
    }

    private void EnsureIV()
    {
        if (iv == null)
            GenerateIV();
    }
}

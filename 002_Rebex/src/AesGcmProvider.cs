/*
 * Supplies AES-GCM cipher objects through ICipherFactory, handing out a factory only when the
 * platform can construct an AesGcm instance. Both factory methods build the same nested cipher
 * class and differ only in its decrypt flag. The cipher holds an AesGcm made from the key and a
 * tag buffer sized from the parameters. Process stores a nonce, Initialize stores associated data,
 * ProcessBlock copies an incoming tag into the buffer and ProcessFinal writes that buffer out.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Factory for AES-GCM encryptors and decryptors.
/// </summary>
internal class AesGcmProvider : ICipherFactory
{
    /// <summary>
    /// Returns null instead of throwing when AesGcm cannot be constructed, so callers must check
    /// the result before use.
    /// </summary>
    public static ICipherFactory Create()
    {
        // The probe uses a 128/8 = 16-byte key, the AES-128 size, and discards the instance.
        try
        {
            // Test whether this is supported.
            new System.Security.Cryptography.AesGcm(new byte[128 / 8]);
            return new AesGcmProvider();
        }
        catch (Exception)
        {
            // Not supported on this platform.
            return null;
        }
    }

    public AesGcmProvider() { }

    IDecryptor ICipherFactory.CreateDecryptor(byte[] key, AeadParameters parameters)
    {
        return new AesGcmCipher(key, parameters, decrypt: true);
    }

    IEncryptor ICipherFactory.CreateEncryptor(byte[] key, AeadParameters parameters)
    {
        return new AesGcmCipher(key, parameters, decrypt: false);
    }

    public class AesGcmCipher : IDecryptor, IBlockTransform, IDisposable, IEncryptor
    {
        private readonly System.Security.Cryptography.AesGcm _aead;
        private readonly bool _decrypt;
        private readonly int _tagLength;
        private readonly byte[] _tag;

        private byte[] _nonce;
        private byte[] _associatedData;

        private bool _disposed;

        public AesGcmCipher(byte[] key, AeadParameters parameters, bool decrypt)
        {
            if (parameters == null)
                throw new ArgumentNullException(nameof(parameters));

            _tagLength = parameters.AuthenticationTagLength;

            // The tag length is held in bytes but checked in bits, so a 16-byte tag is validated
            // as 128.
            Guard.CheckTagLength(_tagLength * 8, nameof(parameters));
            if (parameters.BlockSize != 16)
                throw ArgumentHelper.InvalidArgumentValue(nameof(parameters), parameters.BlockSize, "Unsupported block size.");

            _aead = new System.Security.Cryptography.AesGcm(key);
            _decrypt = decrypt;
            // The buffer is sized once; ProcessBlock fills it and ProcessFinal copies it out.
            _tag = new byte[_tagLength];
        }

        public int InputBlockSize
        {
            get
            {
                AssertNotDisposed();
                return 16;
            }
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless.
            if (!_disposed)
            {
                _aead.Dispose();
                _disposed = true;
            }
        }

        public void Process(byte[] nonce)
        {
            AssertNotDisposed();
            // Only the array reference is kept, so later changes to the caller's array are seen
            // here.
            _nonce = nonce;
        }

        public void ProcessBlock(byte[] input, int inputOffset, int inputCount)
        {
            AssertNotDisposed();

            // With a 16-byte tag, a 12-byte input throws.
            if (inputCount != _tagLength)
                throw new InvalidOperationException("Invalid authentication tag size.");

            Array.Copy(input, inputOffset, _tag, 0, inputCount);
        }

        /// <summary>
        /// Returns the tag length as the byte count written, so output needs that much room past
        /// outputOffset.
        /// </summary>
        public int ProcessFinal(byte[] output, int outputOffset)
        {
            AssertNotDisposed();
            _tag.CopyTo(output, outputOffset);
            return _tag.Length;
        }

        public void Initialize(byte[] data)
        {
            AssertNotDisposed();
            _associatedData = data;
        }

        private void AssertNotDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }
    }
}

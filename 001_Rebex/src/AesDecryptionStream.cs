/*
 * Reads an AES-encrypted entry laid out as salt, a two-byte password verifier, the payload and a
 * ten-byte authentication code. The key length chosen from the algorithm fixes the salt and header
 * sizes. The constructor reads the header at once through the base class, which calls ReadHeader
 * to derive the keys and check the verifier. Payload blocks then pass through DecryptBlock, which
 * feeds the ciphertext into the keyed hash before transforming it, and ReadFooter compares the
 * finished hash with the stored code.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using Rebex.IO.Compression;
using Rebex.Security.Cryptography;

/// <summary>
/// Processes AES-encrypted archive data with a password-derived key and an authentication code.
/// </summary>
internal class AesDecryptionStream : ZipEncryptionStream {
    readonly int saltLength;
    readonly int keyLength;
    ICryptoTransform transform;
    IHashAlgorithm hmac;
    byte[] password;

    internal AesDecryptionStream(Stream inner, ArchiveEncoding mode, EncryptionAlgorithm algorithm, byte[] password, long length, bool leaveOpen) : base(inner, mode, length, leaveOpen) {
        switch (algorithm) {
            case EncryptionAlgorithm.Aes128:
                keyLength = 16;
                break;
            case EncryptionAlgorithm.Aes192:
                keyLength = 24;
                break;
            case EncryptionAlgorithm.Aes256:
                keyLength = 32;
                break;
            default:
                throw ArgumentChecks.OutOfRange("algorithm", algorithm, "Invalid encryption algorithm.");
        }

        // The salt is half the key, so 8, 12 or 16 bytes; Aes256, for example, gives an 18-byte
        // header and a minimum data length of 18 + 10 = 28.
        saltLength = keyLength / 2;

        if (length < HeaderLength + FooterLength)
            throw new CryptographicException("Encrypted data is too short.");

        this.password = password;

        // Reading the header here makes a wrong password fail at construction rather than on the
        // first Read.
        if (CanRead)
            ReadDecryptedData(null, 0, 0);
    }

    protected override int HeaderLength {
        get { return saltLength + 2; }
    }

    protected override int FooterLength {
        get { return 10; }
    }

    protected override void DecryptBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        // The hash covers the ciphertext, so it is updated before the transform writes plaintext
        // into the output buffer.
        hmac.Update(inputBuffer, inputOffset, inputCount);

        if (transform.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset) != inputCount)
            throw new CryptographicException("Decryption failed.");
    }

    protected override void ReadHeader(byte[] buffer, int offset, int count) {
        if (count != HeaderLength)
            throw new InvalidOperationException("Header data has invalid length.");

        byte[] salt = new byte[saltLength];
        Array.Copy(buffer, 0, salt, 0, saltLength);

        // Successive GetBytes calls continue one derived byte sequence, so the encryption key,
        // authentication key and verifier are consecutive, non-overlapping slices; changing the
        // call order changes every value.
        var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 1000);
        byte[] encryptionKey = pbkdf2.GetBytes(keyLength);
        byte[] authenticationKey = pbkdf2.GetBytes(keyLength);
        byte[] verifier = pbkdf2.GetBytes(2);

        if (buffer[saltLength] != verifier[0] || buffer[saltLength + 1] != verifier[1])
            throw new CryptographicException("Specified password is incorrect or encrypted data is corrupted.");

        var provider = new HashProvider(HashingAlgorithmId.SHA1);
        provider.Encoding = SignatureEncoding.Asn1;
        provider.SetKey(authenticationKey);
        hmac = provider.CreateHash();

        transform = new AesCtrTransform(encryptionKey, 16);
        // The password is needed only for key derivation, so the reference is dropped once the
        // keys exist.
        password = null;
    }

    protected override void ReadFooter(byte[] buffer, int offset, int count) {
        if (count != FooterLength)
            throw new InvalidOperationException("Footer data has invalid length.");

        byte[] mac = hmac.ComputeHash();
        if (mac.Length < 10)
            throw new CryptographicException("Cannot retrieve MAC.");

        for (int i = 0; i < 10; i++) {
            if (mac[i] != buffer[i])
                throw new CryptographicException("Specified password is incorrect or encrypted data is corrupted.");
        }
    }

    /// <summary>
    /// ReadHeader assigns hmac just before transform, so a null transform means the header was
    /// never processed.
    /// </summary>
    protected override void Dispose() {
        if (transform != null) {
            transform.Dispose();
            hmac.Dispose();
        }

        base.Dispose();
    }
}

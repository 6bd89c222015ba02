/*
 * Encrypts a stream with AES under a password-derived key, adding a header of salt plus two
 * password-verification bytes and a trailer of ten MAC bytes. The constructor derives all key
 * material, and TransformStreamBase then calls GetHeaderBytes, EncryptBlock per chunk and
 * GetTrailerBytes once. The MAC is fed the encrypted output, so the trailer covers ciphertext.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Rebex.IO.Compression;

internal class AesEncryptStream : TransformStreamBase
{
    private readonly ICryptoTransform aes;
    private readonly IHashAlgorithm hmac;
    private readonly byte[] iv;

    internal AesEncryptStream(Stream innerStream, CompressionSettings mode, EncryptionAlgorithm algorithm, byte[] passwordBytes, bool leaveOpen)
        : base(innerStream, mode, leaveOpen)
    {
        Int32 keySize;
        // Key length in bytes; the salt is half of it, so Aes128 gives an 8-byte salt and Aes256 a
        // 16-byte salt.
        switch (algorithm)
        {
            case EncryptionAlgorithm.Aes128: keySize = 16; break;
            case EncryptionAlgorithm.Aes192: keySize = 24; break;
            case EncryptionAlgorithm.Aes256: keySize = 32; break;
            default:
                throw ArgumentHelper.CreateArgumentOutOfRange("algorithm", algorithm, "Invalid encryption algorithm.");
        }

        Int32 saltSizeInBytes = keySize / 2;

        var salt = AlgorithmFeatures.GenerateRandomBytes(saltSizeInBytes);
        // The three GetBytes calls must keep this order, since each continues the same derived
        // sequence: for Aes256 that is 32 key bytes, 32 MAC key bytes, then 2 verification bytes.
        var derivedBytes = new Rfc2898DeriveBytes(passwordBytes, salt, 1000);
        var encryptionKey = derivedBytes.GetBytes(keySize);
        var hmacKey = derivedBytes.GetBytes(keySize);
        var passwordVerificationBytes = derivedBytes.GetBytes(2);

        var hashProvider = new HashProvider(Rebex.Security.Cryptography.HashingAlgorithmId.SHA1);
        hashProvider.Mode = SignatureMode.Encoded2;
        hashProvider.SetKey(hmacKey);
        this.hmac = hashProvider.CreateHashAlgorithm();
        this.aes = new AesCtrTransform(encryptionKey, 16);

        // header
        this.iv = new byte[saltSizeInBytes + 2];
        // Header layout is salt then verification bytes, e.g. 16 + 2 = 18 bytes for Aes256.
        Array.Copy(salt, 0, this.iv, 0, saltSizeInBytes);
        Array.Copy(passwordVerificationBytes, 0, this.iv, saltSizeInBytes, 2);

        // iv must be filled before this call, because the Ready state fetches it through
        // GetHeaderBytes and writes it at once.
        if (this.CanWrite)
            this.EncryptInput(null, 0, 0);
    }

    protected override void EncryptBlock(Byte[] src, Int32 srcOffset, Int32 count, Byte[] dest, Int32 destOffset)
    {
        if (this.aes.TransformBlock(src, srcOffset, count, dest, destOffset) != count)
            throw new CryptographicException("Encryption failed.");

        this.hmac.Update(dest, destOffset, count);
    }

    protected override Byte[] GetHeaderBytes() => this.iv;

    protected override Byte[] GetTrailerBytes()
    {
        var mac = this.hmac.Finish2();
        if (mac.Length < 10)
            throw new CryptographicException("Cannot retrieve MAC.");

        // the first 10 bytes of the hash are used, not the rightmost ten
        var mac10B = new Byte[10];
        Array.Copy(mac, 0, mac10B, 0, 10);
        return mac10B;
    }

    protected override void Finish()
    {
        // The base writes the trailer, which finishes the MAC, so the transform is disposed and
        // the MAC reset only afterwards.
        base.Finish();

        if (this.aes != null)
        {
            this.aes.Dispose();
            this.hmac.Reset();
        }
    }
}

/*
 * Encrypts a stream with a key-based ZipCryptoEncryptor, prefixing a 12-byte encrypted header and
 * adding no trailer. The header is built in the constructor and, in write mode, written at once.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal class PasswordEncryptStream : TransformStreamBase
{
    private readonly ICryptoTransform decr;
    private readonly Byte[] init;

    internal PasswordEncryptStream(Stream innerStream, CompressionSettings mode, Byte[] key, UInt32 length, Boolean leaveOpen)
        : base(innerStream, mode, leaveOpen)
    {
        // Ten random bytes, encrypted into header positions 0 through 9.
        var add = AlgorithmFeatures.GenerateRandomBytes(10);

        this.decr = new ZipCryptoEncryptor(key);
        this.init = new Byte[12];

        this.decr.TransformBlock(add, 0, 10, this.init, 0);
        // The last two header bytes come from the top 16 bits of length: for 0x12345678, byte 10
        // is 0x34 and byte 11 is 0x12 before encryption.
        this.init[11] = (Byte)(length >> 24);
        this.init[10] = (Byte)(length >> 16);
        // Encrypted in place after bytes 0 to 9, so the encryptor handles the header in order.
        this.decr.TransformBlock(this.init, 10, 2, this.init, 10);

        if (this.CanWrite)
            this.EncryptInput(null, 0, 0);
    }

    protected override void EncryptBlock(Byte[] src, Int32 srcOffset, Int32 count, Byte[] dest, Int32 destOffset)
    {
        if (this.decr.TransformBlock(src, srcOffset, count, dest, destOffset) != count)
            throw new CryptographicException("Encryption failed.");
    }

    protected override Byte[] GetHeaderBytes()
        => this.init;

    protected override Byte[] GetTrailerBytes()
        => new Byte[0];

    protected override void Finish()
    {
        base.Finish();
        if (this.decr != null)
            this.decr.Dispose();
    }
}

/*
 * Reads an entry encrypted with the traditional password cipher, which has a twelve-byte header
 * and no footer. The constructor reads the header at once. ReadHeader decrypts it with the same
 * transform later used for the payload, so the cipher state carries on from the header into the
 * data. The last decrypted header byte is checked against the high byte of checkValue.
 */
using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Processes archive data encrypted with the traditional password-based scheme.
/// </summary>
internal class ZipCryptoStream : ZipEncryptionStream {
    ICryptoTransform transform;
    uint checkValue;

    internal ZipCryptoStream(Stream inner, ArchiveEncoding mode, byte[] password, long length, uint checkValue, bool leaveOpen) : base(inner, mode, length, leaveOpen) {
        if (length < HeaderLength + FooterLength)
            throw new CryptographicException("Encrypted data is too short.");

        transform = new ZipCryptoEncryptor(password);
        this.checkValue = checkValue;

        if (CanRead)
            ReadDecryptedData(null, 0, 0);
    }

    protected override int HeaderLength {
        get { return 12; }
    }

    protected override int FooterLength {
        get { return 0; }
    }

    protected override void DecryptBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        if (transform.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset) != inputCount)
            throw new CryptographicException("Decryption failed.");
    }

    protected override void ReadHeader(byte[] buffer, int offset, int count) {
        if (count != HeaderLength)
            throw new InvalidOperationException("Header data has invalid length.");

        DecryptBlock(buffer, 0, count, buffer, 0);

        // For example, a checkValue of 0x12345678 requires the twelfth decrypted header byte to be
        // 0x12; any other value is reported as a wrong password or corrupt data.
        if ((byte)(checkValue >> 24) != buffer[11])
            throw new CryptographicException("Specified password is incorrect or encrypted data is corrupted.");
    }

    protected override void ReadFooter(byte[] buffer, int offset, int count) {
        if (count != FooterLength)
            throw new InvalidOperationException("Footer data has invalid length.");
    }

    protected override void Dispose() {
        if (transform != null)
            transform.Dispose();

        base.Dispose();
    }
}

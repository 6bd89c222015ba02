/*
 * Decrypts byte by byte: each input byte is XORed with the next key-stream byte from
 * ZipCryptoTransform, and exactly inputCount bytes are written and returned.
 */
using System.Security.Cryptography;

internal class ZipCryptoDecryptor: ZipCryptoTransform
{
    public ZipCryptoDecryptor(byte[] key): base(key)
    {
    }

    public override int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        var remaining             = inputCount;

        while (remaining > 0)
        {
            byte b        = (byte)(inputBuffer[inputOffset++] ^ NextKeyStreamByte());
            outputBuffer[outputOffset++] = b;
            // Keys advance on the recovered plaintext byte, which is the XOR result here, so the
            // key sequence matches the encryptor's.
            UpdateKeys(b);
            remaining--;
        }
        return inputCount;
    }
}

/*
 * Encrypts byte by byte, XORing each input byte with the next key-stream byte and returning
 * inputCount.
 */
using System.Security.Cryptography;

internal class ZipCryptoEncryptor: ZipCryptoTransform
{
    public ZipCryptoEncryptor(byte[] key): base(key)
    {
    }

    public override int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        var remaining             = inputCount;
        
        while (remaining > 0)
        {
            byte b        = inputBuffer[inputOffset++];
            outputBuffer[outputOffset++] = (byte)(b ^ NextKeyStreamByte());
            // Keys advance on the original plaintext byte, not the ciphertext, so decryption can
            // reproduce the same key sequence.
            UpdateKeys(b);
            remaining--;
        }
        return inputCount;
    }
}

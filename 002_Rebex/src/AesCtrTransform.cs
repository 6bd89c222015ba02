/*
 * Implements AES in counter (CTR) mode as a byte-oriented ICryptoTransform. An ECB AES encryptor
 * turns a little-endian counter block into keystream blocks, and each input byte is XORed with the
 * next keystream byte. The counter and the read position in the current keystream block persist
 * across TransformBlock calls, so data can arrive in pieces of any size. TransformFinalBlock
 * processes the last piece and then resets the counter and position. Because XOR is its own
 * inverse, the same transform both encrypts and decrypts.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// Encrypting the same data twice with the same key produces the same keystream, because each
/// instance starts its counter from zero.
/// </summary>
internal class AesCtrTransform : ICryptoTransform, IDisposable
{
    private readonly int _blockSize;
    private ICryptoTransform _symmTransform;
    private byte[] _outBuff;
    private byte[] _inBuff;
    /// <summary>
    /// This is the index of the next unused byte in _outBuff. When it equals _blockSize, the
    /// current keystream block is used up.
    /// </summary>
    private int _outPtr;

    public AesCtrTransform(byte[] key, int blockSize)
    {
        // Starting at _blockSize marks the keystream as empty, so the first input byte makes the
        // code generate a keystream block.
        this._outPtr = blockSize;
        this._blockSize = blockSize;
        this._inBuff = new byte[blockSize];
        this._outBuff = new byte[blockSize];
        using (SymmetricAlgorithm algorithm = new Rebex.Security.Cryptography.SymmetricKeyAlgorithm(Rebex.Security.Cryptography.SymmetricKeyAlgorithmId.AES))
        {
            // ECB with no padding applies the raw block cipher to each counter block. CTR mode
            // supplies the chaining itself.
            algorithm.Mode = CipherMode.ECB;
            algorithm.Padding = PaddingMode.None;
            // The key size follows the key length, so a 16-byte key gives AES-128.
            algorithm.KeySize = key.Length * 8;
            algorithm.Key = key;
            this._symmTransform = algorithm.CreateEncryptor();
        }
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        for (int inputCountRest = inputCount; inputCountRest > 0; inputCountRest--)
        {
            if (this._outPtr == this._blockSize)
            {
                this._outPtr = 0;

                // increment the little-endian counter
                int i = 0;
                // Byte 0 is the least significant byte, and a carry moves on while a byte wraps to
                // zero. For example, {FF,00,..} becomes {00,01,..}. The counter is incremented
                // before it is encrypted, so the first keystream block comes from counter value 1.
                do
                {
                    this._inBuff[i]++;
                }
                while (this._inBuff[i] == 0 && ++i < this._inBuff.Length);

                // The encrypted counter becomes the next block of keystream, and _outPtr is
                // already back at 0.
                this._symmTransform.TransformBlock(this._inBuff, 0, this._inBuff.Length, this._outBuff, 0);
            }
            outputBuffer[outputOffset++] = (byte)(inputBuffer[inputOffset++] ^ this._outBuff[this._outPtr++]);
        }
        // Every input byte produces exactly one output byte, so the count returned always equals
        // inputCount.
        return inputCount;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] returnvalue = new byte[inputCount];
        this.TransformBlock(inputBuffer, inputOffset, inputCount, returnvalue, 0);
        // This restores the starting state, with an empty keystream and a zero counter, which lets
        // the instance be reused as CanReuseTransform reports.
        this._outPtr = this._blockSize;
        Array.Clear(this._inBuff, 0, this._inBuff.Length);
        return returnvalue;
    }

    public bool CanReuseTransform
    {
        get { return true; }
    }

    public bool CanTransformMultipleBlocks
    {
        get { return true; }
    }

    public int InputBlockSize
    {
        // A block size of 1 lets callers pass any length without padding.
        get { return 1; }
    }

    public int OutputBlockSize
    {
        get { return 1; }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (this._symmTransform != null)
            {
                this._symmTransform.Dispose();
                this._symmTransform = null;
                this._outBuff = null;
                this._inBuff = null;
            }
        }
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }
}

using System;
using System.Security.Cryptography;

// ReSharper disable InconsistentNaming

/// <summary>
/// The ChaCha20 stream cipher transform.
/// </summary>
internal class ChaCha20Transform : IBlockTransform, IDisposable
{
    /// <summary>
    /// Word layout: 0-3 constants, 4-11 the key, 12 the block counter, 13-15 the nonce. Only word
    /// 12 changes after construction, once per keystream block.
    /// </summary>
    private readonly uint[] state;
    private readonly uint[] input = new uint[16];
    private readonly byte[] output = new byte[64];

    /// <summary>
    /// Initializes a new instance of the <see cref="ChaCha20Transform"/> class.
    /// </summary>
    /// <param name="key">The 256-bit key.</param>
    /// <param name="nonce">The 96-bit nonce.</param>
    /// <param name="counter">The counter.</param>
    /// <exception cref="System.ArgumentException">
    /// key
    /// or
    /// nonce
    /// </exception>
    /// <exception cref="System.Security.Cryptography.CryptographicException">
    /// Algorithm not supported in FIPS-compliant mode.
    /// </exception>
    public ChaCha20Transform(byte[] key, byte[] nonce, int counter)
    {
        if (key.Length != 32)
            throw new ArgumentException(nameof(key),
                "Key must have " + 32 + " bytes");
        if (nonce.Length != 12)
            throw new ArgumentException(nameof(nonce),
                "Nonce must have " + 12 + " bytes");
        if (AlgorithmFeatures.IsFipsCompatible)
            throw new CryptographicException("Algorithm not supported in FIPS-compliant mode.");

        // https://tools.ietf.org/html/draft-irtf-cfrg-chacha20-poly1305-10#section-2.3
        state = new uint[]
        {
            0x61707865, 0x3320646e, 0x79622d32, 0x6b206574,
            BufferUtil.ReadUInt32(key, 0),
            BufferUtil.ReadUInt32(key, 4),
            BufferUtil.ReadUInt32(key, 8),
            BufferUtil.ReadUInt32(key, 12),
            BufferUtil.ReadUInt32(key, 16),
            BufferUtil.ReadUInt32(key, 20),
            BufferUtil.ReadUInt32(key, 24),
            BufferUtil.ReadUInt32(key, 28),
            (uint) counter,
            BufferUtil.ReadUInt32(nonce, 0),
            BufferUtil.ReadUInt32(nonce, 4),
            BufferUtil.ReadUInt32(nonce, 8)
        };
    }

    /// <summary>
    /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
    /// </summary>
    public void Dispose()
    {
        // Wipes the key, the working words and the last keystream block. The instance is not fit
        // for use after this.
        Array.Clear(state, 0, 16);
        Array.Clear(input, 0, 16);
        Array.Clear(output, 0, 64);
    }

    /// <summary>
    /// Transforms a block-aligned region of the input buffer and copies the result in the output buffer.
    /// </summary>
    /// <param name="inputBuffer">The input to transform.</param>
    /// <param name="inputOffset">The offset into the input byte array from which to begin using data.</param>
    /// <param name="inputCount">The number of bytes of input to use as data.</param>
    /// <param name="outputBuffer">The output to which to write transformed data.</param>
    /// <param name="outputOffset">The offset into the output byte array from which to begin writing data.</param>
    /// <returns>The number of bytes transformed.</returns>
    /// <exception cref="System.ArgumentException">inputCount must be divisible by 64</exception>
    public int TransformFinalBlockAligned(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // Only whole 64-byte multiples pass; 128 is accepted, 100 throws.
        if (inputCount % InputBlockSize > 0)
            throw new ArgumentException("inputCount must be divisible by " + InputBlockSize);

        return TransformFinalBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }

    /// <summary>
    /// Transforms the specified region of the input buffer and returns the result in a new buffer.
    /// </summary>
    /// <param name="inputBuffer">The input to transform.</param>
    /// <param name="inputOffset">The offset into the input byte array from which to begin using data.</param>
    /// <param name="inputCount">The number of bytes of input to use as data.</param>
    /// <returns>Transformed buffer</returns>
    public byte[] TransformAndReturn(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        // This local hides the keystream field `output`; the field is still the one used in the
        // XOR.
        var output = new byte[inputCount];
        TransformFinalBlock(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
    }


    /// <summary>
    /// Transforms the specified region of the input byte array into the output byte array.
    /// </summary>
    /// <param name="inputBuffer"></param>
    /// <param name="inputOffset"></param>
    /// <param name="inputCount"></param>
    /// <param name="outputBuffer"></param>
    /// <param name="outputOffset"></param>
    /// <returns>
    /// The number of bytes transformed.
    /// </returns>
    public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer,
        int outputOffset)
    {
        ArgumentValidator.ValidateInputRange(inputBuffer, nameof(inputBuffer), inputOffset, nameof(inputOffset),
            inputCount, nameof(inputCount));
        ArgumentValidator.ValidateBufferRange(outputBuffer, outputOffset, inputCount);

        // Here `input` is a byte offset that hides the `input` field. Every pass draws a whole new
        // keystream block, even for a short last block, and the unused tail is dropped. So a
        // following call starts on a fresh block. For example, 100 bytes takes two blocks and the
        // counter goes up by 2.
        for (var input = inputOffset; input < inputOffset + inputCount; input += InputBlockSize)
        {
            GenerateKeyStreamBlock();

            // Only the last block can be short: with 100 bytes, the second pass covers 100 - 64 =
            // 36 bytes.
            var blockLength = Math.Min(InputBlockSize, inputOffset + inputCount - input);

            BufferUtil.Xor(inputBuffer, input, output, 0, outputBuffer, outputOffset, blockLength);

            // Moves a full block even after a short last block; the loop ends there, so the
            // overshoot is never used.
            outputOffset += InputBlockSize;
        }

        // When inputCount is 0 the loop never runs and the counter stays where it was.
        return inputCount;
    }

    /// <summary>
    /// Gets the input block size.
    /// </summary>
    /// <value>
    /// The input block size in bytes.
    /// </value>
    public int InputBlockSize => 64;

    /// <summary>
    /// Gets the output block size.
    /// </summary>
    /// <value>
    /// The output block size in bytes.
    /// </value>
    public int OutputBlockSize => 64;

    /// <summary>
    /// Gets a value indicating whether multiple blocks can be transformed.
    /// </summary>
    /// <value>
    /// <c>true</c> if multiple blocks can be transformed; otherwise, <c>false</c>.
    /// </value>
    public bool CanTransformMultipleBlocks => true;

    /// <summary>
    /// Gets a value indicating whether the current transform can be reused.
    /// </summary>
    /// <value>
    /// <c>true</c> if the current transform can be reused; otherwise, <c>false</c>.
    /// </value>
    public bool CanReuseTransform => false;

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <exception cref="System.NotSupportedException"></exception>
    public void Initialize(byte[] data) => throw new NotSupportedException();

    /// <summary>
    /// Not supported.
    /// </summary>
    /// <exception cref="System.NotSupportedException"></exception>
    public void Process(byte[] data) => throw new NotSupportedException();

    /// <summary>
    /// ChaCha quarter round 
    /// </summary>
    public static void QuarterRound(ref uint a, ref uint b, ref uint c, ref uint d) =>
        ApplyQuarterRound(ref a, ref b, ref c, ref d);

    /// <summary>
    /// Each step is add, XOR, then rotate left by 16, 12, 8 and 7. The rotations are written as
    /// shift pairs, which is exact because uint shifts fill with zeros.
    /// </summary>
    private static void ApplyQuarterRound(ref uint a, ref uint b, ref uint c, ref uint d)
    {
        a += b;
        d ^= a;
        d = (d << 16) | (d >> 16);
        c += d;
        b ^= c;
        b = (b << 12) | (b >> 20);
        a += b;
        d ^= a;
        d = (d << 8) | (d >> 24);
        c += d;
        b ^= c;
        b = (b << 7) | (b >> 25);
    }

    /// <summary>
    /// Four column quarter rounds, then four diagonal ones, make one double round; ten calls in
    /// GenerateKeyStreamBlock give the 20 rounds.
    /// </summary>
    private static void QuarterRound(uint[] x)
    {
        ApplyQuarterRound(ref x[0], ref x[4], ref x[8], ref x[12]);
        ApplyQuarterRound(ref x[1], ref x[5], ref x[9], ref x[13]);
        ApplyQuarterRound(ref x[2], ref x[6], ref x[10], ref x[14]);
        ApplyQuarterRound(ref x[3], ref x[7], ref x[11], ref x[15]);
        ApplyQuarterRound(ref x[0], ref x[5], ref x[10], ref x[15]);
        ApplyQuarterRound(ref x[1], ref x[6], ref x[11], ref x[12]);
        ApplyQuarterRound(ref x[2], ref x[7], ref x[8], ref x[13]);
        ApplyQuarterRound(ref x[3], ref x[4], ref x[9], ref x[14]);
    }

    /// <summary>
    /// Generates a one-time key from the first keystream block
    /// </summary>
    /// <param name="key">256-bit key</param>
    /// <param name="nonce">96-bit nonce</param>
    /// <returns>256-bit one-time key</returns>
    public static byte[] GenerateOneTimeKey(byte[] key, byte[] nonce)
    {
        // Counter 0 means the one-time key comes from the first block of this key and nonce.
        var cha = new ChaCha20Transform(key, nonce, 0);
        cha.GenerateKeyStreamBlock();
        var subkey = new byte[32];
        // Copies the first 32 bytes of the byte buffer `output`, the serialized keystream block,
        // into a 32-byte key.
        Array.Copy(cha.output, 0, subkey, 0, 32);
        return subkey;
    }

    /// <summary>
    /// Generates the next keystream block
    /// and advances the block counter
    /// </summary>
    public void GenerateKeyStreamBlock()
    {
        // Rounds run on a copy so that `state` still holds the starting words for the add-back
        // below.
        Array.Copy(state, input, 16);
        for (var j = 0; j < 10; j++)
            QuarterRound(input);
        // Adding the starting words back after the rounds is what stops the rounds from being run
        // backwards to recover the key.
        for (var i = 0; i < 16; i++) 
            input[i] += state[i];
        for (var i = 0; i < 16; i++)
            BufferUtil.WriteInt32((int) input[i], output, i * 4);

        // Moves to the next block, so keystream is never reused within one instance. Word 12 is a
        // uint, so a negative counter passed in starts high; for example, -1 becomes 0xFFFFFFFF.
        state[12]++;
    }

    /// <summary>
    /// Encrypts the content with ChaCha20
    /// </summary>
    /// <param name="key"></param>
    /// <param name="counter"></param>
    /// <param name="nonce"></param>
    /// <param name="content"></param>
    /// <returns></returns>
    public static byte[] Encrypt(byte[] key, int counter, byte[] nonce, byte[] content)
    {
        // XOR with the keystream undoes itself, so this call also decrypts with the same key,
        // nonce and counter.
        var chacha = new ChaCha20Transform(key, nonce, counter);
        var buffer = new byte[content.Length];
        chacha.TransformFinalBlock(content, 0, content.Length, buffer, 0);
        return buffer;
    }
}

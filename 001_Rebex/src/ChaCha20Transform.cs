/*
 * Encrypts or decrypts by XORing data with a ChaCha keystream built from a 32-byte key, a 12-byte
 * nonce and a 32-bit block counter. The constructor fixes a 16-word state. GenerateKeyStreamBlock
 * scrambles a copy of that state, adds the state back, writes out 64 keystream bytes and advances
 * the counter word. TransformFinalBlock calls it once per 64 bytes of input. Because the counter
 * lives in the shared state, a later call continues the stream from the next whole block.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// Provides a managed implementation of the ChaCha stream cipher.
/// </summary>
internal class ChaCha20Transform : ICipherTransform, IDisposable
{
    /// <summary>
    /// state is the input block, and its word 12 is the counter. workingState is a scratch copy
    /// that the rounds overwrite.
    /// </summary>
    private readonly uint[] state, /* state */
                            workingState;             /* stream */


    /// <summary>
    /// Holds the 64 bytes of the block most recently produced by GenerateKeyStreamBlock.
    /// </summary>
    private readonly byte[] keyStream;


    /// <summary>
    /// The counter is cast to uint, so -1 becomes 0xFFFFFFFF.
    /// </summary>
    public ChaCha20Transform(byte[] key, byte[] nonce, int counter)
    {
        if (key.Length != 32)
            throw new ArgumentException("Key must have " + 32 + " bytes", "key");
        if (nonce.Length != 12)
            throw new ArgumentException("Nonce must have " + 12 + " bytes", "nonce");
        if (ConfigWarnings.FipsMode)
            throw new CryptographicException("Algorithm not supported in FIPS-compliant mode.");

        workingState = new uint[16];
        keyStream = new byte[64];
        state = new uint[16] {
            0x61707865, 0x3320646e, 0x79622d32, 0x6b206574, // "expand 32-byte k"
            ArrayCopier.ReadUInt32LittleEndian(key,  0), ArrayCopier.ReadUInt32LittleEndian(key,  4), ArrayCopier.ReadUInt32LittleEndian(key,  8), ArrayCopier.ReadUInt32LittleEndian(key, 12),
            ArrayCopier.ReadUInt32LittleEndian(key, 16), ArrayCopier.ReadUInt32LittleEndian(key, 20), ArrayCopier.ReadUInt32LittleEndian(key, 24), ArrayCopier.ReadUInt32LittleEndian(key, 28),
            (uint)counter, ArrayCopier.ReadUInt32LittleEndian(nonce,  0), ArrayCopier.ReadUInt32LittleEndian(nonce,  4), ArrayCopier.ReadUInt32LittleEndian(nonce,  8)
        };
    }


    /// <summary>
    /// Zeroes the key, nonce and keystream words held by this instance.
    /// </summary>
    public void Dispose()
    {
        Array.Clear(state, 0, 16);
        Array.Clear(workingState, 0, 16);
        Array.Clear(keyStream, 0, 64);
    }


    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // Only multiples of 64 are accepted here. A shorter tail has to go through
        // TransformFinalBlock.
        if ((inputCount % (InputBlockSize)) > 0)
            throw new ArgumentException("inputCount must be divisible by " + InputBlockSize);

        return TransformFinalBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }


    /// <summary>
    /// Allocates an output array as long as the input and returns it.
    /// </summary>
    public byte[] TransformFinalBlock2(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] output = new byte[inputCount];
        TransformFinalBlock(inputBuffer, inputOffset, inputCount, output, 0);

        return output;
    }


    /// <summary>
    /// Transforms the specified region of the input byte array and copies the resulting transform to the specified region of the output byte array.
    /// </summary>
    public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        int                inputEndOffset = inputOffset + inputCount,
                           inputPosition = inputOffset,
                           outputPosition = outputOffset,
                           numBytes;
        ArgumentValidator.CheckBufferRange(inputBuffer, "inputBuffer", inputOffset, "inputOffset", inputCount, "inputCount");
        ArgumentValidator.CheckBuffer(outputBuffer, outputOffset, inputCount);

        // Example: 100 input bytes take two passes, using 64 bytes and then 36 bytes, and the
        // counter advances by 2.
        while (inputPosition < inputEndOffset)
        {
            GenerateKeyStreamBlock();

            numBytes = System.Math.Min(InputBlockSize, inputEndOffset - inputPosition);
            ArrayCopier.Xor(inputBuffer, inputPosition, keyStream, 0, outputBuffer, outputPosition, numBytes);

            // On the last partial pass both positions still advance by 64, which only ends the
            // loop. The unused keystream bytes are dropped, so the next call starts on a fresh
            // block.
            inputPosition += InputBlockSize;
            outputPosition += InputBlockSize;
        }

        return inputCount;
    }


    public int InputBlockSize { get { return 64; } }
    public int OutputBlockSize { get { return 64; } }
    public bool CanTransformMultipleBlocks { get { return true; } }
    /// <summary>
    /// The counter has advanced, so the transform cannot be restarted from its start.
    /// </summary>
    public bool CanReuseTransform { get { return false; } }


    /// <summary>
    /// The key and nonce are fixed at construction.
    /// </summary>
    public void SetKey(byte[] key) { throw new NotSupportedException(); }
    public void SetIv(byte[] iv) { throw new NotSupportedException(); }


    public static void QuarterRound(ref uint a, ref uint b, ref uint c, ref uint d) { QuarterRoundCore(ref a, ref b, ref c, ref d); }

    private static void QuarterRoundCore(ref uint a, ref uint b, ref uint c, ref uint d)
    {
        // Each shift pair sums to 32, so each pair is a left rotation, here by 16, 12, 8 and then
        // 7 bits.
        a += b; d ^= a; d = d << 16 | d >> 16;
        c += d; b ^= c; b = b << 12 | b >> 20;
        a += b; d ^= a; d = d <<  8 | d >> 24;
        c += d; b ^= c; b = b <<  7 | b >> 25;
    }


    /// <summary>
    /// The first four quarter rounds mix columns and the last four mix diagonals.
    /// </summary>
    private static void DoubleRound(uint[] x)
    {
        QuarterRoundCore(ref x[ 0], ref x[ 4], ref x[ 8], ref x[12]);
        QuarterRoundCore(ref x[ 1], ref x[ 5], ref x[ 9], ref x[13]);
        QuarterRoundCore(ref x[ 2], ref x[ 6], ref x[10], ref x[14]);
        QuarterRoundCore(ref x[ 3], ref x[ 7], ref x[11], ref x[15]);

        QuarterRoundCore(ref x[ 0], ref x[ 5], ref x[10], ref x[15]);
        QuarterRoundCore(ref x[ 1], ref x[ 6], ref x[11], ref x[12]);
        QuarterRoundCore(ref x[ 2], ref x[ 7], ref x[ 8], ref x[13]);
        QuarterRoundCore(ref x[ 3], ref x[ 4], ref x[ 9], ref x[14]);
    }


    /// <summary>
    /// Uses block 0 and reads workingState, which after the call holds the final block words, then
    /// takes 32 bytes from it.
    /// </summary>
    public static byte[] GeneratePolyKey(byte[] key, byte[] nonce)
    {
        byte[]       out128;
        ChaCha20Transform chacha = new ChaCha20Transform(key, nonce, 0);

        chacha.GenerateKeyStreamBlock();
        out128 = new byte[32];
        Poly1305Encoding.WriteWords(chacha.workingState, 0, out128);

        return out128;
    }


    public void GenerateKeyStreamBlock()
    {
        int i;
        // The copy keeps state intact for the feed-forward addition below.
        System.Array.Copy(state, workingState, 16);

        // Ten double rounds give twenty rounds.
        for (i = 0; i < 10; i++)
            DoubleRound(workingState);

        // This addition wraps modulo 2^32.
        for (i = 0; i < 16; i++)
            workingState[i] += state[i];

        for (i = 0; i < 16; i++)
            ArrayCopier.WriteInt32LittleEndian((int)workingState[i], keyStream, i * 4);

        // In C#'s default unchecked context the counter wraps from 0xFFFFFFFF to 0.
        state[12]++;
    }


    /// <summary>
    /// One-shot helper that runs a single message starting at the given block counter.
    /// </summary>
    public static byte[] Process(byte[] key, int counter, byte[] nonce, byte[] input)
    {
        byte[]       out68;
        ChaCha20Transform chacha = new ChaCha20Transform(key, nonce, counter);

        out68 = new byte[input.Length];
        chacha.TransformFinalBlock(input, 0, input.Length, out68, 0);

        return out68;
    }
}

using System;

/// <summary>
/// Hashes 64-byte blocks with 32-bit words. The constructor flag picks the 256-bit output and its
/// initial state when true, or the 224-bit output when false. Both variants share the same block
/// function and differ only in the starting words and how many of them are written out.
/// </summary>
internal class Sha256Algorithm : BlockHashAlgorithm
{
    /// <summary>
    /// Round constants, one per round. ProcessBlock indexes this with the round number, so it must
    /// hold exactly 64 entries.
    /// </summary>
    private static uint[] constants =
    {
        0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5, 0xd807aa98, 0x12835b01,
        0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174, 0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc,
        0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da, 0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147,
        0x06ca6351, 0x14292967, 0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
        0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070, 0x19a4c116, 0x1e376c08,
        0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3, 0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208,
        0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2,
    };

    // Private variables
    private uint m_a;
    private uint m_b;
    private uint m_c;
    private uint m_d;
    private uint m_e;
    private uint m_f;
    private uint m_g;
    private uint m_h;
    /// <summary>
    /// Message schedule of 64 words, reused for every block so no array is allocated per block. It
    /// is overwritten in full by each ProcessBlock call.
    /// </summary>
    private uint[] m_chunk;
    private bool isFinal;
    private int size;

    protected override byte[] CompleteHash()
    {
        // HashSize is 224 or 256 bits, so the buffer is 28 or 32 bytes. With 28 bytes only seven
        // words fit, which is why the write of m_h is guarded below.
        var hash = new byte[HashSize / 8];

        WriteHashSegment(hash, 0, m_a);
        WriteHashSegment(hash, 4, m_b);
        WriteHashSegment(hash, 8, m_c);
        WriteHashSegment(hash, 12, m_d);
        WriteHashSegment(hash, 16, m_e);
        WriteHashSegment(hash, 20, m_f);
        WriteHashSegment(hash, 24, m_g);
        // For the 224-bit variant m_h is dropped. Writing it at offset 28 into a 28-byte array
        // would throw.
        if (isFinal)
        {
            WriteHashSegment(hash, 28, m_h);
        }

        return hash;
    }


    // Constructor
    public Sha256Algorithm(bool isFinal)
    {
        this.isFinal = isFinal;
        // HashSize is derived from this field, so the output length and the guard in CompleteHash
        // depend on the same flag.
        size = isFinal ? 256 : 224;

        m_chunk = new uint[64];

        // Runs only after m_chunk is allocated, because InitializeState clears that array.
        this.InitializeState();                  // Initializes the hash
    }

    /// <summary>
    /// Gets an unsigned 32-bit integer from bytes.
    /// Method takes 4 bytes from array, begining at position (represented by integer reference).
    /// First of 4 is High byte, then it goes Low byte.
    /// On first byte from array there is shift left 24 bits. On a second there is 16 bits, third is 8 bits and fourth is 0 bits.
    /// Results are on befor mentioned position ORed in variabe that will be returned.
    /// And position (pointer integer) is after 4-th byte from byte array in integer variable is set, so next time this method is called we don't need to update it.
    /// </summary>
    /// <param name="bytes">An array that we get bytes from. Only 4 bytes are used.</param>
    /// <param name="position">An integer that points to a place where from byte in the array this method needs to start.</param>
    /// <returns>Unsigned 32-bit integer (uint).</returns>
    private uint GetDword(byte[] bytes, ref int position)
    {
        // Big-endian read that advances position by 4. For example, bytes 01 02 03 04 give
        // 0x01020304. The caller must leave 4 readable bytes at position.
        return ((uint)((bytes[position++]) << 24)
            | (uint)((bytes[position++]) << 16)
            | (uint)((bytes[position++]) << 8)
            | (uint)(bytes[position++]));
    }

    /// <summary>
    ///     Resets the internal state of the hash so it can be used again. Called from the constructor.
    /// </summary>
    public override void InitializeState()
    {
        // The base reset runs first, then the schedule and working words are reset. This lets a
        // used instance start a new digest.
        base.InitializeState();
        Array.Clear(m_chunk, 0, m_chunk.Length);

        // Inicjalizacja zmiennych
        if (!isFinal)
        {
            m_a = 0xc1059ed8;
            m_b = 0x367cd507;
            m_c = 0x3070dd17;
            m_d = 0xf70e5939;
            m_e = 0xffc00b31;
            m_f = 0x68581511;
            m_g = 0x64f98fa7;
            m_h = 0xbefa4fa4;
        }
        else
        {
            m_a = 0x6a09e667;
            m_b = 0xbb67ae85;
            m_c = 0x3c6ef372;
            m_d = 0xa54ff53a;
            m_e = 0x510e527f;
            m_f = 0x9b05688c;
            m_g = 0x1f83d9ab;
            m_h = 0x5be0cd19;
        }
    }

    public override int HashSize => size;
    /// <summary>
    /// A 64-byte block with an 8-byte length field means every padded message ends on a 64-byte
    /// boundary.
    /// </summary>
    protected override int BlockSize => 64;
    protected override int LengthFieldSize => 8;

    /// <summary>
    /// Processes one 64-byte chunk.
    /// This method is core of SHA-256 and is described in details in [FIPS PUB 180.4].
    /// </summary>
    /// <param name="bytesToProcess">Bytes holding the 64-byte chunk that will be processed.</param>
    /// <param name="currentChunkPosition">Start of 64-byte chunk.</param>
    protected override void ProcessBlock(byte[] bytesToProcess, int currentChunkPosition)
    {
        // This aliases the shared schedule array. Every slot from 0 to 63 is written before it is
        // read, so stale data from the previous block never leaks into this one.
        var w = m_chunk;

        //Prepare mesage schedule
        // Creating first 16 uints from 64-byte array.
        for (int i = 0; i < 16; i++)
        {
            // 1. from bytes are creating unsigned integer each 4 byte and writes it to array W. 
            w[i] = GetDword(bytesToProcess, ref currentChunkPosition);    // method GetDword
        }
        //Fills rest 48 uints of the message chedule. Number 16 because there is first 16 4-byte uints already.
        for (int i = 16; i < 64; i++)
        {
            // 2. d.
            w[i] = Theta1Small(w[i - 2]) + w[i - 7] + Theta0Small(w[i - 15]) + w[i - 16];
        }


        // 3. Initilize variable for 64 rounds
        // Sets delegates to variables with values from registers.
        uint localA = m_a;
        uint localB = m_b;
        uint localC = m_c;
        uint localD = m_d;
        uint localE = m_e;
        uint localF = m_f;
        uint localG = m_g;
        uint localH = m_h;

        // Process in every loop 4-byte data. And we are doing 64 rounds for complete 64 byte chunk.
        for (int i = 0; i < 64; i++)
        {
            // 4. - 2. Two temporary 4-byte variables T1 and T2.
            uint temp1 = localH + Sigma1(localE)
                                + PH(localE, localF, localG) + constants[i] + w[i];
            uint temp2 = Sigma0(localA) + Ma(localA, localB, localC);

            // 4. - 3.
            // Shift register variables every round.
            localH = localG;
            localG = localF;
            localF = localE;
            localE = localD + temp1;
            localD = localC;
            localC = localB;
            localB = localA;
            localA = temp1 + temp2;
        }

        // 5. - 1.
        // Add all variables in every round to register values.
        m_a += localA;
        m_b += localB;
        m_c += localC;
        m_d += localD;
        m_e += localE;
        m_f += localF;
        m_g += localG;
        m_h += localH;
    }

    /// <summary>
    /// Method takes 4 bytes from unsigned integer and writes them as byte array in Big-Endian style.
    /// At first writes High byte, then it goes Low byte.
    /// For getting High byte is uint shift right 24 bits and that is writen in array.
    /// Second byte is from 16 bits, third is from 8 bits and fourth is from 0 bits.
    /// Position in array is pointed to with integer variable and after operation with uint value it is returned to new state (after 4-th byte).
    /// </summary>
    /// <param name="arrayTo">Byte array to write bytes in.</param>
    /// <param name="position">An integer that points to a place where from byte in the array this method needs to start.</param>
    /// <param name="valueFrom">Unsigned 32-bit integer (uint) that will be converted in byte array.</param>
    private void WriteHashSegment(byte[] arrayTo, int position, uint valueFrom)
    {
        arrayTo[position++] = (byte)(valueFrom >> 24);
        arrayTo[position++] = (byte)(valueFrom >> 16);
        arrayTo[position++] = (byte)(valueFrom >> 8);
        arrayTo[position++] = (byte)(valueFrom >> 0);
    }

    /// <summary>
    /// Theta "one" uppercase big function (Θ1{256}).
    /// </summary>
    /// <param name="x">bytes in which will be shifted</param>
    /// <returns></returns>
    private uint Theta1Small(uint x)
    {
        // Each (x >> n | x << (32 - n)) pair is a right rotation by n. The final term is a plain
        // shift with no wrap-around part.
        return (x >> 17 | x << 15) ^ (x >> 19 | x << 13) ^ (x >> 10);
    }

    /// <summary>
    /// Theta "zero" uppercase big function (Θ0{256}).
    /// </summary>
    /// <param name="x">bytes in which will be shifted</param>
    /// <returns></returns>
    private uint Theta0Small(uint x)
    {
        return (x >> 7 | x << 25) ^ (x >> 18 | x << 14) ^ (x >> 3);
    }

    /// <summary>
    /// Zigma (i) uppercase big function (Σ{256}).
    /// </summary>
    /// <param name="x">bytes in which will be shifted</param>
    /// <returns></returns>
    private uint Sigma1(uint x)
    {
        return (x >> 6 | x << 26) ^ (x >> 11 | x << 21) ^ (x >> 25 | x << 7);
    }

    /// <summary>
    /// Zigma (zero) uppercase big function (Σ{256}).
    /// </summary>
    /// <param name="x">bytes in which will be shifted</param>
    /// <returns></returns>
    private uint Sigma0(uint x)
    {
        return (x >> 2 | x << 30) ^ (x >> 13 | x << 19) ^ (x >> 22 | x << 10);
    }

    /// <summary>
    /// Ch (x, y, z) function (ch64).
    /// </summary>
    /// <param name="x">Bytes X.</param>
    /// <param name="y">Bytes Y.</param>
    /// <param name="z">Bytes Z.</param>
    /// <returns></returns>
    private uint PH(uint x, uint y, uint z)
    {
        // For each bit, x selects between y (when 1) and z (when 0).
        return (x & y) ^ (~x & z);
    }

    /// <summary>
    /// Ma (x, y, z) function (ma512).
    /// </summary>
    /// <param name="x">Bytes X.</param>
    /// <param name="y">Bytes Y.</param>
    /// <param name="z">Bytes Z.</param>
    /// <returns></returns>
    private uint Ma(uint x, uint y, uint z)
    {
        // For each bit, the result is the majority value of x, y and z.
        return (x & y) ^ (x & z) ^ (y & z);
    }
}

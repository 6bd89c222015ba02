using System;

/// <summary>
/// The 64-bit counterpart: 128-byte blocks, 80 rounds and 64-bit words. The constructor flag picks
/// 512-bit output when true, or 384-bit output when false.
/// </summary>
internal class Sha512Algorithm : BlockHashAlgorithm
{
    /// <summary>
    /// Round constants for the 80 rounds. The table must hold exactly 80 entries.
    /// </summary>
    private static ulong[] constants =
    {
        0x428a2f98d728ae22, 0x7137449123ef65cd, 0xb5c0fbcfec4d3b2f, 0xe9b5dba58189dbbc, 0x3956c25bf348b538,
        0x59f111f1b605d019, 0x923f82a4af194f9b, 0xab1c5ed5da6d8118, 0xd807aa98a3030242, 0x12835b0145706fbe,
        0x243185be4ee4b28c, 0x550c7dc3d5ffb4e2, 0x72be5d74f27b896f, 0x80deb1fe3b1696b1, 0x9bdc06a725c71235,
        0xc19bf174cf692694, 0xe49b69c19ef14ad2, 0xefbe4786384f25e3, 0x0fc19dc68b8cd5b5, 0x240ca1cc77ac9c65,
        0x2de92c6f592b0275, 0x4a7484aa6ea6e483, 0x5cb0a9dcbd41fbd4, 0x76f988da831153b5, 0x983e5152ee66dfab,
        0xa831c66d2db43210, 0xb00327c898fb213f, 0xbf597fc7beef0ee4, 0xc6e00bf33da88fc2, 0xd5a79147930aa725,
        0x06ca6351e003826f, 0x142929670a0e6e70, 0x27b70a8546d22ffc, 0x2e1b21385c26c926, 0x4d2c6dfc5ac42aed,
        0x53380d139d95b3df, 0x650a73548baf63de, 0x766a0abb3c77b2a8, 0x81c2c92e47edaee6, 0x92722c851482353b,
        0xa2bfe8a14cf10364, 0xa81a664bbc423001, 0xc24b8b70d0f89791, 0xc76c51a30654be30, 0xd192e819d6ef5218,
        0xd69906245565a910, 0xf40e35855771202a, 0x106aa07032bbd1b8, 0x19a4c116b8d2d0c8, 0x1e376c085141ab53,
        0x2748774cdf8eeb99, 0x34b0bcb5e19b48a8, 0x391c0cb3c5c95a63, 0x4ed8aa4ae3418acb, 0x5b9cca4f7763e373,
        0x682e6ff3d6b2b8a3, 0x748f82ee5defb2fc, 0x78a5636f43172f60, 0x84c87814a1f0ab72, 0x8cc702081a6439ec,
        0x90befffa23631e28, 0xa4506cebde82bde9, 0xbef9a3f7b2c67915, 0xc67178f2e372532b, 0xca273eceea26619c,
        0xd186b8c721c0c207, 0xeada7dd6cde0eb1e, 0xf57d4f7fee6ed178, 0x06f067aa72176fba, 0x0a637dc5a2c898a6,
        0x113f9804bef90dae, 0x1b710b35131c471b, 0x28db77f523047d84, 0x32caab7b40c72493, 0x3c9ebe0a15c9bebc,
        0x431d67c49c100d4c, 0x4cc5d4becb3e42b6, 0x597f299cfc657e2a, 0x5fcb6fab3ad6faec, 0x6c44198c4a475817,
    };

    // Private variables
    private ulong m_a;
    private ulong m_b;
    private ulong m_c;
    private ulong m_d;
    private ulong m_e;
    private ulong m_f;
    private ulong m_g;
    private ulong m_h;
    /// <summary>
    /// Holds 80 words: 16 read from the block and 64 derived from them.
    /// </summary>
    private ulong[] m_chunk;
    private bool isFinal;
    private int size;

    protected override byte[] CompleteHash()
    {
        // The buffer is 48 or 64 bytes. At 48 bytes only six words fit, so m_g and m_h are written
        // only for the 512-bit variant.
        var hash = new byte[HashSize / 8];

        WriteHashSegment(hash, 0, m_a);
        WriteHashSegment(hash, 8, m_b);
        WriteHashSegment(hash, 16, m_c);
        WriteHashSegment(hash, 24, m_d);
        WriteHashSegment(hash, 32, m_e);
        WriteHashSegment(hash, 40, m_f);
        if (isFinal)
        {
            WriteHashSegment(hash, 48, m_g);
            WriteHashSegment(hash, 56, m_h);
        }

        return hash;
    }


    // Constructor
    public Sha512Algorithm(bool isFinal)
    {
        this.isFinal = isFinal;
        // This sets HashSize and, through the flag, how many state words CompleteHash emits.
        size = isFinal ? 512 : 384;

        // Allocated before InitializeState runs, because the reset clears this array.
        m_chunk = new ulong[80];

        this.InitializeState();                  // Initializes the hash
    }

    /// <summary>
    /// Gets an unsigned 64-bit integer from bytes.
    /// Method takes 8 bytes from array, begining at position (represented by integer reference).
    /// First of 8 is High byte, then it goes Low byte.
    /// On first byte from array there is shift left 56 bits. On a second there is 48 bits, thrid is 40 bits, fourth is 32 bits, fifth is 24 bits, sixth is 16 bits, seventh is 8 bits and eighth is 0 bits.
    /// Results are on befor mentioned position ORed in variabe that will be returned.
    /// And position (pointer integer) is after 8-th byte from byte array in integer variable is set, so next time this method is called we don't need to update it.
    /// </summary>
    /// <param name="bytes">An array that we get bytes from. Only 8 bytes are used.</param>
    /// <param name="position">An integer that points to a place where from byte in the array this method needs to start.</param>
    /// <returns>Unsigned 64-bit integer (ulong).</returns>
    private ulong GetQword(byte[] bytes, ref int position)
    {
        // Big-endian read that advances position by 8. Each byte is widened to ulong before it is
        // shifted, so shifts of 32 bits or more keep their bits.
        return ((ulong)bytes[position++] << 56) | ((ulong)bytes[position++] << 48) | ((ulong)bytes[position++] << 40) | ((ulong)bytes[position++] << 32)
            | ((ulong)bytes[position++] << 24) | ((ulong)bytes[position++] << 16) | ((ulong)bytes[position++] << 8) | (bytes[position++]);
    }

    /// <summary>
    ///     Resets the internal state of the hash so it can be used again. Called from the constructor.
    /// </summary>
    public override void InitializeState()
    {
        // The base reset runs first, then the schedule is cleared and the working words are reset,
        // so the instance can be reused.
        base.InitializeState();
        Array.Clear(m_chunk, 0, m_chunk.Length);

        // Inicijalization of variables
        if(!isFinal)
        {
            m_a = 0xcbbb9d5dc1059ed8;
            m_b = 0x629a292a367cd507;
            m_c = 0x9159015a3070dd17;
            m_d = 0x152fecd8f70e5939;
            m_e = 0x67332667ffc00b31;
            m_f = 0x8eb44a8768581511;
            m_g = 0xdb0c2e0d64f98fa7;
            m_h = 0x47b5481dbefa4fa4;
        }
        else
        {
            m_a = 0x6a09e667f3bcc908;
            m_b = 0xbb67ae8584caa73b;
            m_c = 0x3c6ef372fe94f82b;
            m_d = 0xa54ff53a5f1d36f1;
            m_e = 0x510e527fade682d1;
            m_f = 0x9b05688c2b3e6c1f;
            m_g = 0x1f83d9abfb41bd6b;
            m_h = 0x5be0cd19137e2179;
        }
    }

    public override int HashSize => size;
    protected override int BlockSize => 128;
    /// <summary>
    /// A 128-byte block with a 16-byte length field. Padding therefore ends on a 128-byte boundary.
    /// </summary>
    protected override int LengthFieldSize => 16;

    /// <summary>
    /// Processes one 128-byte chunk.
    /// This method is core of SHA-512 and is described in details in [FIPS PUB 180.4].
    /// </summary>
    /// <param name="bytesToProcess">Bytes holding the 128-byte chunk that will be processed.</param>
    /// <param name="currentChunkPosition">Start of 128-byte chunk.</param>
    protected override void ProcessBlock(byte[] bytesToProcess, int currentChunkPosition)
    {
        // Shared schedule array. All 80 slots are rewritten for each block before any of them is
        // read.
        var w = m_chunk;

        //Prepare mesage schedule
        // Creating first 16 ulongs from 128-byte array.
        for (int i = 0; i < 16; i++)
        {
            // 1. from bytes are creating unsigned integer each 8 byte and writes it to array W. 
            w[i] = GetQword(bytesToProcess, ref currentChunkPosition);    // method GetQword
        }
        //Fills rest 64 qouds of the message chedule. Number 16 because there is first 16 8-byte uints already.
        for (int i = 16; i < 80; i++)
        {
            // 2. d.
            w[i] = Theta1Big(w[i - 2]) + w[i - 7] + Theta0Big(w[i - 15]) + w[i - 16];
        }

        // 3. Initilize variable for 80 rounds
        // Sets delegates to variables with values from registers.
        ulong localA = m_a;
        ulong localB = m_b;
        ulong localC = m_c;
        ulong localD = m_d;
        ulong localE = m_e;
        ulong localF = m_f;
        ulong localG = m_g;
        ulong localH = m_h;

        // Process in every loop 8-byte data. And we are doing 80 rounds for complete 128 byte chunk.
        for (int i = 0; i < 80; i++)
        {
            // 4. - 2. Two temporary 8-byte variables T1 and T2.
            ulong temp1 = localH + Sigma1(localE)
                                 + PH(localE, localF, localG) + constants[i] + w[i];
            ulong temp2 = Sigma0(localA) + Ma(localA, localB, localC);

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
    /// Method takes 8 bytes from unsigned integer and writes them as byte array in Big-Endian style.
    /// At first writes High byte, then it goes Low byte.
    /// For getting High byte is ulong shift right 56 bits and that is writen in array.
    /// Following bytes are from 48, 40, 32, 24, 16, 8 and 0 bits.
    /// Position in array is pointed to with integer variable and after operation with ulong value it is returned to new state (after 8-th byte).
    /// </summary>
    /// <param name="arrayTo">Byte array to write bytes in.</param>
    /// <param name="position">An integer that points to a place where from byte in the array this method needs to start.</param>
    /// <param name="valueFrom">Unsigned 64-bit integer (ulong) that will be converted in byte array.</param>
    private void WriteHashSegment(byte[] arrayTo, int position, ulong valueFrom)
    {
        arrayTo[position++] = (byte)(valueFrom >> 56);
        arrayTo[position++] = (byte)(valueFrom >> 48);
        arrayTo[position++] = (byte)(valueFrom >> 40);
        arrayTo[position++] = (byte)(valueFrom >> 32);
        arrayTo[position++] = (byte)(valueFrom >> 24);
        arrayTo[position++] = (byte)(valueFrom >> 16);
        arrayTo[position++] = (byte)(valueFrom >> 8);
        arrayTo[position++] = (byte)(valueFrom >> 0);
    }

    /// <summary>
    /// Theta "one" uppercase big function (Θ1{512}).
    /// </summary>
    /// <param name="x">8-bytes in which will be shifted</param>
    /// <returns></returns>
    private ulong Theta1Big(ulong x)
    {
        // The pairs are 64-bit right rotations by n, with the left shift equal to 64 - n. The last
        // term is a plain shift.
        return (x >> 19 | x << 45) ^ (x >> 61 | x << 3) ^ (x >> 6);
    }

    /// <summary>
    /// Theta "zero" uppercase big function (Θ0{512}).
    /// </summary>
    /// <param name="x">8-bytes in which will be shifted</param>
    /// <returns></returns>
    private ulong Theta0Big(ulong x)
    {
        return (x >> 1 | x << 63) ^ (x >> 8 | x << 56) ^ (x >> 7);
    }

    /// <summary>
    /// Zigma (i) uppercase big function (Σ{512}).
    /// </summary>
    /// <param name="x">8-bytes in which will be shifted</param>
    /// <returns></returns>
    private ulong Sigma1(ulong x)
    {
        return (x >> 14 | x << 50) ^ (x >> 18 | x << 46) ^ (x >> 41 | x << 23);
    }

    /// <summary>
    /// Zigma (zero) uppercase big function (Σ{512}).
    /// </summary>
    /// <param name="x">8-bytes in which will be shifted</param>
    /// <returns></returns>
    private ulong Sigma0(ulong x)
    {
        return (x >> 28 | x << 36) ^ (x >> 34 | x << 30) ^ (x >> 39 | x << 25);
    }

    /// <summary>
    /// Ch (x, y, z) function (ch64).
    /// </summary>
    /// <param name="x">Bytes X.</param>
    /// <param name="y">Bytes Y.</param>
    /// <param name="z">Bytes Z.</param>
    /// <returns></returns>
    private ulong PH(ulong x, ulong y, ulong z)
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
    private ulong Ma(ulong x, ulong y, ulong z)
    {
        // For each bit, the result is the majority value of the three inputs.
        return (x & y) ^ (x & z) ^ (y & z);
    }
}

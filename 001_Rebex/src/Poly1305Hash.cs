using System;

/// <summary>
/// The Poly1305 authenticator
/// </summary>
class Poly1305Hash : System.Security.Cryptography.KeyedHashAlgorithm, IHashAlgorithm, IDisposable
{
    /// <summary>
    /// Constructs an instance of the <see cref="Poly1305Hash"/> class given a
    /// key.
    /// </summary>
    /// <param name="key">The 32-byte one-time key.</param>
    public Poly1305Hash(byte[] key)
    {
        if (null == key)
            throw new ArgumentNullException("key");

        if (key.Length != 32)
            throw new ArgumentException("Key must have 32 bytes", "key");

        // The first 16 key bytes become r and are clamped with Rm, clearing the bits Poly1305
        // requires to be zero in r.
        r = Poly1305Encoding.ToWords(key, 0, 16);
        KeyClamper.Clamp(r, Rm);
        s = Poly1305Encoding.ToWords(key, 16, 16);
        this.Reset();
        // Set after Reset so the base class reports a 128-bit, 16-byte tag.
        this.HashSizeValue = 128;
    }

    public uint[] Accumulator
    {
        get
        {
            return h;
        }
    }

    public uint[] RKey
    {
        get
        {
            return r;
        }
    }

    public uint[] SKey
    {
        get
        {
            return s;
        }
    }

    /// <summary>
    /// Gets the block size, in bytes, of the cryptographic operation.
    /// </summary>
    /// <value>
    /// The block size, in bytes, of the cryptographic operation.
    /// </value>
    public override int InputBlockSize
    {
        get
        {
            return 16;
        }
    }

    /// <summary>
    /// Computes a 16-byte authentication tag using the Poly1305 MAC algorithm.
    /// </summary>
    /// <returns>The 16-byte authentication tag.</returns>
    public byte[] ComputeHash()
    {
        byte[] key = new byte[16];
        this.WriteTag(key, 0);
        return key;
    }

    public override void Initialize()
    {
    }

    /// <summary>
    /// Adds data for the Poly1305 algorithm to compute the hash value.
    /// </summary>
    /// <param name="inputBuffer">The input to compute the hash code for.</param>
    /// <param name="inputOffset">The offset into the byte array from which to begin using data.</param>
    /// <param name="inputCount">The number of bytes in the byte array to use as data.</param>
    public void Update(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        this.HashCore(inputBuffer, inputOffset, inputCount);
    }

    public void Reset()
    {
        // Only the accumulator is cleared; r and s stay, so after a reset the same one-time key is
        // reused.
        Array.Clear(h, 0, h.Length);
        pendingLen = 0;
        finalized = false;
    }

    public void WriteTag(byte[] tag, int tagOffset)
    {
        // Adding s happens only once; repeated WriteTag calls return the same tag without adding s
        // again.
        this.FinalizeHash();
        Poly1305Encoding.WriteWords(h, tag, tagOffset, 16);
    }

    protected override void HashCore(byte[] array, int offset, int count)
    {
        if (finalized)
            throw new InvalidOperationException("HashFinal has already been called");

        // The input is split into 16-byte blocks, the last possibly shorter; bytes are held
        // across calls until a full block is available, so blocks do not depend on call boundaries.
        for (int i = offset; i < offset + count; i++)
        {
            pending[pendingLen++] = array[i];
            if (pendingLen == InputBlockSize)
            {
                addblock(pending, 0, InputBlockSize);
                pendingLen = 0;
            }
        }
    }

    protected override byte[] HashFinal()
    {
        if (finalized)
            throw new InvalidOperationException("HashFinal has already been called");

        this.FinalizeHash();
        return this.ComputeHash();
    }

    /// <summary>
    /// Adds the entropy key to the accumulator, producing the final tag.
    /// </summary>
    private void FinalizeHash()
    {
        if (finalized)
            return;

        if (pendingLen > 0)
        {
            addblock(pending, 0, pendingLen);
            pendingLen = 0;
        }

        AccumulatorAdder.Add(h, s);
        
        finalized = true;
    }

    /// <summary>
    /// Processes one block of up to 16 bytes: adds it (with the high bit set) to the
    /// accumulator, multiplies the accumulator by r and reduces it modulo 2^130 - 5.
    /// </summary>
    /// <param name="buf">The input buffer.</param>
    /// <param name="loc">The starting byte in <paramref name="buf"/>.</param>
    /// <param name="len">The number of bytes starting with <paramref name="loc"/> in <paramref name="buf"/>.</param>
    private void addblock(byte[] buf, int loc, int len)
    {
        Array.Clear(tmp, 0, tmp.Length);
        Poly1305Encoding.ReadWords(buf, loc, len, tmp);
        // Appends the 0x01 byte right after the message bytes: for 16 bytes it sets bit 128 in
        // word 4, for 3 bytes bit 24 in word 0.
        int arr = len * 8 / 32 + 1;
        tmp[arr - 1] |= 1u << len * 8 % 32;
        AccumulatorAdder.Add(h, tmp);

        /* h = h * r */
        Array.Clear(product, 0, product.Length);
        MultiplyMod.MultiplyAdd(r, h, product);

        int mind = product.Length;
        // Drops leading zero words so the reducer sees the product's real length; mind is the word
        // count of the result.
        while (product[mind - 1] == 0)
            mind--;

        /* h = h mod p */
        int ret;
        ModularReducer.Reduce(product, ref mind, prime, prime.Length, null, out ret);

        // After reduction mod 2^130 - 5 the value fits in h's five words, so the words above mind
        // are cleared.
        Array.Copy(product, h, mind);
        Array.Clear(h, mind, h.Length - mind);
    }

    /// <summary>
    /// Indicates if the tag has been computed for the data
    /// </summary>
    private bool finalized;

    // The prime 2^130 - 5.
    private static readonly uint[] prime = { 0xfffffffb, 0xffffffff, 0xffffffff, 0xffffffff, 0x3 };

    //This array holds the constant value of 0x0ffffffc0ffffffc0ffffffc0fffffff used to clamp r.
    private static readonly uint[] Rm = { 0x0fffffff, 0x0ffffffc, 0x0ffffffc, 0x0ffffffc };

    /// <summary>
    /// This is the secret key, usually referred to as r in the papers.
    /// </summary>
    private readonly uint[] r;

    /// <summary>
    /// The entropy key, added to the accumulator at the end.
    /// </summary>
    private readonly uint[] s;

    /// <summary>
    /// The accumulator, which holds the Poly1305 tag resulting from the algorithm.
    /// </summary>
    private readonly uint[] h = new uint[5];

    private readonly uint[] tmp = new uint[5];

    // Input bytes not yet forming a full block.
    private readonly byte[] pending = new byte[16];

    private int pendingLen;

    // Buffer holding the product of the accumulator and r before the reduction.
    private readonly uint[] product = new uint[9];
}

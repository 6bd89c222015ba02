/// <summary>
/// Computes a 16-byte Poly1305 tag from a 32-byte key. The first 16 key bytes become r, clamped
/// with and_mask, and the last 16 become s. HashCore buffers input into 16-byte chunks, and
/// Squeeze_HashBlock folds each chunk into the accumulator h by adding it, multiplying by r and
/// reducing modulo prime_mod, the limbs of 2^130-5. HashClosure processes any short final chunk,
/// adds s once and marks the instance finalized, so Reset or Initialize must run before it is
/// reused.
/// </summary>
internal class Poly1305 : System.Security.Cryptography.KeyedHashAlgorithm, IHashAlgorithm, System.IDisposable
{
    public Poly1305(byte[] key)
    {
        if (key == null) throw new System.ArgumentNullException("key");
        if (key.Length != 32) throw new System.ArgumentException("Key must have " + 32.ToString() + " bytes", "key");

        reg = ArrayUtil.cat(key, 0, 16);
        // Clearing the key bits that and_mask zeroes is what the standard Poly1305 r value
        // requires.
        KeyClamper.sin(reg, and_mask);
        pad = ArrayUtil.cat(key, 16, 16);

        Reset();

        HashSizeValue = 128;
    }

    public uint[] AccumulatorLimbs => h;
    public uint[] ClampedR => reg;
    public uint[] KeyS => pad;

    private readonly uint[] reg, pad;
    private readonly uint[] block = new uint[5], h = new uint[5], product = new uint[9];

    private static readonly uint[] prime_mod = new uint[] { 4294967291, 4294967295, 4294967295, 4294967295, 3 };
    private static readonly uint[] and_mask = new uint[] { 268435455, 268435452, 268435452, 268435452 };

    public override int InputBlockSize { get { return 16; } }
    /// <summary>
    /// Only the low 16 bytes of h are copied out, so any bits of the final sum above 2^128 are
    /// dropped.
    /// </summary>
    public byte[] Finish2()
    {
        var canary = new byte[16];
        FinalizeInto(canary, 0);
        return canary;
    }
    public override void Initialize() { Reset(); }
    public void Update(byte[] data, int offset, int count) => HashCore(data, offset, count);
    public void Reset()
    {
        System.Array.Clear(h, 0, h.Length);
        pending_count = 0;
        finalized = false;
    }
    public void FinalizeInto(byte[] dst, int dst_offset)
    {
        HashClosure();
        ArrayUtil.cax(h, dst, dst_offset, 16);
    }
    protected override void HashCore(byte[] array, int offset, int count)
    {
        if (this.finalized)
            throw new System.InvalidOperationException("HashFinal has already been called");

        // Do in 16-byte increments.
        int src_offset = offset;
        // Bytes are gathered into 16-byte chunks across calls. A short chunk is padded only when
        // the tag is closed, so splitting input differently across calls keeps the same tag.
        while (src_offset < offset + count)
        {
            // Takes the smaller of the space left in pending and the bytes left in the input. For
            // example, with 10 bytes pending and 20 incoming, 6 are taken and a block is hashed,
            // then 14 are buffered.
            int take = System.Math.Min(InputBlockSize - pending_count, offset + count - src_offset);
            System.Array.Copy(array, src_offset, pending, pending_count, take);
            pending_count += take;
            src_offset += take;
            if (pending_count == InputBlockSize)
            {
                Squeeze_HashBlock(pending, 0, InputBlockSize);
                pending_count = 0;
            }
        }
    }
    protected override byte[] HashFinal()
    {
        if (this.finalized)
            throw new System.InvalidOperationException("HashFinal has already been called");

        HashClosure();

        return Finish2();
    }

    private void HashClosure()
    {
        // Returning early keeps s from being added twice when FinalizeInto runs more than once.
        if (finalized) return;

        if (pending_count > 0)
        {
            Squeeze_HashBlock(pending, 0, pending_count);
            pending_count = 0;
        }

        AccumulatorOps.ief(h, pad);
        finalized = true;
    }

    private bool finalized;
    private readonly byte[] pending = new byte[16];
    private int pending_count;
    private void Squeeze_HashBlock(byte[] src, int src_offset, int bytes)
    {
        System.Array.Clear(block, 0, block.Length);

        ArrayUtil.cau(src, src_offset, bytes, block);

        // append 1 bit.
        int bit_index = bytes * 8 / 32 + 1;
        // Sets the bit just past the data. For 16 bytes, block[4] gets bit 0, which is 2^128. For
        // 3 bytes, block[0] gets bit 24.
        block[bit_index - 1] |= 1u << bytes * 8 % 32;

        AccumulatorOps.ief(h, block);

        // h *= r
        System.Array.Clear(product, 0, product.Length);
        ModularMultiplier.gss(reg, h, product);

        int length = product.Length;
        // Drops leading zero limbs so the reducer gets the product's actual length.
        while (product[length - 1] == 0)
            length--;

        // h %= p
        ModularReducer.hve(product, ref length, prime_mod, prime_mod.Length, null, out _);
        System.Array.Copy(product, h, length);
        // Clears the limbs above the reduced length so that no bits from the previous h remain.
        System.Array.Clear(h, length, h.Length - length);
    }
}

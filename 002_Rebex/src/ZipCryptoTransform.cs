/*
 * Holds the three-word key state of the traditional PKWARE stream cipher that the encryptor and
 * decryptor share. Construction starts from fixed keys and mixes in every password byte. Each
 * transformed byte then draws a key-stream byte from key2 before the plaintext byte advances all
 * three keys.
 */
using System;
using System.Security.Cryptography;

internal abstract class ZipCryptoTransform: ICryptoTransform
{
    private Crc32 key0Crc;
    private Crc32 key2Crc;
    private uint key0;
    private uint key1;
    private uint key2;

    public abstract int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset);
   

    public ZipCryptoTransform(byte[] key)
    {
        if (AlgorithmFeatures.bsn)
            throw new CryptographicException(
                    "Traditional PKWARE encryption is not available in FIPS mode.");
            
        ResetKeys();

        // The checksum objects hold key0 and key2 in inverted form, so UpdateByte advances them
        // and inverting Checksum reads them back. They must be seeded after ResetKeys.
        key0Crc = new Crc32();
        key0Crc.Checksum = ~key0;
        key2Crc = new Crc32();
        key2Crc.Checksum = ~key2;

        for (var i = 0; i < key.Length; i++)
            UpdateKeys(key[i]);
    }

    void ResetKeys()
    {
        key0 = 0x12345678;
        key1 = 0x23456789;
        key2 = 0x34567890;
    }

    protected void UpdateKeys(byte value)
    {
        key0Crc.UpdateByte(value);
        key0             = (uint)~key0Crc.Checksum;
        // Adds the low byte of the new key0, then takes an affine step that wraps mod 2^32; only
        // the top byte of key1 reaches key2.
        key1             = (key1 + (key0 & 0xff)) * 134775813 + 1;
        key2Crc.UpdateByte((byte)(key1 >> 24));
        key2 = (uint)~key2Crc.Checksum;
    }

    protected byte NextKeyStreamByte()
    {
        // Only the low 16 bits of key2 matter. For example, low bits 0x0100 give temp 0x0102, and
        // 258*259 = 66822 shifted right by 8 gives 261, which is byte 0x05.
        ushort temp      = (ushort)(key2 | 2);
        return (byte)((temp * (temp ^ 1)) >> 8);
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] output      = new byte[inputCount];
        TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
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
        get { return 1; }
    }

    public int OutputBlockSize
    {
        get { return 1; }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        ResetKeys();
        key0Crc = key2Crc = null;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}

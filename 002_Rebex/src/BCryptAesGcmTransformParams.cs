/*
 * Holds the settings for an AES-GCM transform: the cipher context, the tag length, an optional tag
 * and a nonce. The transform reads the context through the implicit conversion, and it reads the
 * tag fields and the nonce directly.
 */
using System;

internal class BCryptAesGcmTransformParams {
    private CipherTransformContext cipherParams;
    private int authTagSize;
    private byte[] authTag;
    private byte[] nonceBytes;

    public BCryptAesGcmTransformParams(CipherTransformContext bCryptTransformParams, byte[] tag, int tagSize, byte[] nonce) {
        if (bCryptTransformParams == null) throw new ArgumentNullException(nameof(bCryptTransformParams));

        CipherParams = bCryptTransformParams;
        // TagSize is not range-checked here; the transform treats only lengths 1 to 16 as valid
        // for a tag buffer.
        TagSize = tagSize;
        Tag = tag != null ? BufferUtil.CopyBytes(tag) : null;
        // A null nonce becomes a zero-length array, while a null tag stays null and the transform
        // replaces it with a zeroed buffer.
        Nonce = nonce != null ? BufferUtil.CopyBytes(nonce) : new byte[0];
    }

    public CipherTransformContext CipherParams {
        get => cipherParams;
        private set => cipherParams = value;
    }
    public int TagSize {
        get => authTagSize;
        private set => authTagSize = value;
    }
    public byte[] Tag {
        get => authTag;
        private set => authTag = value;
    }
    public byte[] Nonce {
        get => nonceBytes;
        private set => nonceBytes = value;
    }

    public static implicit operator CipherTransformContext(BCryptAesGcmTransformParams aesGcm) => aesGcm.CipherParams;
}

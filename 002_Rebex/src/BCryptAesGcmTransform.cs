/*
 * Runs AES-GCM through the native cipher call with the base class's KeyHandle and an
 * AesGcmNativeState that holds the IV, tag, block size and nonce. Blocks pass through RunTransform
 * and InvokeCipher. A completed flag marks the gap between runs: it starts set, the first cipher
 * call clears it and reinitialises the native state, and TransformFinalBlock sets it again. While
 * a run is active, setting the IV, nonce or tag and reading the tag all throw
 * InvalidOperationException. After the final block, an encryptor's tag is read back from native
 * state and exposed through PendingTag and ProcessFinal.
 */
using System;
using System.Security;
using System.Security.Cryptography;

[SecuritySafeCritical]
internal class BCryptAesGcmTransform : BCryptTransformBase, IDecryptor, IBlockTransform, IDisposable, IEncryptor {
    private const string NotCompletedMessage = "Crypto transformation is not completed.";
    private const string UnexpectedTagSizeMessage = "Unexpected size of the AuthTag.";
    /// <summary>
    /// Fixed at construction; it sizes replacement tag buffers and caps how many bytes ProcessFinal
    /// writes.
    /// </summary>
    private readonly int tagSize;
    private byte[] nonce;
    /// <summary>
    /// Created on the first cipher call, reinitialised at the start of each later run and disposed
    /// only if it was ever created.
    /// </summary>
    private AesGcmNativeState nativeState;
    private DataBuffer<byte> tag;
    private readonly int blockSize;
    /// <summary>
    /// Stays null until a TransformBlock call, so a run made only of TransformFinalBlock passes a
    /// null IV buffer of length 0.
    /// </summary>
    private byte[] ivBuffer;
    private bool completed;

    public BCryptAesGcmTransform(BCryptAesGcmTransformParams bCryptAesGcmTransformParams) : base(bCryptAesGcmTransformParams) {
        if (bCryptAesGcmTransformParams == null) throw new ArgumentNullException(nameof(bCryptAesGcmTransformParams));

        nonce = bCryptAesGcmTransformParams.Nonce;
        blockSize = 16;
        tagSize = bCryptAesGcmTransformParams.TagSize;
        // A missing tag becomes the empty buffer. EnsureTagBuffer then replaces it with a zeroed
        // buffer of tagSize bytes, which an encryptor's native call writes its tag into.
        tag = bCryptAesGcmTransformParams.Tag != null ? (DataBuffer<byte>)bCryptAesGcmTransformParams.Tag : DataBuffer<byte>.Empty2;
        EnsureTagBuffer(ref tag);
        // Starting in the completed state lets the IV, nonce and tag be set before the first
        // block.
        MarkCompleted();
    }

    public int BlockSize2 {
        get {
            ThrowIfDisposed();
            return blockSize;
        }
    }
    public DataBuffer<byte> PendingTag {
        get {
            ThrowIfDisposed();
            ThrowIfNotCompleted();
            return tag;
        }
        private set => tag = value;
    }
    public byte[] Nonce {
        get {
            ThrowIfDisposed();
            return nonce;
        }
        private set => nonce = value;
    }

    public virtual void ProcessBlock(byte[] buffer, int offset, int count) {
        ThrowIfDisposed();
        ThrowIfNotCompleted();
        ArgumentValidator.ValidateBufferRange(buffer, offset, count);
        DataBuffer<byte> other = ArrayExtensions2.Slice(buffer, offset, count);
        // A tag is accepted when IsValidTag holds; with a 16-byte block, a 12-byte slice passes,
        // while 0 or 17 bytes throw.
        if (!IsValidTag(other)) throw new ArgumentException(UnexpectedTagSizeMessage, nameof(buffer));

        PendingTag = other;
    }

    public virtual void Initialize(byte[] rgbIV) {
        ThrowIfDisposed();
        ThrowIfNotCompleted();
        if (rgbIV == null) throw new ArgumentNullException(nameof(rgbIV));
        Iv = rgbIV;
    }

    public virtual void Process(byte[] newNonce) {
        ThrowIfDisposed();
        ThrowIfNotCompleted();
        Nonce = newNonce;
    }

    public virtual int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        ThrowIfDisposed();
        if (outputBuffer == null) throw new ArgumentNullException(nameof(outputBuffer));
        ArgumentValidator.ValidateInputRange(inputBuffer, nameof(inputBuffer), inputOffset, nameof(inputOffset), inputCount, nameof(inputCount));
        ArgumentValidator.ValidateBufferRange(outputBuffer, outputOffset, outputBuffer.Length - outputOffset);
        try {
            // The order matters: native state must exist, and be reinitialised for a fresh run,
            // before its tag state is cleared, and the cipher must run before FinalizeTag reads
            // the tag.
            EnsureNativeState();
            nativeState.ClearTagState();

            int num = RunTransform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
            FinalizeTag();

            return num;
        } finally {
            // Runs even when the native call throws, so the object returns to the completed state
            // and can be reconfigured.
            MarkCompleted();
        }
    }

    public virtual int ProcessFinal(byte[] buffer, int offset) {
        ThrowIfDisposed();
        ThrowIfNotCompleted();
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));

        // For example, a 20-byte buffer at offset 8 with tagSize 16 gives num = min(12, 16) = 12.
        int num = Math.Min(buffer.Length - offset, tagSize);
        DataBuffer<byte> pending = PendingTag;
        pending.myg(ArrayExtensions2.Slice(buffer, offset, num));

        return num;
    }

    protected override int TransformBlockCore(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        // This is the only place the IV buffer is created: a zeroed array of InputBlockSize bytes.
        EnsureIvBuffer();
        return RunTransform(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }

    protected override byte[] TransformFinalBlockCore(byte[] inputBuffer, int inputOffset, int inputCount) {
        // The output array is sized to inputCount, and the byte count returned by
        // TransformFinalBlock is not used.
        byte[] array = new byte[inputCount];
        TransformFinalBlock(inputBuffer, inputOffset, inputCount, array, 0);
        return array;
    }

    protected bool IsCompleted() => completed;
    protected void MarkCompleted() => completed = true;
    protected void MarkActive() => completed = false;
    protected bool IsActive() => !completed;

    protected override void Dispose(bool disposing) {
        if (disposing && nativeState != null) {
            nativeState.Dispose();
        }
        base.Dispose(disposing);
    }

    private int RunTransform(byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset) {
        // The target may be a different array from output; if so, its whole contents are copied to
        // output at outputOffset after the call.
        DataBuffer<byte> target = GetOutputBuffer(input, inputOffset, inputCount, output, outputOffset);
        byte[] targetArray = target.dkq;
        int targetOffset = target.dkr;
        BCryptBufferDesc inputBuffer = new BCryptBufferDesc(input, inputOffset, inputCount);
        BCryptBufferDesc outputBuffer = new BCryptBufferDesc(targetArray, targetOffset);

        try {
            int result = InvokeCipher(ref inputBuffer, ref outputBuffer);

            if (targetArray != output) {
                targetArray.CopyTo(output, outputOffset);
            }

            return result;
        } finally {
            // Both descriptors get iyn called in the finally block, even when the native call
            // throws.
            inputBuffer.iyn();
            outputBuffer.iyn();
        }
    }

    private void FinalizeTag() {
        // Decryptors return early and keep the supplied tag. Encryptors refill an empty tag buffer
        // and then take the tag from native state.
        if (!IsEncryptor()) {
            return;
        }

        if (tag.dkv) {
            EnsureTagBuffer(ref tag);
        }

        nativeState.CopyAuthTag(ref tag);
    }

    private int InvokeCipher(ref BCryptBufferDesc input, ref BCryptBufferDesc output) {
        EnsureNativeState();

        // A failing native status throws; otherwise the result is the byte count the native call
        // reports as written.
        BCryptInterop.ThrowOnNtStatusError(AlgorithmId(KeyHandle, input.iyo(), input.jvy, (BCryptInterop.SafeBufferHandle)nativeState, ivBuffer, GetIvLength(), output.iyo(), output.jvy, out int countOfOutputWritten, 0u));
        return countOfOutputWritten;
    }

    private int GetIvLength() => ivBuffer != null ? ivBuffer.Length : 0;

    private void EnsureIvBuffer() {
        if (ivBuffer == null) ivBuffer = CreateIvBuffer();
    }

    private void EnsureTagBuffer(ref DataBuffer<byte> buffer) {
        if (IsValidTag(buffer)) {
            return;
        }
        // The replacement is a zeroed buffer of tagSize bytes.
        buffer = ArrayExtensions2.AsSegment(new byte[tagSize]);
    }

    /// <summary>
    /// For example, a 16-byte buffer is kept, while a 0-byte or 17-byte buffer fails and is
    /// replaced by EnsureTagBuffer.
    /// </summary>
    private bool IsValidTag(DataBuffer<byte> buffer) => !buffer.dkv && IsValidTagSize(buffer.vfw);
    private bool IsValidTagSize(int size) => size > 0 && size <= BlockSize2;
    private byte[] CreateIvBuffer() => new byte[InputBlockSize];

    private void EnsureNativeState() {
        // The first call of a run switches to active and reloads existing native state with the
        // current Iv, tag, BlockSize2 and Nonce, so changes made between runs take effect.
        if (IsCompleted()) {
            MarkActive();
            if (nativeState != null) nativeState.Initialize(Iv, tag, BlockSize2, Nonce);
        }

        if (nativeState == null) nativeState = new AesGcmNativeState(Iv, tag, BlockSize2, Nonce);
    }

    private void ThrowIfNotCompleted() {
        if (IsActive()) throw new InvalidOperationException(NotCompletedMessage);
    }
}

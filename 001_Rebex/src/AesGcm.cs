/*
 * Wraps a native BCrypt AES-GCM transform behind block-transform and encryptor/decryptor
 * interfaces, keeping the nonce, key, tag size and authentication data that a lazily built
 * GcmCipher is initialized from. A _finished flag enforces the call order. The constructor and
 * every TransformFinalBlock set it, and the first EnsureCipher of a new message clears it and
 * re-initializes the cipher. While it is clear, the setters, the AuthData getter and Decrypt
 * throw. Data goes through ProcessBlock to Transform, which hands the key handle, cipher handle,
 * MAC context and buffers to TransformDelegate; after the final block the encrypt side copies the
 * tag into _authData.
 */
using System;

[System.Security.SecuritySafeCritical]
internal class AesGcmTransform : BCryptTransformBase, IDecryptor, ICipherTransform, IDisposable, IEncryptor
{
    private const string s_ctxcomplete = "Crypto transformation is not completed.";
    private const string s_authtagsize = "Unexpected size of the AuthTag.";

    /// <summary>
    /// Length of the zeroed buffer EnsureAuthData allocates and the most bytes Decrypt copies out.
    /// </summary>
    private readonly int _tagSize;

    private byte[] _nonce;
    private GcmCipher _cipher;
    private Segment<byte> _authData;

    /// <summary>
    /// Fixed at 16 in the constructor; BlockSize2 exposes it and IsSizeValid uses it as the upper
    /// bound.
    /// </summary>
    private readonly int _blockSize;
    /// <summary>
    /// Scratch MAC context of InputBlockSize bytes, created by the first TransformBlockCore and
    /// then reused; while it is null, Transform passes a length of 0.
    /// </summary>
    private byte[] _macContext;
    /// <summary>
    /// True between messages; EnsureFinished and EnsureCipher read it to gate the setters and to
    /// decide when to re-initialize the cipher.
    /// </summary>
    private bool _finished;

    public AesGcmTransform(AesGcmTransformParams bCryptAesGcmTransformParams)
        : base(bCryptAesGcmTransformParams)
    {
        if (bCryptAesGcmTransformParams == null)
            throw new ArgumentNullException(nameof(bCryptAesGcmTransformParams));

        _nonce = bCryptAesGcmTransformParams.Nonce;
        _blockSize = 16;
        _tagSize = bCryptAesGcmTransformParams.TagSize;
        var authData = bCryptAesGcmTransformParams.AuthData;
        // A null authData becomes the empty segment, which EnsureAuthData then replaces with a
        // zeroed buffer of _tagSize bytes, which an encryptor's native call writes its tag into.
        _authData = authData != null ? (Segment<byte>)authData : Segment<byte>.Empty;
        EnsureAuthData(ref _authData);
        // Starting in the finished state lets SetKey, SetIv and Encrypt run before the first
        // block, and makes the first EnsureCipher clear the flag before it builds the cipher.
        MarkFinished();
    }

    public int BlockSize2
    {
        get
        {
            ThrowIfDisposed();
            return _blockSize;
        }
    }

    public Segment<byte> AuthData
    {
        get
        {
            ThrowIfDisposed();
            // Reading mid-message throws, because the encrypt side only copies the tag into
            // _authData at the end of TransformFinalBlock.
            EnsureFinished();
            return _authData;
        }
        private set => _authData = value;
    }

    public byte[] Nonce
    {
        get
        {
            ThrowIfDisposed();
            return _nonce;
        }
        private set => _nonce = value;
    }

    /// <summary>
    /// Stores a segment for the given range as the auth data after checking that it is 1 to
    /// BlockSize2 bytes long; for example, a 12-byte range is accepted, while a 0- or 17-byte range
    /// throws ArgumentException.
    /// </summary>
    public virtual void Encrypt(byte[] input, int inputOffset, int inputCount)
    {
        ThrowIfDisposed();
        EnsureFinished();
        ArgumentValidator.CheckBuffer(input, inputOffset, inputCount);
        Segment<byte> auth = ArrayExtensions2.AsSegment(input, inputOffset, inputCount);
        if (IsSizeValid(auth))
            AuthData = auth;
        else
            throw new ArgumentException(paramName: "buffer", message: s_authtagsize);
    }

    public virtual void SetKey(byte[] rgbIV)
    {
        ThrowIfDisposed();
        EnsureFinished();
        if (rgbIV == null)
            throw new ArgumentNullException(nameof(rgbIV));
        // The new IV is used the next time EnsureCipher builds or re-initializes the cipher.
        IV = rgbIV;
    }

    public virtual void SetIv(byte[] nonce)
    {
        ThrowIfDisposed();
        EnsureFinished();
        // Takes effect when EnsureCipher starts the next message.
        Nonce = nonce;
    }

    public virtual int TransformFinalBlock(
        byte[] inputBuffer,
        int inputOffset,
        int inputCount,
        byte[] outputBuffer,
        int outputOffset)
    {
        ThrowIfDisposed();

        if (outputBuffer == null)
            throw new ArgumentNullException(nameof(outputBuffer));
        ArgumentValidator.CheckBufferRange(inputBuffer, "inputBuffer", inputOffset, "inputOffset", inputCount, "inputCount");
        ArgumentValidator.CheckBuffer(outputBuffer, outputOffset, outputBuffer.Length - outputOffset);

        // The order matters: the cipher must exist before EndChain, and FinishAuthData reads the
        // tag only after the last ProcessBlock has run.
        try
        {
            EnsureCipher();
            _cipher.EndChain();

            var result = ProcessBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
            FinishAuthData();
            return result;
        }
        finally
        {
            MarkFinished();
        }
    }

    /// <summary>
    /// Copies the stored auth data into buffer at offset, at most _tagSize bytes and no more than
    /// fits; with a 20-byte buffer, offset 8 and a _tagSize of 16, count is min(12, 16) = 12, which
    /// is returned.
    /// </summary>
    public virtual int Decrypt(byte[] buffer, int offset)
    {
        ThrowIfDisposed();
        EnsureFinished();

        if (buffer == null)
            throw new ArgumentNullException(nameof(buffer));

        if (offset < 0)
            throw new ArgumentOutOfRangeException(nameof(offset));

        var count = Math.Min(buffer.Length - offset, _tagSize);
        Segment<byte> tag = AuthData;
        tag.CopyTo(ArrayExtensions2.AsSegment(buffer, offset, count));
        return count;
    }

    /// <summary>
    /// Handles the non-final chunks: it makes sure the MAC context exists, then uses the same
    /// ProcessBlock path as the final block, but without EndChain or the tag copy.
    /// </summary>
    protected override int TransformBlockCore(
        byte[] inputBuffer,
        int inputOffset,
        int inputCount,
        byte[] outputBuffer,
        int outputOffset)
    {
        EnsureMacContext();
        return ProcessBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }

    protected override byte[] TransformFinalBlockCore(byte[] input, int inputOffset, int inputCount)
    {
        // Allocates inputCount bytes and fills them through the public TransformFinalBlock, so its
        // finished-state handling also applies here.
        var output = new byte[inputCount];
        TransformFinalBlock(input, inputOffset, inputCount, output, 0);
        return output;
    }

    /// <summary>
    /// The transformation is finished.
    /// </summary>
    protected bool IsFinished() => _finished;

    /// <summary>
    /// Marks the transformation as finished.
    /// </summary>
    protected void MarkFinished() => _finished = true;

    /// <summary>
    /// Resets the transformation to the non-finished state.
    /// </summary>
    protected void ClearFinished() => _finished = false;

    /// <summary>
    /// The transformation is not finished.
    /// </summary>
    protected bool IsNotFinished() => !_finished;

    protected override void Dispose(bool disposing)
    {
        // The cipher is disposed only when disposing is true and a cipher was ever created; base
        // cleanup runs in either case.
        if (disposing && _cipher != null)
            _cipher.Dispose();

        base.Dispose(disposing);
    }

    private int ProcessBlock(
        byte[] input, int inputOffset, int inputCount,
        byte[] output, int outputOffset)
    {
        // GetOutputSegment may return a different array than output; in that case the native call
        // writes into it, and the whole array is then copied to output starting at outputOffset.
        Segment<byte> outputSegment = GetOutputSegment(input, inputOffset, inputCount, output, outputOffset);
        byte[] outputArray = outputSegment.Array;
        int outputCount = outputSegment.Offset;
        var first = new NativeBuffer(input, inputOffset, inputCount);
        var second = new NativeBuffer(outputArray, outputCount);
        try
        {
            int result = Transform(ref first, ref second);
            if (outputArray != output)
                outputArray.CopyTo(output, outputOffset);
            return result;
        }
        finally
        {
            first.Release();
            second.Release();
        }
    }

    private void FinishAuthData()
    {
        // Only the encrypt side pulls the tag back from the cipher.
        if (!IsEncryptor())
            return;
        // If the auth data was left empty, a zeroed _tagSize buffer is recreated so that CopyTag
        // has a target.
        if (_authData.IsEmpty)
            EnsureAuthData(ref _authData);
        _cipher.CopyTag(ref _authData);
    }

    private int Transform(ref NativeBuffer input, ref NativeBuffer output)
    {
        EnsureCipher();
        // CheckStatus turns a failing native status into an exception, so result is only read on success.
        BCryptNative.CheckStatus(
            TransformDelegate(
                KeyHandle,
                input.GetPointer(), input.Length,
                (BCryptNative.BCryptNativeHandle)_cipher,
                _macContext, GetMacContextLength(),
                output.GetPointer(), output.Length,
                out var result, 0u));
        return result;
    }

    private int GetMacContextLength()
    {
        if (_macContext != null)
            return _macContext.Length;
        return 0;
    }

    /// <summary>
    /// The setters and readers throw InvalidOperationException from the first block of a message
    /// until its TransformFinalBlock ends.
    /// </summary>
    private void EnsureFinished()
    {
        if (IsNotFinished())
            throw new InvalidOperationException(s_ctxcomplete);
    }

    private void EnsureMacContext()
    {
        if (_macContext == null)
            _macContext = CreateMacContext();
    }

    private void EnsureAuthData(ref Segment<byte> authData)
    {
        // Both sides need a buffer of 1 to 16 bytes: the tag to check, or the room for the tag.
        if (IsSizeValid(authData))
            return;
        // Invalid auth data is replaced by zero-filled bytes of _tagSize length; for example, 20
        // bytes of auth data with a tag size of 16 become 16 zero bytes.
        authData = ArrayExtensions2.AsSegment(new byte[_tagSize]);
    }

    private bool IsSizeValid(Segment<byte> value)
    {
        if (!value.IsEmpty)
            return IsSizeValid(value.Count);
        else
            return false;
    }

    /// <summary>
    /// For example, 16 gives true, while 17 and 0 give false.
    /// </summary>
    private bool IsSizeValid(int length)
    {
        if (length > 0)
            return length <= BlockSize2;
        else
            return false;
    }

    private byte[] CreateMacContext() => new byte[InputBlockSize];

    /// <summary>
    /// Transform calls this for every chunk, but only the first call after a finish clears the flag
    /// and re-initializes an existing cipher with the current IV, auth data, block size and nonce.
    /// A missing cipher is built from the same values.
    /// </summary>
    private void EnsureCipher()
    {
        if (IsFinished())
        {
            ClearFinished();
            if (_cipher != null)
                _cipher.Initialize(IV, _authData, BlockSize2, Nonce);
        }

        if (_cipher == null)
            _cipher = new GcmCipher(IV, _authData, BlockSize2, Nonce);
    }
}

/// <summary>
/// Parameter holder for AesGcmTransform. A non-null auth data and nonce are passed through
/// ArrayCopier.Copy, a null nonce becomes an empty array, and a null auth data stays null, which
/// the transform turns into a zeroed tag buffer. It converts implicitly to its CipherContext.
/// </summary>
internal class AesGcmTransformParams
{
    private CipherContext _transformParams;
    private int _tagSize;
    private byte[] _authData;
    private byte[] _nonce;

    public AesGcmTransformParams(CipherContext bCryptTransformParams, byte[] authData, int tagSize, byte[] nonce)
    {
        if (bCryptTransformParams == null)
            throw new ArgumentNullException(nameof(bCryptTransformParams));

        Algorithm = bCryptTransformParams;
        TagSize = tagSize;
        AuthData = authData == null ? null : ArrayCopier.Copy(authData);
        Nonce = nonce == null ? new byte[0] : ArrayCopier.Copy(nonce);
    }

    public CipherContext Algorithm
    {
        get => _transformParams;
        private set => _transformParams = value;
    }
    public int TagSize
    {
        get => _tagSize;
        private set => _tagSize = value;
    }

    public byte[] AuthData
    {
        get => _authData;
        private set => _authData = value;
    }

    public byte[] Nonce
    {
        get => _nonce;
        private set => _nonce = value;
    }

    public static implicit operator CipherContext(AesGcmTransformParams aesGcm) => aesGcm.Algorithm;
}

using System;
using System.Runtime.InteropServices;

/// <summary>
/// The native authenticated-cipher information (BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO) of one GCM
/// transform: the nonce, the associated data, the tag and the MAC context of chained calls, kept
/// in unmanaged memory that lives until Dispose. It starts in chained mode, so block calls carry
/// the hash state from one call to the next; EndChain ends the chain before the final call, which then
/// writes or checks the tag.
/// </summary>
[System.Security.SecuritySafeCritical]
internal sealed class GcmCipher : IDisposable
{
	private const int AuthModeChainCallsFlag = 1;

	private IntPtr info;
	private IntPtr nonce;
	private IntPtr authData;
	private IntPtr tag;
	private IntPtr macContext;
	private int tagLength;

	public GcmCipher(byte[] iv, Segment<byte> authTag, int blockSize, byte[] associatedData)
	{
		info = Marshal.AllocHGlobal(Marshal.SizeOf<BCryptNative.KeyBlobLayout>());
		Initialize(iv, authTag, blockSize, associatedData);
	}

	/// <summary>
	/// Sets the cipher up anew for the next message: the buffers are written again and the chain
	/// restarts.
	/// </summary>
	public void Initialize(byte[] iv, Segment<byte> authTag, int blockSize, byte[] associatedData)
	{
		FreeBuffers();

		nonce = Allocate(iv, 0, iv == null ? 0 : iv.Length);
		authData = Allocate(associatedData, 0, associatedData == null ? 0 : associatedData.Length);
		tag = Allocate(authTag.Array, authTag.Offset, authTag.Count);
		tagLength = authTag.Count;
		macContext = Allocate(null, 0, blockSize);

		var layout = new BCryptNative.KeyBlobLayout
		{
			cbSize = Marshal.SizeOf<BCryptNative.KeyBlobLayout>(),
			dwInfoVersion = 1,
			pbNonce = nonce,
			cbNonce = iv == null ? 0 : iv.Length,
			pbAuthData = authData,
			cbAuthData = associatedData == null ? 0 : associatedData.Length,
			pbTag = tag,
			cbTag = tagLength,
			pbMacContext = macContext,
			cbMacContext = blockSize,
			cbAAD = 0,
			cbData = 0,
			dwFlags = AuthModeChainCallsFlag,
		};
		Marshal.StructureToPtr(layout, info, false);
	}

	/// <summary>
	/// Ends the chain: the next call is the final one.
	/// </summary>
	public void EndChain()
	{
		var layout = Marshal.PtrToStructure<BCryptNative.KeyBlobLayout>(info);
		layout.dwFlags &= ~AuthModeChainCallsFlag;
		Marshal.StructureToPtr(layout, info, false);
	}

	/// <summary>
	/// Copies the tag the native side holds into the given segment.
	/// </summary>
	public void CopyTag(ref Segment<byte> authTag)
	{
		Marshal.Copy(tag, authTag.Array, authTag.Offset, Math.Min(authTag.Count, tagLength));
	}

	/// <summary>
	/// The information block as the padding-info argument of BCryptEncrypt and BCryptDecrypt; the
	/// handle does not own the memory.
	/// </summary>
	public static explicit operator BCryptNative.BCryptNativeHandle(GcmCipher cipher)
	{
		return new BCryptNative.BCryptNativeHandle(cipher.info, false);
	}

	public void Dispose()
	{
		FreeBuffers();
		if (info != IntPtr.Zero)
		{
			Marshal.FreeHGlobal(info);
			info = IntPtr.Zero;
		}
	}

	private static IntPtr Allocate(byte[] data, int offset, int length)
	{
		if (length == 0)
			return IntPtr.Zero;

		IntPtr block = Marshal.AllocHGlobal(length);
		if (data != null)
			Marshal.Copy(data, offset, block, length);
		else
			Marshal.Copy(new byte[length], 0, block, length);
		return block;
	}

	private void FreeBuffers()
	{
		foreach (IntPtr block in new[] { nonce, authData, tag, macContext })
		{
			if (block != IntPtr.Zero)
				Marshal.FreeHGlobal(block);
		}
		nonce = authData = tag = macContext = IntPtr.Zero;
	}
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

// Helper methods for native CNG providers.
[System.Security.SecuritySafeCritical]
internal static class NativeCryptoHelpers
{
	/// <summary>
	/// Stands for a null native pointer, which is used where an optional handle argument is left
	/// out.
	/// </summary>
	public static BCryptNative.BCryptNativeHandle emptyHandle = new BCryptNative.BCryptNativeHandle(IntPtr.Zero);
	public static readonly byte[] chainingModeGcmBytes = Encoding.Unicode.GetBytes("ChainingModeGCM");

	public static int BitsFromBytes(int requiredSize) => requiredSize * 8;

	private static readonly Dictionary<System.Security.Cryptography.CipherMode, string> _chainingModeProperties = new Dictionary<System.Security.Cryptography.CipherMode, string>()
	{
		{ System.Security.Cryptography.CipherMode.CBC, "ChainingModeCBC" },
		{ System.Security.Cryptography.CipherMode.ECB, "ChainingModeECB" }
	};

	// Given a cipher mode, returns the appropriate chaining mode property value.
	public static string GetChainingModeName(System.Security.Cryptography.CipherMode mode)
		=> _chainingModeProperties[mode];

	// Gets the value of a "ULONG" property.
	public static int GetIntProperty(string propertyName, SafeHandle objHandle)
	{
		if (objHandle == null)
			throw new ArgumentNullException("objHandle");

		byte[] ulongBuffer;
		int requiredValueSize;

		// ULONG properties are 4 bytes wide; the value is read in the machine's byte order, which
		// is little-endian on Windows.
		ulongBuffer = new byte[4];
		requiredValueSize = 0;
		BCryptNative.CheckStatus(BCryptNative.BCryptGetProperty(objHandle, propertyName, ulongBuffer, ulongBuffer.Length, ref requiredValueSize, 0));
		return BitConverter.ToInt32(ulongBuffer, 0);
	}

	// Gets the supported authentication tag lengths.
	public static BCryptNative.AuthTagLengths GetAuthTagLength(AlgorithmHandle cipherBase)
		=> GetProperty<BCryptNative.AuthTagLengths>("AuthTagLength", cipherBase);

	// Gets the key sizes supported by the specified cipher.
	public static System.Security.Cryptography.KeySizes[] GetKeySizes(AlgorithmHandle cipherBase)
	{
		BCryptNative.NativeKeySizes keySizes;
		keySizes = GetProperty<BCryptNative.NativeKeySizes>(BCryptNative.KeyLengths, cipherBase);
		return new System.Security.Cryptography.KeySizes[] { ToKeySizes(keySizes) };
	}

	// Converts a key size structure to a KeySizes instance.
	public static System.Security.Cryptography.KeySizes ToKeySizes(BCryptNative.NativeKeySizes structure)
		=> new System.Security.Cryptography.KeySizes(structure.MinLength, structure.MaxLength, structure.Increment);

	// Converts a hash size in bytes to the matching hash algorithm.
	public static BCryptNative.DsaHashAlgorithm ToHashAlgorithm(int identifier)
	{
		switch (identifier)
		{
			case 20:
				return BCryptNative.DsaHashAlgorithm.Sha1;

			case 64:
				return BCryptNative.DsaHashAlgorithm.Sha512;

			case 32:
				return BCryptNative.DsaHashAlgorithm.Sha256;

			default:
				throw new ArgumentOutOfRangeException("hashSize");
		}
	}

	// Converts the specified length in bits to bytes.
	public static int BytesFromBits(int blockLength) => blockLength / 8;

	// Tells whether two ranges of one buffer overlap without coinciding.
	public static bool OverlapsPartially(int offset, int count, int otherOffset)
		=> KeySizeValidator.OverlapsPartially(offset, count, otherOffset);

	// Allocates an unmanaged buffer of the algorithm's object length.
	public static Tuple<BCryptNative.BCryptNativeHandle, int> AllocateNativeBuffer(AlgorithmHandle cipherHandle)
	{
		int outBufferLength;

		// Returns null when both validation switches are off, so callers must check for null
		// before using the result.
		if (!ArgumentValidator.IsNativeCngEnabled && !ArgumentValidator.IsFallbackEnabled)
			return null;

		outBufferLength = GetIntProperty(BCryptNative.ObjectLength, cipherHandle);
		return Tuple.Create(new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(outBufferLength)), outBufferLength);
	}

	// Gets a property as a structure.
	private static T GetProperty<T>(string propertyName, SafeHandle algHandle)
	{
		int bufferSize;

		if (algHandle == null)
			throw new ArgumentNullException("algHandle");
		if (algHandle.IsInvalid)
			throw new ArgumentException("algHandle");

		// The unmanaged buffer is sized to the marshaled struct, and it is freed by the using
		// block once the struct has been copied out.
		bufferSize = Marshal.SizeOf(typeof(T));
		using (var buffer = new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(bufferSize)))
		{
			int requiredValueSize = 0;

			BCryptNative.CheckStatus(BCryptNative.BCryptGetPropertyPointer(algHandle, propertyName, buffer.DangerousGetHandle(), bufferSize, ref requiredValueSize, 0));
			return (T)Marshal.PtrToStructure(buffer.DangerousGetHandle(), typeof(T));
		}
	}
}

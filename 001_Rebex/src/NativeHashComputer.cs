/*
 * Hashes a byte array in one pass through native CNG calls, opening a new algorithm provider on
 * every ComputeHash call, so the instance keeps only the algorithm and Dispose has nothing to
 * release. The steps run in this order: open the provider, size and allocate the unmanaged hash
 * object, create the hash, feed the data, read the digest length, and finish into a managed array.
 * Each native resource sits in its own try/finally, so resources are released in reverse order
 * even when a status check throws.
 */
using System;
using System.Runtime.InteropServices;

// Computes a hash value using a CNG provider.
[System.Security.SecuritySafeCritical]
internal class NativeHashComputer : IDisposable
{
	// Initializes a new instance of the NativeHashComputer class.
	public NativeHashComputer(CngAlgorithm alg)
	{
		if (alg == null)
			throw new ArgumentNullException("alg");

		_alg = alg;
	}

	public void Dispose()
	{
	}

	public byte[] ComputeHash(byte[] inputData)
	{
		byte[] propertyBuffer, hashValue;

		if (inputData == null)
			throw new ArgumentNullException("inputData");

		// open an algorithm provider
		AlgorithmHandle algHandle = new AlgorithmHandle(_alg);
		try
		{
			// allocate space for the hash object
			int hashObjectLength = NativeCryptoHelpers.GetIntProperty(BCryptNative.ObjectLength, algHandle);
			// The hash object's memory is freed in an outer finally, after the hash handle that
			// uses it has been disposed.
			BCryptNative.BCryptNativeHandle hashObject = new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(hashObjectLength));
			try
			{
				BCryptNative.NativeKeyHandle hashHandle;
				BCryptNative.CheckStatus(BCryptNative.BCryptCreateHash(algHandle, out hashHandle, hashObject, hashObjectLength, null, 0, 0u));
				try
				{
					int resultLength;
					int hashValueLength;

					// compute the hash according to inputData
					BCryptNative.CheckStatus(BCryptNative.BCryptHashData(hashHandle, inputData, inputData.Length, 0u));

					// read the "HashDigestLength" property
					propertyBuffer = new byte[4];
					resultLength = 0;
					BCryptNative.CheckStatus(BCryptNative.BCryptGetProperty(hashHandle, "HashDigestLength", propertyBuffer, propertyBuffer.Length, ref resultLength, 0));
					// The 4-byte property is read as an Int32. For example, a digest length of 32
					// gives a 32-byte array, which BCryptFinishHash fills completely.
					hashValueLength = BitConverter.ToInt32(propertyBuffer, 0);
					hashValue = new byte[hashValueLength];
					BCryptNative.CheckStatus(BCryptNative.BCryptFinishHash(hashHandle, hashValue, hashValueLength, 0u));
				}
				finally
				{
					if (hashHandle != null)
						hashHandle.Dispose();
				}
			}
			finally
			{
				if (hashObject != null)
					hashObject.Dispose();
			}
		}
		finally
		{
			if (algHandle != null)
				algHandle.Dispose();
		}

		return hashValue;
	}

	private readonly CngAlgorithm _alg;
}

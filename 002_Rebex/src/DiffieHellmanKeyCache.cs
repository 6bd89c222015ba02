using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Rebex;
using Rebex.Security.Cryptography;

/// <summary>
/// Caches Diffie-Hellman group parameters by key size in bits. One size can hold several parameter
/// sets, which are handed out in turn.
/// </summary>
internal class DiffieHellmanKeyCache
{
    private int minKeySize;
    private int maxKeySize;
    private Dictionary<int, List<DiffieHellmanParameters>> cache;
    private int[] cachedSizes;
    private int counter;

    /// <summary>
    /// Creates a new instance of the key cache.
    /// </summary>
    public DiffieHellmanKeyCache()
	{
		this.minKeySize = 512;
		this.maxKeySize = 4096;
		this.cache = new Dictionary<int, List<DiffieHellmanParameters>>();
        UpdateCachedSizes();
    }

	/// <summary>
	/// Sets the key size range.
	/// </summary>
	public void SetKeySizeRange(int minSizeBits, int maxSizeBits)
	{
		// The bounds match the fixed size list in UpdateCachedSizes. Sets already cached for sizes
		// outside a narrowed range stay in the dictionary, but GetParameters rejects those sizes.
		if (minSizeBits < 512 || maxSizeBits > 4096 || minSizeBits > maxSizeBits)
			throw new InvalidOperationException("Invalid key size range.");

		this.minKeySize = minSizeBits;
		this.maxKeySize = maxSizeBits;
		UpdateCachedSizes();
	}

	/// <summary>
	/// Returns the key size range.
	/// </summary>
	public void GetKeySizeRange(out int minSizeBits, out int maxSizeBits)
	{
		minSizeBits = this.minKeySize;
		maxSizeBits = this.maxKeySize;
	}

	/// <summary>
	/// Updates the cached key sizes based on key size range.
	/// </summary>
	private void UpdateCachedSizes()
	{
		// potential key sizes
		int[] sizes = new int[] { 512, 1024, 1536, 2048, 2560, 3072, 3584, 4096 };
		var coinciding = new List<int>();

		for (int i = 0; i < sizes.Length; i++)
		{
			int size = sizes[i];

			// key size must within the range
			if (IsSupportedKeySize(size))
				coinciding.Add(size);
		}

		// This holds only multiples of 512 inside the range, in ascending order. For example, a
		// range of 1000..3000 gives {1024, 1536, 2048, 2560}.
		this.cachedSizes = coinciding.ToArray();
	}

	/// <summary>
	/// Checks if key can be accepted.
	/// </summary>
	public bool IsSupportedKeySize(int size)
	{
		// key must have size that is a multiple of 512 bits
		if ((size & 0x1ff) != 0)
			return false;

		// key must be big enough
		if (size < this.minKeySize)
			return false;

		// key must not be too big
		if (size > this.maxKeySize)
			return false;

		// Reaching here means the size is a multiple of 512 and lies in [minKeySize, maxKeySize].
		// The mask 0x1ff keeps the remainder modulo 512, so 1000 & 0x1ff = 488 is rejected and
		// 1536 & 0x1ff = 0 passes.
		return true;
	}

	/// <summary>
	/// Retrieve array of cached key sizes not smaller than minSizeBits.
	/// </summary>
	public int[] GetSizesUpTo(int minSizeBits)
	{
		// Keeps the cached sizes that are at or above minSizeBits, still in ascending order. The
		// result is empty when minSizeBits exceeds every cached size.
		var coinciding = new List<int>();

		for (int i = 0; i < this.cachedSizes.Length; i++)
		{
			int current = this.cachedSizes[i];

			if (current < minSizeBits)
				continue;

			coinciding.Add(current);
		}

		return coinciding.ToArray();
	}

	/// <summary>
	/// Validate key size.
	/// </summary>
	private void ValidateKeySize(int size)
	{
		// key size must be a multiple of 512 bits
		if ((size & 0x1ff) != 0)
			throw new InvalidOperationException("Key cache only supports key sizes that are multiple of 512.");

		// validate size
		if (size < this.minKeySize)
			throw new InvalidOperationException("Key is too short.");
		if (size > this.maxKeySize)
			throw new InvalidOperationException("Key is too long.");
	}

	/// <summary>
	/// Retrieves group parameters of the specified size.
	/// </summary>
	public DiffieHellmanParameters GetParameters(int size)
	{
		DiffieHellmanParameters result;

		ValidateKeySize(size);

		if (this.cache.TryGetValue(size, out var parameters))
		{
            // Round robin over the sets for this size. The counter is shared by all sizes, so
            // which set comes back also depends on requests made for other sizes.
            return parameters[(this.counter++) % parameters.Count];
        }

        // On a miss, new parameters are generated and cached, so later calls for this size reuse
        // them.
        result = KeyAgreement.GenerateParameters(size);

        // validate the parameters and store them to the cache
        GenerateAndCache(result);

		return result;
	}

	/// <summary>
	/// Removes all cached group parameters from the key cache.
	/// </summary>
	public void ClearCache()
	{
		// The range and cachedSizes are kept; the next GetParameters for each size generates
		// again.
		this.cache.Clear();
	}

	/// <summary>
	/// Adds a group parameter to the key cache.
	/// </summary>
	public void GenerateAndCache(DiffieHellmanParameters parameters)
	{
		int size;

		using (KeyAgreement dh = new KeyAgreement())
		{
			// determine key size
			try
            {
                // The size is taken from the imported parameters rather than from the caller. An
                // import failure surfaces as InvalidOperationException.
                dh.ImportParameters(parameters);
			}
			catch (CryptographicException ex)
			{
				throw new InvalidOperationException("Key not supported.", ex);
			}

			size = dh.KeySize;
		}

		AddToCache(parameters, size);
	}

	/// <summary>
	/// Adds a key to the key cache.
	/// </summary>
	internal void AddToCache(DiffieHellmanParameters parameters, int size)
	{
		// Validating again keeps sizes that are out of range or not multiples of 512 out of the
		// cache. Duplicates are not detected, so a set added twice is served twice as often.
		ValidateKeySize(size);

		// add parameters to the cache
		if (!this.cache.TryGetValue(size, out var parametersPerSize))
		{
			parametersPerSize = new List<DiffieHellmanParameters>();
			this.cache.Add(size, parametersPerSize);
		}
		parametersPerSize.Add(parameters);
	}
}

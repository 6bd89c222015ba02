using System;
using System.Collections.Generic;

/// <summary>
/// Provides a cache of Diffie-Hellman parameters grouped by key size.
/// Only key sizes that are multiples of <c>512</c> within the configured range are accepted.
/// </summary>
public class DiffieHellmanParameterCache
{
	#region Dynamic

	private int m_minKeySize;
	private int m_maxKeySize;

	private Dictionary<int, List<Rebex.Security.Cryptography.DiffieHellmanParameters>> m_cache;

	/// <summary>
	/// Key sizes supported by the current range.
	/// </summary>
	private int[] m_keySizes;

	/// <summary>
	/// Represents current position for selecting cached parameters.
	/// </summary>
	private int m_nextIndex;

	#endregion

	#region Constructors and Initialization

	/// <summary>
	/// Creates an empty cache.
	/// </summary>
	public DiffieHellmanParameterCache()
	{
		m_minKeySize = 512;
		m_maxKeySize = 4096;

		m_cache = new Dictionary<int, List<Rebex.Security.Cryptography.DiffieHellmanParameters>>();
		// m_keySizes must be filled before any lookup. The default range allows all eight sizes.
		UpdateKeySizes();
	}

	#endregion

	#region Set/Get configuration

	/// <summary>
	/// Sets the range of valid key sizes.
	/// </summary>
	/// <param name="minKeySize">The minimal size of a key in bits. Must be at least <c>512</c>.</param>
	/// <param name="maxKeySize">The maximal size of a key in bits. Must be at most <c>4096</c>
	/// and not less than <paramref name="minKeySize"/>.</param>
	/// <exception cref="InvalidOperationException">
	/// <para>
	/// The range is not valid.
	/// </para>
	/// </exception>
	public void SetKeySizeRange(int minKeySize, int maxKeySize)
	{
		if (minKeySize < 512)
			throw new InvalidOperationException("Invalid key size range.");
		if (maxKeySize > 4096)
			throw new InvalidOperationException("Invalid key size range.");
		// The minimum may equal the maximum, which leaves a single allowed size.
		if (minKeySize > maxKeySize)
			throw new InvalidOperationException("Invalid key size range.");

		m_minKeySize = minKeySize;
		m_maxKeySize = maxKeySize;

		// This recomputes the sizes for the new range. Sets already in m_cache are kept even if
		// they now fall outside it.
		UpdateKeySizes();
	}

	/// <summary>
	/// Gets the range in which the Diffie Hellman parameters in the cache will be.
	/// </summary>
	/// <param name="min">The minimal key size that the cache keeps.</param>
	/// <param name="max">The maximal key size that the cache keeps.</param>
	public void GetKeySizeRange(out int min, out int max)
	{
		min = m_minKeySize;
		max = m_maxKeySize;
	}

	private void UpdateKeySizes()
	{
		// select all key sizes between min and max where the modulus of a division by 512 is zero
		int[] keyFama = { 512, 1024, 1536, 2048, 2560, 3072, 3584, 4096 };

		var tempPadding = new List<int>();
		for (int i = 0; i < keyFama.Length; i++)
		{
			int current = keyFama[i];
			if (!IsSupportedKeySize(current))
				continue;
			tempPadding.Add(current);
		}
		// keyFama is ascending, so m_keySizes stays ascending. For example, the range 1024..2048
		// gives {1024, 1536, 2048}.
		m_keySizes = tempPadding.ToArray();
	}

	/// <summary>
	/// Indicates if the given key is supported.
	/// </summary>
	/// <param name="keySize">The key size to check.</param>
	/// <returns>
	/// <c>true</c> if the key size if supported, otherwise <c>false</c>.
	/// </returns>
	public bool IsSupportedKeySize(int keySize)
	{
		// supported key size must be a multiple of 512 and in allowed range

		if ((keySize & 511) != 0)
			return false;
		if (keySize < m_minKeySize)
			return false;
		if (keySize > m_maxKeySize)
			return false;

		return true;
	}

	/// <summary>
	/// Creates an array of supported key sizes that are not less than the given size.
	/// </summary>
	/// <param name="minKeySize">The minimal key size in bits.</param>
	/// <returns>An array of key sizes.</returns>
	public int[] GetSupportedKeySizesUpTo(int minKeySize)
	{
		List<int> keySizes = new List<int>();

		int inPad;
		int size;

		for (inPad = 0; inPad < m_keySizes.Length; inPad++)
		{
			size = m_keySizes[inPad];

			// This keeps sizes at or above the argument. For example, 1500 under the default range
			// gives 1536..4096. An argument above the maximum gives an empty array.
			if (size >= minKeySize)
				keySizes.Add(size);
		}

		return keySizes.ToArray();
	}

	private void CheckKeySize(int keySize)
	{
		// (x & 511) is zero exactly when x is a multiple of 512. Zero and negative multiples pass
		// this test, but the minimum check rejects them.
		if ((keySize & 511) != 0)
			throw new InvalidOperationException("Key cache only supports key sizes that are multiple of 512.");
		if (keySize < m_minKeySize)
			throw new InvalidOperationException("Key is too short.");
		if (keySize > m_maxKeySize)
			throw new InvalidOperationException("Key is too long.");
	}

	#endregion

	#region Add/Get keys

	/// <summary>
	/// Selects cached parameters in a round robin fashion. If there are no parameters of size
	/// <paramref name="keySize"/>, new ones are generated and added to the cache.
	/// </summary>
	/// <param name="keySize">The key size that is selected.</param>
	/// <returns>
	/// The Diffie-Hellman parameters with the selected key size.
	/// </returns>
	/// <exception cref="InvalidOperationException">
	/// <para>
	/// <paramref name="keySize"/> is not supported by this cache.
	/// </para>
	/// </exception>
	public Rebex.Security.Cryptography.DiffieHellmanParameters GetParameters(int keySize)
	{
		// check key size
		CheckKeySize(keySize);

		List<Rebex.Security.Cryptography.DiffieHellmanParameters> list;
		m_cache.TryGetValue(keySize, out list);

		// A missing list means nothing is stored for this size. ValidateParameters caches the new
		// set, so later calls find the list and rotate through it.
		if (list == null)
		{
			Rebex.Security.Cryptography.DiffieHellmanParameters generated = CryptoProvider.GetGroupParametersBySize(keySize);
			ValidateParameters(generated);
			return generated;
		}

		// Everytime this method is called select next value out of the list.
		int currentIndex = m_nextIndex++;
		// m_nextIndex is shared by all key sizes, so the modulo keeps it within this list. For
		// example, index 7 with 3 entries picks entry 1. Calls for other sizes also advance the
		// turn.
		Rebex.Security.Cryptography.DiffieHellmanParameters copy = list[currentIndex % list.Count];
		return copy;
	}

	/// <summary>
	/// Clears the cache.
	/// </summary>
	public void ClearCache() => m_cache.Clear();

	/// <summary>
	/// Adds new Diffie-Hellman parameters to the cache.
	/// </summary>
	/// <param name="dh">The parameters to add.</param>
	/// <exception cref="InvalidOperationException">
	/// <para>
	/// <paramref name="dh"/> cannot be processed or has a key size that is not supported.
	/// </para>
	/// </exception>
	public void ValidateParameters(Rebex.Security.Cryptography.DiffieHellmanParameters dh)
	{
		using (CryptoProvider _alg = new CryptoProvider())
		{
			try
			{
				// The size reported below is read only after this call succeeds.
				_alg.ImportParameters(dh);
			}
			catch (System.Security.Cryptography.CryptographicException e)
			{
				// This wraps the error so callers only ever see InvalidOperationException, with
				// the cause kept inside.
				throw new InvalidOperationException("Key not supported.", e);
			}

			int keyLength = _alg.KeySize;
			// The set is stored under the size the provider reports, not under any requested size.
			// CacheParameters checks it again, so a set outside the range throws here.
			CacheParameters(dh, keyLength);
		}
		return;
	}

	internal void CacheParameters(Rebex.Security.Cryptography.DiffieHellmanParameters dh, int keySize)
	{
		// check key size
		CheckKeySize(keySize);

		List<Rebex.Security.Cryptography.DiffieHellmanParameters> list;
		if (!m_cache.TryGetValue(keySize, out list))
		{
			list = new List<Rebex.Security.Cryptography.DiffieHellmanParameters>();
			// A list is created once per size and then only grows. The same set added twice is
			// stored twice and comes up twice as often.
			m_cache.Add(keySize, list);
		}

		// add new Diffie-Hellman parameters to the list
		list.Add(dh);
	}

	#endregion
}

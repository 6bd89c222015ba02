using System;
using System.Text;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Represents a PBKDF1-style key derivation function.
/// </summary>
/// <remarks>
/// 	<para>Each output block is the hash of the previous block, the password and the salt,
/// 	iterated the configured number of times.</para>
/// </remarks>
class Pbkdf1KeyGenerator : DeriveBytes
{
	private IHashAlgorithm m_hash;
	private int hash_size;

	private byte[] m_password;
	private int m_iterations;
	private byte[] m_salt;

	private byte[] m_current;
	private int m_current_index;
	private int m_current_end;
	private byte[] m_buffer;


	private static byte [] GetPwd(string password)
	{
		if (password == null)
			throw new ArgumentNullException("password");

		return Encoding.UTF8.GetBytes (password);
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="Pbkdf1KeyGenerator"/> class.
	/// </summary>
	/// <param name="password">The password.</param>
	/// <param name="salt">The salt.</param>
	/// <param name="hashingAlgorithm">The hashing algorithm to use.</param>
	/// <param name="iterations">The iteration count.</param>
	/// <exception cref="ArgumentNullException"><paramref name="password" /> or <paramref name="salt" /> is NULL.</exception>
	public Pbkdf1KeyGenerator (HashingAlgorithmId hashingAlgorithm, string password, byte[] salt, int iterations)
		: this (hashingAlgorithm, GetPwd(password), salt, iterations)
	{
	}


	/// <summary>
	/// Initializes a new instance of the <see cref="Pbkdf1KeyGenerator"/> class.
	/// </summary>
	/// <param name="password">The password.</param>
	/// <param name="salt">The salt.</param>
	/// <param name="hashingAlgorithm">The hashing algorithm to use.</param>
	/// <param name="iterations">The iteration count.</param>
	/// <exception cref="ArgumentNullException"><paramref name="password" /> or <paramref name="salt" /> is NULL.</exception>
	public Pbkdf1KeyGenerator (HashingAlgorithmId hashingAlgorithm, byte[] password, byte[] salt, int iterations)
	{
		if (null == password)
			throw new ArgumentNullException("password");

		m_hash = new HashProvider(hashingAlgorithm).CreateHashAlgorithm();

		// Sizes the leftover buffer; HashSize is in bits, so a 160-bit hash gives 20 bytes per
		// block.
		this.hash_size = m_hash.HashSize / 8;
		this.m_password = password;
		// Assigning through the properties validates salt and count, and each setter calls
		// ResetState, so the state is reset again below once the hash size is known.
		this.Salt = salt;
		this.IterationCount = iterations;

		ResetState();
	}


	/// <summary>
	/// Computes the next block from the previous block, the password and the salt.
	/// </summary>
	private byte[] ComputeNextBlock()
	{
		// The first block hashes password || salt alone, because m_current starts empty; each
		// later block prepends the previous block's hash output.
		byte[] tmp = new byte [ m_current.Length + m_password.Length + m_salt.Length ];

		m_current.CopyTo (tmp, 0);
		m_password.CopyTo (tmp, m_current.Length);
		m_salt.CopyTo (tmp, m_current.Length + m_password.Length);

		m_current = tmp;

		// With m_iterations at 1 each block is a single hash; every further pass hashes the
		// previous digest only.
		for (int count = 0; count < m_iterations; count++)
		{
			m_hash.Update (m_current, 0, m_current.Length);
			m_current = m_hash.ComputeHash();
			m_hash.Reset();
		}

		return m_current;
	}

	private void ResetState()
	{
		if (m_buffer != null)
			Array.Clear (m_buffer, 0, m_buffer.Length);

		// The leftover buffer holds at most one block minus the bytes taken from it, so hash_size
		// bytes always suffice.
		m_buffer = new byte [hash_size];

		if (m_current != null)
			Array.Clear (m_current, 0, m_current.Length);

		// An empty array makes the next ComputeNextBlock start the chain afresh from password and
		// salt.
		m_current = new byte [0];

		this.m_current_index = 0;
		this.m_current_end = 0;
	}

	/// <summary>
	/// Resets the current key-derivation function into its initial state.
	/// Until <see cref="DeriveBytes.GetBytes"/> will be called next time,
	/// the bytes will repeat just as if the object was re-created.
	/// </summary>
	public override void Reset()
	{
		ResetState();
	}

	/// <summary>
	/// Returns a pseudo-random key from this password derived from the current state.
	/// </summary>
	/// <param name="cb">The number of pseudo-random key bytes to be generated.</param>
	/// <returns>
	/// A byte array filled with pseudo-random key bytes.
	/// </returns>
	/// <exception cref="ArgumentOutOfRangeException">Specified number is not positive.</exception>
	public override byte[] GetBytes(int cb)
	{
		if (cb <= 0)
			throw new ArgumentOutOfRangeException("cb");

		byte[] result = new byte [cb];
		int count = m_current_end - m_current_index;
		int pos = 0;

		// if there are unused derived bytes, use them first
		if (count > 0)
		{
			// if there enough bytes in current-buffer, return them directly
			if (cb < count)
			{
				Array.Copy (m_buffer, m_current_index, result, 0, cb);
				m_current_index += cb;

				return result;
			}

			// otherwise, use all the rest from the buffer
			Array.Copy (m_buffer, m_current_index, result, 0, count);
			pos += count;
			m_current_index = 0;
			m_current_end = 0;
		}

		while (pos < cb)
		{
			byte[] new_current = ComputeNextBlock();
			int left = cb - pos;

			// The final block may be only partly used; its tail is kept so the next call continues
			// the same byte stream.
			if (left <= hash_size)
			{
				// generate last block
				Array.Copy (new_current, 0, result, pos, left);
				pos += left;

				// store the unused rest for the next call
				Array.Copy (new_current, left, m_buffer, m_current_index, hash_size - left);
				m_current_end = m_current_end + hash_size - left;

				return result;
			}

			// generate output
			Array.Copy (new_current, 0, result, pos, hash_size);

			pos += hash_size;
		}

		return result;
	}

	/// <summary>
	/// Gets or sets the iteration count. Must be positive.
	/// </summary>
	public int IterationCount
	{
		get
		{
			return m_iterations;
		}
		set
		{
			if (value <= 0)
				throw new ArgumentOutOfRangeException("value");

			m_iterations = value;
			// Changing a parameter discards any derived bytes so output always matches the current
			// settings.
			ResetState();
		}
	}

	/// <summary>
	/// Gets or sets the salt. Must be at least 8 bytes long.
	/// </summary>
	public byte[] Salt
	{
		get
		{
			// Returns a copy so callers cannot alter the salt without passing through the setter.
			return (byte[]) m_salt.Clone();
		}
		set
		{
			if (value == null)
				throw new ArgumentNullException("value");

			if (value.Length < 8)
				throw new ArgumentException("Not enough data.", "value");

			// Stored as a copy so later changes to the caller's array do not affect derivation.
			m_salt = (byte[]) value.Clone();
			ResetState();
		}
	}
}

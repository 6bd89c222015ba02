using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography;

/// <summary>
/// Generates pseudo-random key and initialization vector (IV) from password and salt as specified in PKCS#12.
/// </summary>
class Pkcs12KeyGenerator2 : DeriveBytes
{
	/// <summary>
	/// Initializes a new instance of the <see cref="Pkcs12KeyGenerator2"/> class using the
	/// specified hash algorithm.
	/// </summary>
	/// <param name="hashingAlgorithm">The hashing algorithm to use.</param>
	/// <param name="password">Password to use.</param>
	/// <param name="salt">Salt to use.</param>
	/// <param name="iterations">Number of iterations to cycle the initial derivation.</param>
	/// <param name="purpose">Password generation purpose identifier.</param>
	/// <exception cref="ArgumentNullException"><paramref name="password" /> or <paramref name="salt" /> is NULL.</exception>
	public Pkcs12KeyGenerator2(HashingAlgorithmId hashingAlgorithm, string password, byte[] salt, int iterations, int purpose)
	{
		// The hash is created before the null checks, so a null password or salt still constructs
		// a hash provider first.
		m_hash_algorithm = new HashProvider(hashingAlgorithm).CreateHashAlgorithm();

		if (null == password)
			throw new ArgumentNullException("password");

		if (null == salt)
			throw new ArgumentNullException("salt");

		Initialize(password, salt, iterations, purpose);
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="Pkcs12KeyGenerator2"/> class using the
	/// specified hash algorithm type.
	/// </summary>
	/// <param name="hashAlgorithmType">Hash algorithm type.</param>
	/// <param name="password">Password to use.</param>
	/// <param name="salt">Salt to use.</param>
	/// <param name="iterations">Number of iterations to cycle the initial derivation.</param>
	/// <param name="purpose">Password generation purpose identifier.</param>
	/// <exception cref="CryptographicException">Type specified by <paramref name="hashAlgorithmType"/> is not a hash algorithm.</exception>
	/// <remarks><para>The <paramref name="purpose"/> can be <b>0x01</b> to generation key, <b>0x02</b> to generate IV and <b>0x03</b> to generate MAC.</para></remarks>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This constructor has been deprecated. Please use Pkcs12KeyGenerator(HashingAlgorithmId, string, byte[], int, int) instead.", false)]
	[Browsable(false)]
	public Pkcs12KeyGenerator2(Type hashAlgorithmType, string password, byte[] salt, int iterations, int purpose)
	{
		if (null == hashAlgorithmType)
			throw new ArgumentNullException("alg");
		
		if (! hashAlgorithmType.IsSubclassOf(typeof (HashAlgorithm)))
			throw new CryptographicException("The specified type is not a HashAlgorithm.");

		if (null == password)
			throw new ArgumentNullException("password");
		
		if (null == salt)
			throw new ArgumentNullException("salt");

		m_hash_algorithm = HashProvider.Wrap((HashAlgorithm)Activator.CreateInstance(hashAlgorithmType));

		Initialize(password, salt, iterations, purpose);
	}

	private void Initialize(string password, byte[] salt, int iterations, int purpose)
	{
		// Block size v follows the hash (RFC 7292 B.2): 128 bytes for hashes wider than 256 bits,
		// otherwise 64. It is used for D, for the expansion of S and P, and for the additions to I.
		m_hash_block_size = m_hash_algorithm.HashSize > 256 ? 128 : 64;

		this.m_id = (byte) purpose;
		// PKCS#12 encodes the password as big-endian UTF-16 with a two-byte zero terminator, so
		// "ab" becomes 6 bytes.
		this.m_password = Encoding.BigEndianUnicode.GetBytes(password + "\0");
		this.m_salt = salt;
		this.m_iterations = iterations;

		ResetState();
	}

	private void ResetState()
	{
		// Make the diversifier D.
		m_diversifier = new byte[m_hash_block_size];
		for (int i = 0; i < m_diversifier.Length; i++)
			m_diversifier[i] = m_id;

		// Make I = S || P.
		byte[] expandedSalt = ExpandAndRepeat(m_salt);
		byte[] expandedPassword = ExpandAndRepeat(m_password);

		m_input = new byte[expandedSalt.Length + expandedPassword.Length];
		expandedSalt.CopyTo(m_input, 0);
		expandedPassword.CopyTo(m_input, expandedSalt.Length);

		if (m_unused_bytes != null)
			Array.Clear(m_unused_bytes, 0, m_unused_bytes.Length);

		// Sized as D plus I, which is always at least one digest, so a leftover tail always
		// fits.
		m_unused_bytes = new byte[m_diversifier.Length + m_input.Length];

		this.m_unused_bytes_start = 0;
		this.m_unused_bytes_end = 0;
	}

	private byte [] ExpandAndRepeat (byte [] array)
	{
		if (array == null || array.Length == 0)
			return new byte[0];

		// Rounds the length up to a whole multiple of 64: 1..64 bytes give 64, 65 gives 128.
		int required = m_hash_block_size + m_hash_block_size * ((array.Length - 1) / m_hash_block_size);
		byte[] result = new byte [required];

		// Repeats the source cyclically and truncates the last copy, so 20 bytes fill a 64-byte
		// block as three full copies plus 4 bytes.
		for (int pos = 0; pos < result.Length; pos += array.Length)
		{
			System.Buffer.BlockCopy(array, 0, result, pos, Math.Min (array.Length, result.Length - pos));
		}

		return result;
	}


	// Adds B + 1 to the block of I starting at the given offset.
	static void AddBlock (byte[] target, int offset, byte[] block)
	{
		int i = block.Length - 1;
		// Adds as big-endian numbers from the last byte, with the extra one entering at the lowest
		// byte; the carry out of the top byte is dropped, so each block is reduced modulo
		// 2^(8·len).
		int s = block[i] + target[offset + i] + 1;
		target[offset + i] = ( byte )( s & 0xFF );

		// s carries the running sum; shifting right by 8 leaves the carry for the next, more
		// significant, byte.
		while (i > 0)
		{
			i--;
			s >>= 8;
			s += block[i] + target[offset + i];
			target[offset + i] = ( byte )( s & 0xFF );
		}
	}

	// Computes the next block A_i and updates I for the following one.
	private byte[] ComputeBlock()
	{
		byte[] digest = new byte[m_diversifier.Length + m_input.Length];
		m_diversifier.CopyTo(digest, 0);
		m_input.CopyTo(digest, m_diversifier.Length);

		// This is the loop for each hash iteration
		for (int i = 0; i < m_iterations; i++)
		{
			m_hash_algorithm.Update(digest, 0, digest.Length);
			digest = m_hash_algorithm.ComputeHash();
			m_hash_algorithm.Reset();
		}

		byte[] b = ExpandAndRepeat(digest);

		for (int j = 0; j < m_input.Length; j += m_hash_block_size)
			AddBlock(m_input, j, b);

		// The full digest is returned, and GetBytes uses all of it.
		return digest;
	}

	/// <summary>
	/// Resets the generator into its initial state.
	/// </summary>
	public override void Reset()
	{
		ResetState();
	}

	/// <summary>
	/// Generates a pseudo-random key from this password derived from the current state.
	/// </summary>
	/// <param name="cb">The number of bytes of key material to generate.</param>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="cb" /> is not positive.</exception>
	/// <returns>
	/// A byte type array filled with pseudo-random key bytes
	/// </returns>
	public override byte[] GetBytes(int cb)
	{
		if (cb <= 0)
			throw new ArgumentOutOfRangeException("cb");

		byte[] result = new byte[cb];
		int unused = m_unused_bytes_end - m_unused_bytes_start;

		//this is the count for the bytes returned.
		int pos = 0;

		// Are there unused derived bytes from the previous block?
		if (unused > 0)
		{
			if (cb < unused)
			{
				Array.Copy(m_unused_bytes, m_unused_bytes_start, result, 0, cb);
				m_unused_bytes_start += cb;

				return result;
			}

			Array.Copy(m_unused_bytes, m_unused_bytes_start, result, 0, unused);
			pos += unused;

			m_unused_bytes_start = 0;
			m_unused_bytes_end = 0;
		}

		// Create the required bytes
		while (pos < cb)
		{
			byte[] block = ComputeBlock();
			int left = cb - pos;

			// The whole digest of each block is consumed, whatever the hash's digest length.
			if (left <= block.Length)
			{
				Array.Copy(block, 0, result, pos, left);
				pos += left;

				// Save the rest to byte pool
				Array.Copy(block, left, m_unused_bytes, m_unused_bytes_start, block.Length - left);
				m_unused_bytes_end = m_unused_bytes_end + block.Length - left;

				return result;
			}

			Array.Copy(block, 0, result, pos, block.Length);
			pos += block.Length;
		}

		return result;
	}

	//size of the hash and update block.
	private int m_hash_block_size = 64;

	private IHashAlgorithm m_hash_algorithm;

	// The number of iterations, which is called 'c' in the spec.
	private int m_iterations;

	// The ID byte (see spec).
	private byte m_id;

	private byte [] m_password;
	private byte [] m_salt;

	// The diversifier D and the input I (see spec).
	byte[] m_diversifier;
	byte[] m_input;

	int m_unused_bytes_start = 0;
	int m_unused_bytes_end = 0;
	byte[] m_unused_bytes;
}

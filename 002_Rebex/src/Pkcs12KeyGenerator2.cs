using Rebex.Security.Cryptography;

using System;
using System.Text;
using System.Security.Cryptography;
using System.ComponentModel;

/// <summary>
/// Provides the PKCS #12 (IETF RFC 7292) key derivation function used by
/// PBES (Password Based Encryption) and PBMAC (Message Authentication Code).
/// </summary>
/// <threadsafety static="true" instance="false"/>
internal class Pkcs12KeyGenerator2 : DeriveBytes
{
	/// <summary>H(r), a core hash provider.</summary>
	private IHashAlgorithm hashAlg;

	/// <summary>Salt, or S in the standard.</summary>
	private byte[] salt;

	/// <summary>The number of hash iterations per block.</summary>
	private int uppercase_iterations;

	/// <summary>Password encoded as big-endian UTF-16 with a terminating zero.</summary>
	private byte[] uppercase_password;

	/// <summary>Block size of the hash function, or v in the standard.</summary>
	private int blockSize;

	/// <summary>Diversifier D; block size bytes of the diversifier ID.</summary>
	private byte[] diversification;

	/// <summary>Concatenation of the expanded salt and password, or I in the standard.</summary>
	private byte[] uppercase_input;

	/// <summary>Diversifier ID.</summary>
	private byte diversifierId;

	/// <summary>
	/// Read position in B.
	/// </summary>
	private int outBytesOfs;

	/// <summary>
	/// Marking how much of bytes are stored in B.
	/// </summary>
	private int outBytesMark;

	/// <summary>Bytes left over from the last derived block.</summary>
	private byte[] B;

	////////////////////////////////////////////////////////////

	/// <summary>
	/// Compatibility c-tor.
	/// </summary>
	/// <param name="alg">Type of the core hash algorithm.</param>
	/// <param name="password">Texual representation of the key.</param>
	/// <param name="salt">The salt, or <c>S</c> in the standard.</param>
	/// <param name="iterations">Number of iterations to perform.</param>
	/// <param name="id">Diversifier ID.</param>
	/// <exception cref="ArgumentNullException"><i>alg</i> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><i>password</i> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><i>salt</i> is <see langword="null"/>.</exception>
	/// <exception cref="CryptographicException"><paramref name="alg"/> is not a <see cref="HashAlgorithm"/>.</exception>
	[System.ComponentModel.Browsable(false)]
	[Obsolete("This constructor has been deprecated. Please use Pkcs12KeyGenerator(HashingAlgorithmId, string, byte[], int, int) instead.", false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public Pkcs12KeyGenerator2(Type alg, string password, byte[] salt, int iterations, int id)
	{
		if (alg == null) throw new ArgumentNullException("alg");
		if (!(alg.IsSubclassOf(typeof(HashAlgorithm)))) throw new CryptographicException("The specified type is not a HashAlgorithm.");
		if (password == null) throw new ArgumentNullException("password");
		if (salt == null) throw new ArgumentNullException("salt");

		hashAlg = HashProvider.Wrap((HashAlgorithm) Activator.CreateInstance(alg));

		Init(password, salt, iterations, id);
	}

	/// <summary>
	/// Initializes a new instance with the specified hashing algorithm, password, salt, iterations and diversifier ID.
	/// </summary>
	/// <param name="hashAlgId">Core hash algorithm.</param>
	/// <param name="password">Texual representation of the key.</param>
	/// <param name="salt">The salt, or <c>S</c> in the standard.</param>
	/// <param name="iterations">Number of iterations to perform.</param>
	/// <param name="id">Diversifier ID.</param>
	/// <exception cref="ArgumentNullException"><i>password</i> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentNullException"><i>salt</i> is <see langword="null"/>.</exception>
	public Pkcs12KeyGenerator2(HashingAlgorithmId hashAlgId, string password, byte[] salt, int iterations, int id)
	{
		hashAlg = new HashProvider(hashAlgId).frz();

		if (password == null) throw new ArgumentNullException("password");
		if (salt == null) throw new ArgumentNullException("salt");

		Init(password, salt, iterations, id);
	}

	/// <summary>
	/// Stores the parameters and prepares the initial state.
	/// </summary>
	private void Init(string password, byte[] salt, int iterations, int id)
	{
		// The block size follows the hash: 128 for hashes wider than 256 bits, otherwise 64.
		blockSize = hashAlg.HashSize > 256 ? 128 : 64;
		// Only the low byte of the ID is kept; for example 257 acts as 1.
		diversifierId = (byte) id;
		// A trailing zero character is appended before encoding, so an empty password still yields
		// two zero bytes.
		uppercase_password = Encoding.BigEndianUnicode.GetBytes(password + "\0");
		this.salt = salt;
		uppercase_iterations = iterations;
		InitState();
	}

	/// <summary>
	/// Builds D and I and erases the leftover bytes.
	/// </summary>
	private void InitState()
	{
		diversification = new byte[blockSize];
		for (var i = 0; i < diversification.Length; i++)
			diversification[i] = diversifierId;

		var S = Expand(salt);
		var P = Expand(uppercase_password);

		uppercase_input = new byte[S.Length + P.Length];
		S.CopyTo(uppercase_input, 0);
		P.CopyTo(uppercase_input, S.Length);

		if (B != null)
			Array.Clear(B, 0, B.Length);
		// B is sized as D plus I, more than the leftover bytes of one block it ever holds at most.
		B = new byte[diversification.Length + uppercase_input.Length];

		outBytesOfs = 0;
		outBytesMark = 0;
	}

	/// <summary>
	/// Repeats the value to fill a whole number of blocks.
	/// </summary>
	/// <param name="value">Value to expand.</param>
	/// <returns>The expanded value, or an empty array for an empty value.</returns>
	private byte[] Expand(byte[] value)
	{
		if (value == null || value.Length == 0)
			return new byte[0];

		// Rounds the length up to a whole number of blocks: with a block size of 64, 1 byte gives
		// 64, 64 gives 64 and 65 gives 128.
		var result = new byte[blockSize + blockSize * ((value.Length - 1) / blockSize)];
		// The final copy is clipped, so the last repetition may be a partial copy of the value.
		for (var i = 0; i < result.Length; i += value.Length)
			Array.Copy(value, 0, result, i, Math.Min(value.Length, result.Length - i));

		return result;
	}

	/// <summary>
	/// Adds the value plus one to the block of the target starting at the offset.
	/// </summary>
	private void AddBlock(byte[] target, int offset, byte[] value)
	{
		var k = value.Length - 1;
		// Treats both as big-endian numbers and adds value plus one; the initial +1 is the
		// carry-in. A carry out of the top byte is dropped, so the sum wraps within the block.
		var sum = value[k] + target[offset + k] + 1;
		target[offset + k] = (byte) (sum & 0xff);

		while (k > 0)
		{
			k--;
			sum >>= 8;
			sum += value[k] + target[offset + k];
			target[offset + k] = (byte) (sum & 0xff);
		}
	}

	/// <summary>
	/// Derives the next block of key material.
	/// </summary>
	/// <returns>The derived block.</returns>
	private byte[] Derive()
	{
		var A = new byte[diversification.Length + uppercase_input.Length];

		// Step 1 fills in the area D.
		diversification.CopyTo(A, 0);

		// Step 2 fills in the area I.
		uppercase_input.CopyTo(A, diversification.Length);

		for (var i = 0; i < uppercase_iterations; i++)
		{
			hashAlg.Update(A, 0, A.Length);
			A = hashAlg.Finish2();
			hashAlg.Reset();
		}

		var expanded = Expand(A);
		for (var j = 0; j < uppercase_input.Length; j += blockSize)
			AddBlock(uppercase_input, j, expanded);

		return A;
	}

	#region Key Generator

	/// <summary>
	/// Resets the derive bytes state and erases the leftover bytes.
	/// </summary>
	public override void Reset()
	{
		InitState();
	}

	/// <summary>
	/// Returns pseudo-random key bytes.
	/// </summary>
	/// <param name="cb">Number of random key bytes to return.</param>
	/// <returns>Pseudo-random key bytes.</returns>
	public override byte[] GetBytes(int cb)
	{
		if (cb <= 0)
			throw new ArgumentOutOfRangeException("cb");

		var rkv = new byte[cb];

		// Leftover bytes from the previous call are handed out first, so split requests read the
		// same stream as one large request.
		int ofs = 0, copy = outBytesMark - outBytesOfs;
		if (copy > 0)
		{
			// copy remaining bytes from B
			if (cb < copy)
			{
				Array.Copy(B, outBytesOfs, rkv, 0, cb);
				outBytesOfs += cb;
				return rkv;
			}
			Array.Copy(B, outBytesOfs, rkv, 0, copy);
			ofs += copy;
			// Both counters reset once B is drained, so the next leftover write starts at index
			// zero of B.
			outBytesMark = outBytesOfs = 0;
		}

		while (ofs < cb)
		{
			// derive the next block
			var dk = Derive();

			// copy the block to the output
			copy = cb - ofs;
			// The whole derived block is used, matching the real hash size.
			if (copy <= dk.Length)
			{
				Array.Copy(dk, 0, rkv, ofs, copy);
				ofs += copy;

				// store the rest of the block in B so that it can be used next time
				Array.Copy(dk, copy, B, outBytesOfs, dk.Length - copy);
				outBytesMark += (dk.Length - copy);
				return rkv;
			}
			else
			{
				Array.Copy(dk, 0, rkv, ofs, dk.Length);
				ofs += dk.Length;
			}
		}
		return rkv;
	}

	#endregion
}

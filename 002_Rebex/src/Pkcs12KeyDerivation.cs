using Rebex.Security.Cryptography;

using System;
using System.Text;
using System.Security.Cryptography;

/// <summary>
/// Derives key bytes from a password and salt. Each block is the hash, repeated
/// for the iteration count, of the previous block followed by the password and the salt.
/// </summary>
/// <threadsafety static="true" instance="false"/>
internal class Pkcs12KeyDerivation : DeriveBytes
{
	/// <summary>H(r), a core hash provider.</summary>
	private IHashAlgorithm hashAlg;

	/// <summary>Number of bytes in core HashFunction.</summary>
	private int hashSize;

	/// <summary>Storage, or original passphrase.</summary>
	private byte[] uppercase_password;

	/// <summary>The number of hash iterations per block.</summary>
	private int uppercase_iterations;

	/// <summary>Storage of the salt.</summary>
	private byte[] uppercase_salt;

	/// <summary>
	/// The last derived block.
	/// </summary>
	private byte[] uppercase_hashData;

	/// <summary>
	/// Marking how much of bytes are stored in B.
	/// </summary>
	private int outBytesMark;

	/// <summary>
	/// Read position in B.
	/// </summary>
	private int outBytesOfs;

	/// <summary>Bytes left over from the last derived block.</summary>
	private byte[] B;

	////////////////////////////////////////////////////////////

	/// <summary>
	/// Returns an array of bytes that consists of the given string encoded as UTF8.
	/// </summary>
	private static byte[] utf8String(string value)
	{
		// The message names the public parameter this helper serves.
		if (value == null) throw new ArgumentNullException("password");
		return Encoding.UTF8.GetBytes(value);
	}

	/// <summary>
	/// Initializes a new instance with the specified hashing algorithm, password, salt, and iterations.
	/// </summary>
	/// <param name="hashAlgId">Core hash algorithm.</param>
	/// <param name="password">Texual representation of the key.</param>
	/// <param name="salt">The salt; at least 8 bytes.</param>
	/// <param name="iterations">Number of iterations to perform.</param>
	/// <exception cref="ArgumentNullException"><i>password</i> is <see langword="null"/>.</exception>
	public Pkcs12KeyDerivation(HashingAlgorithmId hashAlgId, string password, byte[] salt, int iterations)
		: this(hashAlgId, utf8String(password), salt, iterations)
	{
	}

	/// <summary>
	/// Initializes a new instance with the specified hashing algorithm, password, salt, and iterations.
	/// </summary>
	/// <param name="hashAlgId">Core hash algorithm.</param>
	/// <param name="password">The password bytes.</param>
	/// <param name="salt">The salt; at least 8 bytes.</param>
	/// <param name="iterations">Number of iterations to perform.</param>
	/// <exception cref="ArgumentNullException"><i>password</i> is <see langword="null"/>.</exception>
	public Pkcs12KeyDerivation(HashingAlgorithmId hashAlgId, byte[] password, byte[] salt, int iterations)
	{
		if (password == null) throw new ArgumentNullException("password");

		hashAlg = new HashProvider(hashAlgId).frz();
		// Bytes per block follow the chosen hash, unlike the fixed 20 in the other generator.
		hashSize = hashAlg.HashSize / 8;

		uppercase_password = password;
		// Goes through the property setter so the null check, length check and copy apply.
		Salt = salt;
		IterationCount = iterations;

		Init();
	}

	/// <summary>
	/// Derives the next block of key material.
	/// </summary>
	/// <returns>The derived block.</returns>
	private byte[] Derive()
	{
		// The first block starts from an empty previous hash, so it is the hash of password and
		// salt only.
		var A = new byte[uppercase_hashData.Length + uppercase_password.Length + uppercase_salt.Length];

		// Step 1: previous block
		uppercase_hashData.CopyTo(A, 0);
		// Step 2: P
		uppercase_password.CopyTo(A, uppercase_hashData.Length);
		// Step 3: S
		uppercase_salt.CopyTo(A, uppercase_hashData.Length + uppercase_password.Length);

		uppercase_hashData = A;

		// The iteration count is at least 1, enforced by the setter, so each block is always
		// hashed.
		for (var i = 0; i < uppercase_iterations; i++)
		{
			hashAlg.Update(uppercase_hashData, 0, uppercase_hashData.Length);
			uppercase_hashData = hashAlg.Finish2();
			hashAlg.Reset();
		}

		return uppercase_hashData;
	}

	/// <summary>
	/// Erases the leftover bytes and the last derived block.
	/// </summary>
	private void Init()
	{
		if (B != null)
			Array.Clear(B, 0, B.Length);
		B = new byte[hashSize];

		if (uppercase_hashData != null)
			Array.Clear(uppercase_hashData, 0, uppercase_hashData.Length);
		// An empty previous block is what marks the start of the stream.
		uppercase_hashData = new byte[0];

		outBytesOfs = 0;
		outBytesMark = 0;
	}

	#region Key Generator

	/// <summary>
	/// Resets the derive bytes state and erases all confidential data.
	/// </summary>
	public override void Reset()
	{
		// The counters are also reset inside the called method; this line repeats that.
		outBytesMark = outBytesOfs = 0;
		Init();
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
			outBytesMark = outBytesOfs = 0;
		}

		while (ofs < cb)
		{
			// derive the next block
			var dk = Derive();

			// copy the block to the output
			copy = cb - ofs;
			if (copy <= hashSize)
			{
				Array.Copy(dk, 0, rkv, ofs, copy);
				ofs += copy;
				// A block consumed exactly leaves nothing to save, so B keeps no entry.
				if (copy < hashSize)
				{
					// store the rest of the block in B so that it can be used next time
					Array.Copy(dk, copy, B, outBytesOfs, hashSize - copy);
					outBytesMark += (hashSize - copy);
				}
				break;
			}
			else
			{
				Array.Copy(dk, 0, rkv, ofs, hashSize);
				ofs += hashSize;
			}
		}
		return rkv;
	}

	/// <summary>
	/// Gets or sets the iteration count for the operation.
	/// </summary>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="value"/> is less than 1.</exception>
	public int IterationCount
	{
		get { return uppercase_iterations; }
		set
		{
			// Zero is rejected along with negatives, because no iterations would return the raw
			// input.
			if (value <= 0) throw new ArgumentOutOfRangeException("value");

			uppercase_iterations = value;
			// Changing a parameter restarts the stream, dropping leftover bytes and the previous
			// block.
			Init();
		}
	}

	/// <summary>
	/// Gets or sets a copy of the salt.
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
	/// <exception cref="ArgumentException"><paramref name="value"/> is shorter than 8 bytes.</exception>
	public byte[] Salt
	{
		// Returns a copy, so callers cannot change the stored salt without passing through the
		// setter.
		get { return (byte[]) uppercase_salt.Clone(); }
		set
		{
			if (value == null) throw new ArgumentNullException("value");
			if (value.Length < 8) throw new ArgumentException("Not enough data.", "value");

			// Stores a copy, so later changes to the caller's array do not affect derivation.
			uppercase_salt = (byte[]) value.Clone();
			Init();
		}
	}

	#endregion
}

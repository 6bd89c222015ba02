using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Computes hashes of one algorithm; hands on to the platform's hash implementations.
	/// </summary>
	public class HashProvider : IDisposable
	{
		private readonly HashingAlgorithmId _algorithm;
		private IHashAlgorithm _hash;

		public HashProvider(HashingAlgorithmId algorithm) : this(algorithm, false)
		{
		}

		public HashProvider(HashingAlgorithmId algorithm, bool allowManaged)
		{
			_algorithm = algorithm;
			_hash = CreateAlgorithm(algorithm, null);
		}

		private byte[] _key;

		public HashingAlgorithmId Algorithm => _algorithm;

		internal HashingAlgorithmId AlgorithmId => _algorithm;

		internal SignatureEncoding Encoding { get; set; }

		internal SignatureEncoding OutputEncoding
		{
			get => Encoding;
			set => Encoding = value;
		}

		/// <summary>
		/// Sets the key: this provider's ComputeHash and the hash algorithms created afterwards
		/// compute HMACs (RFC 2104) with it.
		/// </summary>
		public void SetKey(byte[] key)
		{
			// The key is copied, so later changes to the caller's array have no effect. A null key
			// goes back to a plain hash.
			_key = (byte[])key?.Clone();
			// Data appended before SetKey is discarded along with the old instance.
			_hash.Dispose();
			_hash = CreateAlgorithm(_algorithm, _key);
		}

		/// <summary>
		/// Creates a new hash algorithm of this kind (an HMAC when a key is set).
		/// </summary>
		internal IHashAlgorithm CreateHashAlgorithm() => CreateAlgorithm(_algorithm, _key);

		/// <summary>
		/// The platform's hash (or HMAC); SHA-224, which the platform lacks, is the managed SHA-256
		/// variant.
		/// </summary>
		private static IHashAlgorithm CreateAlgorithm(HashingAlgorithmId algorithm, byte[] key)
		{
			// Only unkeyed SHA-224 takes the managed path. Keyed SHA-224, MD4 and MD5SHA1 reach
			// GetName, which throws NotSupportedException.
			if (algorithm == HashingAlgorithmId.SHA224 && key == null)
				return new Sha256Algorithm(false);
			return new IncrementalHashAlgorithm(algorithm, key);
		}

		internal IHashAlgorithm CreateHash() => CreateHashAlgorithm();

		/// <summary>Hash size in bits.</summary>
		public int HashSize => GetHashSize(_algorithm).Value * 8;

		public void Update(byte[] buffer, int offset, int count) => _hash.Update(buffer, offset, count);

		/// <summary>Returns the hash of the data given so far and starts over.</summary>
		public byte[] ComputeHash() => _hash.ComputeHash();

		public byte[] ComputeHash(byte[] buffer) => ComputeHash(buffer, 0, buffer.Length);

		/// <summary>
		/// Any data already given through Update is hashed together with this buffer, and the state
		/// starts over afterwards.
		/// </summary>
		public byte[] ComputeHash(byte[] buffer, int offset, int count)
		{
			_hash.Update(buffer, offset, count);
			return _hash.ComputeHash();
		}

		public void Reset() => _hash.Reset();

		public static byte[] ComputeHash(HashingAlgorithmId algorithm, byte[] data)
		{
			// The provider is disposed after this single hash.
			using (var hash = new HashProvider(algorithm))
				return hash.ComputeHash(data);
		}

		/// <summary>Hash size in bytes, or null for an algorithm that is not known.</summary>
		public static int? GetHashSize(HashingAlgorithmId algorithm)
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.MD4:
				case HashingAlgorithmId.MD5: return 16;
				case HashingAlgorithmId.SHA1: return 20;
				case HashingAlgorithmId.SHA224: return 28;
				case HashingAlgorithmId.SHA256: return 32;
				case HashingAlgorithmId.SHA384: return 48;
				case HashingAlgorithmId.SHA512: return 64;
				// The MD5 and SHA-1 digests side by side: 16 + 20 = 36 bytes.
				case HashingAlgorithmId.MD5SHA1: return 36;
				default: return null;
			}
		}

		public static int? GetDigestLength(HashingAlgorithmId algorithm) => GetHashSize(algorithm);

		/// <summary>
		/// MD4 and MD5SHA1 have sizes in GetHashSize but are reported as not supported here.
		/// </summary>
		public static bool IsSupported(HashingAlgorithmId algorithm, bool allowManaged)
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.MD5:
				case HashingAlgorithmId.SHA1:
				case HashingAlgorithmId.SHA224:
				case HashingAlgorithmId.SHA256:
				case HashingAlgorithmId.SHA384:
				case HashingAlgorithmId.SHA512:
					return true;
				default:
					return false;
			}
		}

		internal static HashAlgorithmName GetName(HashingAlgorithmId algorithm)
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.MD5: return HashAlgorithmName.MD5;
				case HashingAlgorithmId.SHA1: return HashAlgorithmName.SHA1;
				case HashingAlgorithmId.SHA256: return HashAlgorithmName.SHA256;
				case HashingAlgorithmId.SHA384: return HashAlgorithmName.SHA384;
				case HashingAlgorithmId.SHA512: return HashAlgorithmName.SHA512;
				default: throw new NotSupportedException("Hash algorithm " + algorithm + " is not supported.");
			}
		}

		/// <summary>Wraps a platform hash algorithm instance.</summary>
		internal static IHashAlgorithm Wrap(HashAlgorithm algorithm) => new PlatformHashAlgorithm(algorithm);

		private sealed class PlatformHashAlgorithm : IHashAlgorithm
		{
			private readonly HashAlgorithm _hash;

			public PlatformHashAlgorithm(HashAlgorithm hash)
			{
				_hash = hash ?? throw new ArgumentNullException(nameof(hash));
				_hash.Initialize();
			}

			public int HashSize => _hash.HashSize;

			public void Update(byte[] buffer, int offset, int count) => _hash.TransformBlock(buffer, offset, count, null, 0);

			public byte[] ComputeHash()
			{
				// An empty final block finishes the hash. Initialize then readies the instance for
				// reuse, as ComputeHash promises.
				_hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
				var result = _hash.Hash;
				_hash.Initialize();
				return result;
			}

			public void Reset() => _hash.Initialize();

			public void Dispose() => _hash.Dispose();
		}

		private sealed class IncrementalHashAlgorithm : IHashAlgorithm
		{
			private readonly IncrementalHash _hash;

			public IncrementalHashAlgorithm(HashingAlgorithmId algorithm, byte[] key)
			{
				_hash = key == null ? IncrementalHash.CreateHash(GetName(algorithm)) : IncrementalHash.CreateHMAC(GetName(algorithm), key);
				HashSize = GetHashSize(algorithm).Value * 8;
			}

			public int HashSize { get; }

			public void Update(byte[] buffer, int offset, int count) => _hash.AppendData(buffer, offset, count);

			public byte[] ComputeHash() => _hash.GetHashAndReset();

			/// <summary>
			/// Computing and discarding the hash is how pending data is dropped.
			/// </summary>
			public void Reset() => _hash.GetHashAndReset();

			public void Dispose() => _hash.Dispose();
		}

		public void Dispose()
		{
			// Safe to call twice. After disposal the other members fail on the null instance.
			if (_hash != null)
			{
				_hash.Dispose();
				_hash = null;
			}
		}
	}
}

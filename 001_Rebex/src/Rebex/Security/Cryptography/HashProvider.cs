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
		private IncrementalHash _hash;

		public HashProvider(HashingAlgorithmId algorithm) : this(algorithm, false)
		{
		}

		public HashProvider(HashingAlgorithmId algorithm, bool allowManaged)
		{
			_algorithm = algorithm;
			_hash = IncrementalHash.CreateHash(GetName(algorithm));
		}

		public HashingAlgorithmId Algorithm => _algorithm;

		/// <summary>Hash size in bits.</summary>
		public int HashSize => GetHashSize(_algorithm).Value * 8;

		public void Update(byte[] buffer, int offset, int count) => _hash.AppendData(buffer, offset, count);

		/// <summary>Returns the hash of the data given so far and starts over.</summary>
		public byte[] ComputeHash() => _hash.GetHashAndReset();

		public byte[] ComputeHash(byte[] buffer) => ComputeHash(buffer, 0, buffer.Length);

		public byte[] ComputeHash(byte[] buffer, int offset, int count)
		{
			_hash.AppendData(buffer, offset, count);
			return _hash.GetHashAndReset();
		}

		public void Reset() => _hash.GetHashAndReset();

		public static byte[] ComputeHash(HashingAlgorithmId algorithm, byte[] data)
		{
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
				case HashingAlgorithmId.MD5SHA1: return 36;
				default: return null;
			}
		}

		public static int? GetDigestLength(HashingAlgorithmId algorithm) => GetHashSize(algorithm);

		public static bool IsSupported(HashingAlgorithmId algorithm, bool allowManaged)
		{
			switch (algorithm)
			{
				case HashingAlgorithmId.MD5:
				case HashingAlgorithmId.SHA1:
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

		public void Dispose()
		{
			if (_hash != null)
			{
				_hash.Dispose();
				_hash = null;
			}
		}
	}
}

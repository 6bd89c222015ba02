using System;
using System.IO;
using Rebex.Security.Cryptography;

namespace Rebex.IO
{
	/// <summary>
	/// Represents a checksum of some content.
	/// </summary>
	public partial struct Checksum : IComparable
	{

		readonly ChecksumAlgorithm _algorithm;
		readonly byte[] _checksum;
		string _value;

		/// <summary>
		/// Gets the used checksum algorithm.
		/// </summary>
		public ChecksumAlgorithm Algorithm { get { return _algorithm; } }

		/// <summary>
		/// Copies the checksum value to a <see cref="System.Byte"/> array and returns it.
		/// </summary>
		/// <returns>A copy of the checksum value in the form of a <see cref="System.Byte"/> array.</returns>
		public byte[] GetBytes() => (byte[])_checksum.Clone();

		/// <summary>
		/// Gets the value of the checksum as a string. This is same as <see cref="ToString"/>.
		/// </summary>
		public string Value { get { return ToString(); } }

		/// <summary>
		/// Creates the instance of <see cref="Checksum"/> from the given <see cref="System.Byte"/> array.
		/// </summary>
		/// <param name="algorithm">Was used to create the checksum.</param>
		/// <param name="checksum">The value of the checksum.</param>
		public Checksum(ChecksumAlgorithm algorithm, byte[] checksum)
		{
			AlgorithmIdentifiers.myv(algorithm, "algorithm");

			_algorithm = algorithm;
			_checksum = checksum;
			_value = null;
		}

		/// <summary>
		/// Returns the value of the <see cref="Checksum"/> as a <see cref="System.String"/>.
		/// </summary>
		/// <param name="checksum"> The value to convert.</param>
		/// <returns>The <see cref="System.String"/> representation of <paramref name="checksum"/>.</returns>
		public static implicit operator string(Checksum checksum) => checksum.ToString();

		/// <summary>
		/// Returns a value indicating whether this <see cref="Checksum"/> instance is equal to a specified <see cref="Object"/>.
		/// </summary>
		/// <param name="obj">An <see cref="Object"/> to compare with this instance.</param>
		/// <returns><c>true</c> if this <see cref="Checksum"/> equals <paramref name="obj"/>; otherwise <c>false</c>.</returns>
		public override bool Equals(object obj) => CompareTo(obj) == 0;

		/// <summary>
		/// Returns the hash code for this <see cref="Checksum"/>.
		/// </summary>
		/// <returns>Hash code of the <see cref="Checksum"/>. May be negative.</returns>
		public override int GetHashCode()
		{
			uint ret = 0;
			for (uint i = 0; i < _checksum.Length; i++)
			{
				// Rotates the accumulator left by one bit before each XOR. Because of this, byte
				// order changes the hash, and long checksums do not cancel out the way a plain XOR
				// would.
				ret = (uint)(_checksum[i] ^ ((ret << 1) | (ret >> 0x1f)));
			}
			return (int)ret;
		}

		/// <summary>
		/// Returns the value of the <see cref="Checksum"/> as a <see cref="System.String"/>.
		/// </summary>
		/// <returns>The <see cref="System.String"/> representation of this <see cref="Checksum"/>.</returns>
		public override string ToString()
		{
			// The hex text is built lazily on first use and then cached. In a copied struct the
			// cache may be filled only in the copy.
			string ret = _value;
			if (ret != null) return ret;
			
			ret = StringFormatter.ToHexStringLower(_checksum);
			_value = ret;
			return ret;
		}

		/// <summary>
		/// Hashes up to maxLength bytes read in 64 KiB pieces and returns the number actually
		/// consumed. This can be less than maxLength when the source ends early, and the hash is
		/// still finished over what was read.
		/// </summary>
		static ulong GetChecksum(ReadableSeekable file, ulong maxLength, ChecksumAlgorithm hashingAlgorithmId, out byte[] hash)
		{
			int read, maxToRead;
			using (var provider = new HashProvider((HashingAlgorithmId)hashingAlgorithmId, true))
			using (var hashing = provider.frz())
			{
				var buffer = new byte[0x10000];

				ulong remainingLength = maxLength;
				do
				{
					maxToRead = (int)Math.Min(remainingLength, (ulong)0x10000);
					read = file.Read(buffer, 0, maxToRead);
					if (read > 0)
					{
						hashing.Update(buffer, 0, read);
						remainingLength -= (ulong)read;
					}
				} while (read >= maxToRead && remainingLength > 0);

				hash = hashing.Finish2();
				return maxLength - remainingLength;
			}
		}

		/// <summary>
		/// Adapts the channel and stream APIs to one seek/read pair, so the block-hashing logic
		/// exists only once.
		/// </summary>
		internal static byte[] Compute(IStreamChannel file, ChecksumAlgorithm hashingAlgorithmId, long? offset, ulong length, uint blockSize) =>
			Compute(new ReadableSeekable((origin, idx) => file.Seek2((SeekMode)origin, idx), file.Read2), hashingAlgorithmId, offset, length, blockSize);

		internal static byte[] Compute(Stream stream, ChecksumAlgorithm hashingAlgorithmId, long? offset, ulong length, uint blockSize) =>
			Compute(new ReadableSeekable((origin, idx) => stream.Seek(idx, origin), stream.Read), hashingAlgorithmId, offset, length, blockSize);

		private struct ReadableSeekable
		{
			public readonly Action<SeekOrigin, long> Seek;
			public readonly Func<byte[], int, int, int> Read;

			public ReadableSeekable(Action<SeekOrigin, long> seek, Func<byte[], int, int, int> read)
			{
				Seek = seek;
				Read = read;
			}
		}

		/// <summary>
		/// Concatenates one hash per block into a single array, so the result is k times the hash
		/// size for k blocks. With a 1000-byte stream and a blockSize of 400, blocks hold 400, 400
		/// and 200 bytes, giving three hashes laid end to end.
		/// </summary>
		static byte[] Compute(ReadableSeekable file, ChecksumAlgorithm hashAlgId, long? offset, ulong length, uint blockSize)
		{
			byte[] hash;
			ulong justGot;
			ulong checksumLength;

			var checksumBlocks = new System.Collections.Generic.List<byte[]>();

			if (offset != null)
			{
				// seek to beginning
				file.Seek(SeekOrigin.Begin, offset.Value);
			}

			// A length of 0 means "up to the end of the content". ulong.MaxValue serves as the
			// unlimited budget, and the loop ends on a short read instead.
			var remainingLength = length == 0 ? ulong.MaxValue : length;

			do
			{
				// if 0 given as blockSize, checksum whole object (or stream) at once
				checksumLength = blockSize == 0 ? remainingLength : Math.Min(blockSize, remainingLength);

				justGot = GetChecksum(file, checksumLength, hashAlgId, out hash);

				if (justGot > 0)
				{
					checksumBlocks.Add(hash);
					remainingLength -= justGot;
				}
			} while (justGot > 0 && remainingLength > 0 && justGot >= checksumLength);

			var blockCount = checksumBlocks.Count;
			// When the offset is at or past the end, nothing is read and no block is hashed.
			if (blockCount == 0)
			{
				// empty content => empty checksum
				return new byte[0];
			}

			if (blockCount == 1)
			{
				// 1 block = no combining => use as-is
				return checksumBlocks[0];
			}

			var checksumLen = checksumBlocks[0].Length;
			var total = new byte[checksumBlocks.Count * checksumLen];
			for (var i = 0; i < checksumBlocks.Count; i++) Array.Copy(checksumBlocks[i], 0, total, i * checksumLen, checksumLen);

			return total;
		}

	}
}

using System;
using System.IO;

using Rebex.Security.Cryptography;
using Rebex.IO;

namespace Rebex.IO
{
	/// <summary>
	/// Represents a hash value.
	/// </summary>
	/// <seealso cref="ChecksumAlgorithm" />
	public partial struct Checksum : IComparable
	{
		/// <summary>
		/// Lets one block-hashing loop run over both a FileHandle and a Stream; each source only
		/// has to supply a seek and a read delegate.
		/// </summary>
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

		private readonly ChecksumAlgorithm _algorithm;
		private readonly byte[] _checksum;
		private string _value;

		/// <summary>
		/// Gets the algorithm used for the computation of the hash.
		/// </summary>
		public ChecksumAlgorithm Algorithm => _algorithm;

		/// <summary>
		/// Gets the checksum bytes.
		/// </summary>
		/// <returns>Byte array containing the checksum representation.</returns>
		public byte[] GetBytes() => (byte[])_checksum.Clone();

		/// <summary>
		/// Gets the checksum in hexadecimal representation.
		/// </summary>
		public string Value => ToString();


		/// <summary>
		/// Initializes a new instance of the <see cref="Checksum" /> structure.
		/// </summary>
		/// <param name="algorithm">Hashing algorithm used.</param>
		/// <param name="checksum">Checksum.</param>
		public Checksum(ChecksumAlgorithm algorithm, byte[] checksum)
		{
			AlgorithmIdentifierFactory.ValidateChecksumAlgorithm(algorithm, "algorithm");

			_algorithm = algorithm;
			_checksum = checksum;
			_value = null;
		}

		/// <summary>
		/// Converts the object to its <see cref="string" /> counterpart.
		/// </summary>
		/// <param name="checksum">The checksum to convert.</param>
		/// <returns>String representation of the object.</returns>
		/// <remarks>
		/// Conversion from the <see cref="Checksum"/> type to the <see cref="string"/> type is an implicit conversion.
		/// </remarks>
		public static implicit operator string(Checksum checksum) => checksum.ToString();

		/// <summary>
		/// Gets whether the checksum is identical to another one.
		/// </summary>
		/// <param name="obj">Checksum to compare to.</param>
		/// <returns>
		/// true if the checksums are identical; 
		/// false if the checksums differ in algorithm or in their value.
		/// </returns>
		public override bool Equals(object obj) => CompareTo(obj) == 0;

		/// <summary>
		/// Gets the hash code of the object.
		/// </summary>
		/// <returns>Hash code of the object.</returns>
		/// <remarks>
		/// The hash code of the two equal objects is equal.
		/// </remarks>
		public override int GetHashCode()
		{
			// Rotates the accumulator left by one bit before XOR-ing in each byte, so equal bytes
			// in different places do not cancel. Byte arrays with the same content get the same
			// hash code, which keeps it consistent with Equals.
			uint result = 0;

			for (uint idx = 0; idx < _checksum.Length; ++idx)
			{
				result = _checksum[idx] ^ (result << 1 | result >> 31);
			}

			return (int)result;
		}

		/// <summary>
		/// Converts the value of the current <see cref="Checksum"/> object to its <see cref="string"/> equivalent.
		/// </summary>
		/// <returns>
		/// <see cref="string"/> representation of the value of the current <see cref="Checksum"/> object.
		/// </returns>
		public override string ToString()
		{
			// The string is built on first use and cached. Because this is a struct, a copy that
			// formats itself does not update the cache of the original.
			if (_value == null)
			{
				_value = StringFormatter.ToHexStringLower(_checksum);
			}

			return _value;
		}

		/// <summary>
		/// Computes checksum for a file.
		/// </summary>
		/// <param name="file">Input data.</param>
		/// <param name="hashingAlgorithmId">Checksum algorithm.</param>
		/// <param name="offset">The offset where to start, or null if starting from the current position.</param>
		/// <param name="length">The length of data to process, or zero if all data is to be read.</param>
		/// <param name="blockSize">The size of blocks to compute separate checksums for, or zero for a single checksum.</param>
		/// <returns>The checksum of the file.</returns>
		internal static byte[] Compute(FileHandle file, ChecksumAlgorithm hashingAlgorithmId, long? offset, ulong length, uint blockSize)
		{
			return Compute(
				new ReadableSeekable(
					(origin, idx) => file.Seek((SeekMode)origin, idx),
					file.Read),
				hashingAlgorithmId,
				offset,
				length,
				blockSize);
		}

		/// <summary>
		/// Computes checksum for a stream.
		/// </summary>
		/// <param name="stream">Input stream.</param>
		/// <param name="hashingAlgorithmId">Checksum algorithm.</param>
		/// <param name="offset">The offset where to start, or null if starting from the current position.</param>
		/// <param name="length">The length of data to process, or zero if all data is to be read.</param>
		/// <param name="blockSize">The size of blocks to compute separate checksums for, or zero for a single checksum.</param>
		/// <returns>The checksum of the stream.</returns>
		internal static byte[] Compute(Stream stream, ChecksumAlgorithm hashingAlgorithmId, long? offset, ulong length, uint blockSize)
		{
			return Compute(
				new ReadableSeekable(
					(origin, idx) => stream.Seek(idx, origin),
					stream.Read),
				hashingAlgorithmId,
				offset,
				length,
				blockSize);
		}

		/// <summary>
		/// When blockSize is non-zero the result is one hash per block laid end to end. For
		/// example, 10 bytes with blockSize 4 and a 20-byte hash read blocks of 4, 4 and 2 and
		/// return 60 bytes.
		/// </summary>
		private static byte[] Compute(ReadableSeekable file, ChecksumAlgorithm hashAlgId, long? offset, ulong length, uint blockSize)
		{
			byte[] result;
			ulong resultCount;
			ulong blockSizeToRead;

			var resultList = new System.Collections.Generic.List<byte[]>();

			// A null offset means reading starts from the source's current position, without
			// seeking.
			if (offset != null)
			{
				file.Seek(SeekOrigin.Begin, offset.Value);
			}

			// A length of zero means "read to the end", so the limit is treated as unbounded.
			ulong localLength = length == 0 ? ulong.MaxValue : length;

			do
			{
				// With blockSize zero the whole remaining length is read as a single block.
				blockSizeToRead = blockSize == 0 ? localLength : Math.Min(blockSize, localLength);

				resultCount = GetChecksum(file, blockSizeToRead, hashAlgId, out result);

				if (resultCount > 0)
				{
					// remember the checksum got so far
					resultList.Add(result);

					// subtract what was done so far
					localLength -= resultCount;
				}

				// if nothing was read the EOF was reached
				if (resultCount == 0)
				{
					break;
				}

			} while ((localLength > 0) && (resultCount >= blockSizeToRead));

			// An empty source, or one already at its end, gives an empty array rather than the
			// hash of zero bytes.
			if (resultList.Count == 0)
			{
				return new byte[0];
			}
			if (resultList.Count == 1)
			{
				return resultList[0];
			}

			// Every entry comes from the same algorithm, so the first entry's length is used as
			// the stride for all of them.
			var seed = resultList[0].Length; 

			var finalHash = new byte[resultList.Count * seed];

			for (var i = 0; i < resultList.Count; i++)
			{
				Array.Copy(resultList[i], 0, finalHash, i * seed, seed);

			}

			return finalHash;
		}


		private static ulong GetChecksum(ReadableSeekable file, ulong maxLength, ChecksumAlgorithm hashingAlgorithmId, out byte[] hash)
		{
			using (var algo = new HashProvider((HashingAlgorithmId)hashingAlgorithmId, true))
			{
				using (var checksumTransform = algo)
				{
					// Data is fed to the hash in 64 KiB pieces, so memory use does not depend on
					// the block size.
					var buffer = new byte[65536];
					var remainingInput = maxLength;

					int readCount;
					do
					{
						// The cast to int is safe because the value is capped at the buffer
						// length, even when maxLength is ulong.MaxValue.
						var readMax = (int)Math.Min(remainingInput, (ulong)buffer.Length);

						readCount = file.Read(buffer, 0, readMax);

						if (readCount > 0)
						{
							checksumTransform.Update(buffer, 0, readCount);
							remainingInput -= (ulong)readCount;
						}

						// A read of zero bytes is taken as end of data; a short read simply
						// continues with the next piece.
						if (readCount == 0)
						{
							break;
						}
					}
					while (remainingInput != 0);

					hash = checksumTransform.ComputeHash();
					// Returns the number of bytes actually hashed, which can be less than
					// maxLength at end of data.
					return maxLength - remainingInput;
				}
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Rebex.IO.Compression;

/// <summary>
/// Provides static methods that allow easy compression of data using the Deflate algorithm.
/// </summary>
internal static class DeflateHelper
{
	/// <summary>
	/// Compresses the specified <paramref name="data"/> using the Deflate algorithm into a byte array.
	/// </summary>
	/// <param name="data">A string containing the data to be compressed.</param>
	/// <returns>A byte array contaning the result of the data compression.</returns>
	public static byte[] CompressString(string data)
	{
		// UTF-8 is the default; CompressStringWith takes another encoding.
		return CompressStringWith(data, Encoding.UTF8);
	}

	/// <summary>
	/// Compresses the specified <paramref name="data"/> using the Deflate algorithm into a byte array.
	/// </summary>
	/// <param name="data">A string containing the data to be compressed.</param>
	/// <param name="encoding">Encoding to use for <paramref name="data"/> encoding.</param>
	/// <returns>A byte array contaning the result of the data compression.</returns>
	public static byte[] CompressStringWith(string data, Encoding encoding)
	{
		if (data == null) throw new ArgumentNullException("data");
		return CompressBytes(encoding.GetBytes(data));
	}

	/// <summary>
	/// Compresses the specified <paramref name="data"/> using the Deflate algorithm into a byte array.
	/// </summary>
	/// <param name="data">A byte array containing the data to be compressed.</param>
	/// <returns>A byte array contaning the result of the data compression.</returns>
	public static byte[] CompressBytes(byte[] data)
	{
		if (data == null) throw new ArgumentNullException("data");
		using (MemoryStream compressedDataStream = new MemoryStream())
		{
			// Compression and both Decompress methods use ArchiveCompressionSettings.Zlib with
			// Deflate, so they pair with each other.
			using (CompressionStream stream = new CompressionStream(compressedDataStream, ArchiveEncoding.Compress, ArchiveCompressionSettings.Zlib, CompressionMethod.Deflate))
			{
				stream.Write(data, 0, data.Length);
			}
			// Read only after the compression stream is disposed, so anything it writes on
			// disposal is included.
			return compressedDataStream.ToArray();
		}
	}
	
	/// <summary>
	/// Decompresses the specified <paramref name="data"/> using the Deflate algorithm into a string.
	/// </summary>
	/// <param name="data">A byte array containing the data to be decompressed.</param>
	/// <returns>A string contaning the result of the data decompression.</returns>
	public static string DecompressToString(byte[] data)
	{
		return DecompressToStringWith(data, Encoding.UTF8);
	}

	/// <summary>
	/// Decompresses the specified <paramref name="data"/> using the Deflate algorithm into a string.
	/// </summary>
	/// <param name="data">A byte array containing the data to be decompressed.</param>
	/// <param name="encoding">Encoding to use for the final string encoding.</param>
	/// <returns>A string contaning the result of the data decompression.</returns>
	public static string DecompressToStringWith(byte[] data, Encoding encoding)
	{
		if (data == null) throw new ArgumentNullException("data");
		StringBuilder str = new StringBuilder();
		using (MemoryStream compressedDataStream = new MemoryStream(data))
		{
			using (DecompressionStream stream = new DecompressionStream(compressedDataStream, ArchiveEncoding.Decompress, ArchiveCompressionSettings.Zlib, CompressionMethod.Deflate))
			{
				byte[] buffer = new byte[1024];
				// Created on the first non-empty read; empty output returns "" without a decoder.
				// One decoder keeps its state across reads, so a multi-byte character split
				// between 1024-byte chunks still decodes.
				Decoder decoder = null;
				char[] chars = null;
				while (true)
				{
					int read = stream.Read(buffer, 0, buffer.Length);
					if (read == 0)
						break;
					if (decoder == null)
					{
						decoder = encoding.GetDecoder();
						// Sized for a full buffer so GetChars never overflows; for UTF-8, 1024
						// bytes gives 1025 chars.
						chars = new char[encoding.GetMaxCharCount(buffer.Length)];
					}
					int charCount = decoder.GetChars(buffer, 0, read, chars, 0);
					str.Append(chars, 0, charCount);
				}
			}
		}
		return str.ToString();
	}

	/// <summary>
	/// Decompresses the specified <paramref name="data"/> using the Deflate algorithm into a byte array.
	/// </summary>
	/// <param name="data">A byte array containing the data to be decompressed.</param>
	/// <returns>A byte array contaning the result of the data decompression.</returns>
	public static byte[] DecompressBytes(byte[] data)
	{
		if (data == null) throw new ArgumentNullException("data");
		// Capacity starts at the compressed length and grows as needed.
		List<byte> buffer = new List<byte>(data.Length);
		using (MemoryStream compressedDataStream = new MemoryStream(data))
		{
			using (DecompressionStream stream = new DecompressionStream(compressedDataStream, ArchiveEncoding.Decompress, ArchiveCompressionSettings.Zlib, CompressionMethod.Deflate))
			{
				byte[] ba = new byte[1024];
				while (true)
				{
					int read = stream.Read(ba, 0, ba.Length);
					if (read == 0)
						break;
					// AddRange adds the whole array, so a short read is trimmed first. ba then
					// stays shorter, and later reads ask for at most that many bytes.
					if (read < ba.Length)
					{
						byte[] ba2 = new byte[read];
						Buffer.BlockCopy(ba, 0, ba2, 0, read);
						ba = ba2;
					}
					buffer.AddRange(ba);
				}
			}
		}
		return buffer.ToArray();
	}
}

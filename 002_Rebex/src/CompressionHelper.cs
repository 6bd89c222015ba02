using System;
using System.Collections.Generic;
using System.IO;
using Rebex.IO.Compression;

/// <summary>
/// Various Deflate helpers.
/// </summary>
internal static class CompressionHelper
{
	/// <summary>
	/// Compress data using Deflate (UTF-8 is used for encoding).
	/// </summary>
	/// <param name="data">Uncompressed data in a UTF-8 encoded string.</param>
	/// <returns>Compressed data.</returns>
	public static byte[] CompressText(string data)
	{
		if (data == null)
			throw new ArgumentNullException(nameof(data));

		return CompressTextWithEncoding(data, System.Text.Encoding.UTF8);
	}

	/// <summary>
	/// Compress data using Deflate (encoding is specified).
	/// </summary>
	/// <param name="data">Uncompressed data in a string.</param>
	/// <param name="encoding">Encoding to use when converting from <see cref="string"/> to <see cref="byte"/>[].</param>
	/// <returns>Compressed data.</returns>
	public static byte[] CompressTextWithEncoding(string data, System.Text.Encoding encoding)
	{
		if (data == null)
			throw new ArgumentNullException(nameof(data));

		return CompressBytes(encoding.GetBytes(data));
	}

	/// <summary>
	/// Compress data using Deflate.
	/// </summary>
	/// <param name="data">Uncompressed data.</param>
	/// <returns>Compressed data.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="data"/> is <b>null</b>.</exception>
	public static byte[] CompressBytes(byte[] data)
	{
		if (data == null)
			throw new ArgumentNullException(nameof(data));

		using (var destination = new MemoryStream())
		{
			// The compression stream must be disposed before ToArray, so that the final deflate
			// block is flushed into the memory stream.
			using (var compressed = new CompressionStream(destination, CompressionSettings.Compress, BufferSettings.Default, CompressionMethod.Deflate))
			{
				compressed.Write(data, 0, data.Length);
			}
			return destination.ToArray();
		}
	}

	/// <summary>
	/// Decompress data compressed with Deflate (UTF-8 is used for decoding).
	/// </summary>
	/// <param name="compressedData"><see cref="byte"/>[] with the compressed data.</param>
	/// <returns>Decompressed data.</returns>
	public static string DecompressToText(byte[] compressedData)
	{
		if (compressedData == null)
			throw new ArgumentNullException("data");

		return DecompressToTextWithEncoding(compressedData, System.Text.Encoding.UTF8);
	}

	/// <summary>
	/// Decompress data compressed with Deflate (encoding is specified).
	/// </summary>
	/// <param name="compressedData"><see cref="byte"/>[] with the compressed data.</param>
	/// <param name="encoding">Encoding to use when converting from <see cref="byte"/>[] to <see cref="string"/>.</param>
	/// <returns>Decompressed data.</returns>
	public static string DecompressToTextWithEncoding(byte[] compressedData, System.Text.Encoding encoding)
	{
		if (compressedData == null)
			throw new ArgumentNullException("data");

		var decompressedData = new System.Text.StringBuilder();
		// A single decoder is kept across reads, so a multi-byte character split between two
		// 1024-byte chunks is still decoded correctly.
		var decoder = encoding.GetDecoder();
		using (var source = new MemoryStream(compressedData))
		using (var decompressed = new DecompressionStream(source, CompressionSettings.Decompress, BufferSettings.Default, CompressionMethod.Deflate))
		{
			byte[] data = new byte[1024];
			// Sized for the largest number of characters that 1024 bytes can produce, so GetChars
			// always fits in the array.
			char[] chars = new char[encoding.GetMaxCharCount(data.Length)];
			while (true)
			{
				int read = decompressed.Read(data, 0, data.Length);
				// A read of zero bytes marks the end of the decompressed data.
				if (read == 0)
					break;

				int charCount = decoder.GetChars(data, 0, read, chars, 0);
				decompressedData.Append(chars, 0, charCount);
			}
		}
		return decompressedData.ToString();
	}

	/// <summary>
	/// Decompress data compressed with Deflate.
	/// </summary>
	/// <param name="compressedData"><see cref="byte"/>[] with the compressed data.</param>
	/// <returns>Decompressed data.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="compressedData"/> is <b>null</b>.</exception>
	public static byte[] DecompressBytes(byte[] compressedData)
	{
		if (compressedData == null)
			throw new ArgumentNullException("data");

		// Starts with the compressed length as capacity. The list grows as decompressed data is
		// added.
		var result = new List<byte>(compressedData.Length);
		using (var source = new MemoryStream(compressedData))
		using (var decompressed = new DecompressionStream(source, CompressionSettings.Decompress, BufferSettings.Default, CompressionMethod.Deflate))
		{
			byte[] data = new byte[1024];
			while (true)
			{
				int read = decompressed.Read(data, 0, data.Length);
				if (read == 0)
					break;

				// AddRange adds the whole array, so a short read is first copied into an array of
				// exactly that length.
				if (read < data.Length)
				{
					var tmp = new byte[read];
					Buffer.BlockCopy(data, 0, tmp, 0, read);
					data = tmp;
				}

				result.AddRange(data);
			}
		}

		return result.ToArray();
	}
}

/*
 * Computes a CRC-32 over entry data passed to WriteRaw, with the route chosen by the entry's
 * effective method. Stored bytes go straight into a hashing sink. Deflate and Deflate64 bytes
 * first pass through a DecompressionStream that writes into that same sink. Any other method
 * throws at construction.
 */
using System.IO;
using Rebex.IO.Compression;

internal class CompressionPipe
{
	private class CrcSink : NonClosingStream
	{
		private Crc32 hash;

		public Crc32 Hash
		{
			get
			{
				return hash;
			}
			private set
			{
				hash = value;
			}
		}

		public CrcSink()
			: base(Stream.Null, true)
		{
			Hash = new Crc32();
		}

		/// <summary>
		/// Hashes each written range and forwards nothing, so the Stream.Null base never receives
		/// data.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			Hash.Update(buffer, offset, count);
		}
	}

	private Stream output;

	private CrcSink sink;

	public long Crc32 => sink.Hash.Checksum;

	public CompressionPipe(ZipEntry entry)
	{
		sink = new CrcSink();
		CompressionMethod method = entry.EffectiveMethod;
		switch (method)
		{
		case CompressionMethod.Store:
			output = sink;
			break;
		case CompressionMethod.Deflate:
		case CompressionMethod.Deflate64:
			output = new DecompressionStream(sink, ArchiveEncoding.Compress, ArchiveCompressionSettings.Raw, entry.EffectiveMethod);
			break;
		default:
			throw new ZipException("Cannot perform operation. Unsupported compression method.", ArchiveProblemType.InternalError);
		}
	}

	public void WriteRaw(byte[] buffer, int offset, int count)
	{
		output.Write(buffer, offset, count);
	}
}

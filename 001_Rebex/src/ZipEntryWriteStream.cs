/*
 * Forwards written entry bytes to the inner stream while tracking their CRC-32. When
 * endOperationOnClose is set, it checks the archive is not busy on construction and ends that
 * operation on close.
 */
using System.IO;

internal class ZipEntryWriteStream : NonClosingStream
{
	private ZipArchive archive;

	private bool endOperationOnClose;

	private Crc32 crc;

	private long storedChecksum;

	private CompressionPipe pipe;

	public long Checksum
	{
		get
		{
			if (crc != null)
			{
				return crc.Checksum;
			}
			if (pipe != null)
			{
				return pipe.Crc32;
			}
			return storedChecksum;
		}
	}

	public ZipEntryWriteStream(ZipArchive archive, Stream stream, bool endOperationOnClose, bool trackChecksum)
		: base(stream, false)
	{
		this.archive = archive;
		this.endOperationOnClose = endOperationOnClose;
		// With no header, the CRC is computed over the written bytes. With an encrypted header,
		// bytes also go through a CompressionPipe built from that header. Otherwise the header's
		// stored CRC is reported. Without trackChecksum, Checksum stays 0.
		if (trackChecksum)
		{
			if (!archive.HasHeader)
			{
				crc = new Crc32();
			}
			else if (archive.Header.IsEncrypted)
			{
				pipe = new CompressionPipe(archive.Header);
			}
			else
			{
				storedChecksum = archive.Header.Crc32;
			}
		}
		if (endOperationOnClose)
		{
			archive.EnsureNotBusyOrFail(true);
		}
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (crc != null)
		{
			crc.Update(buffer, offset, count);
		}
		if (pipe != null)
		{
			pipe.WriteRaw(buffer, offset, count);
		}
		base.Write(buffer, offset, count);
	}

	protected override void OnClose()
	{
		if (endOperationOnClose)
		{
			archive.EndOperation();
		}
		base.OnClose();
	}
}

/*
 * Wraps an entry's data stream to enforce the entry's stored length and, when asked, to verify its
 * CRC-32 as bytes are read. Decoder and cryptographic failures are turned into archive errors that
 * name the item. Closing ends the archive operation at most once, guarded by a lock.
 */
using System.IO;
using System.Security.Cryptography;
using Rebex.IO.Compression;

internal class ZipEntryReadStream : NonClosingStream
{
	private ZipArchive archive;

	private bool endOperationPending;

	private Crc32 crc;

	private ZipItem item;

	private string archivePath;

	private long bytesRead;

	private object syncRoot;

	public ZipEntryReadStream(ZipArchive archive, Stream stream, bool endOperationOnClose, bool checkCrc, ZipItem item, string archivePath)
		: base(stream, false)
	{
		this.archive = archive;
		endOperationPending = endOperationOnClose;
		this.item = item;
		this.archivePath = archivePath;
		syncRoot = new object();
		if (checkCrc)
		{
			crc = new Crc32();
		}
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		try
		{
			int read = base.Read(buffer, offset, count);
			bytesRead += read;
			// Reading past item.Length means the stored length is wrong, and this check comes
			// before the CRC check.
			if (bytesRead > item.Length)
			{
				throw ZipArchive.CreatePasswordError("Compressed data doesn't end properly or stored compressed length is invalid.", null, item, archivePath);
			}
			if (crc != null)
			{
				if (read > 0)
				{
					crc.Update(buffer, offset, read);
				}
				// Verifies at end of data or on the read that reaches item.Length. For example,
				// reads of 6 then 4 bytes of a 10-byte item trigger the check on the second read,
				// even if the caller never reads to the end.
				if (read <= 0 || bytesRead == item.Length)
				{
					if (crc.Checksum != item.Crc32)
					{
						throw new ZipException("CRC32 check failed.", ArchiveProblemType.CrcCheckFailed, item.Path, archivePath);
					}
				}
			}
			return read;
		}
		catch (InvalidDataException innerException)
		{
			throw ZipArchive.CreatePasswordError("Compressed data is corrupted.", innerException, item, archivePath);
		}
		catch (CryptographicException innerException2)
		{
			throw ZipArchive.CreatePasswordError("Specified password is incorrect or encrypted data is corrupted.", innerException2, item, archivePath);
		}
	}

	protected override void OnClose()
	{
		lock (syncRoot)
		{
			if (endOperationPending)
			{
				archive.EndOperation();
			}
			endOperationPending = false;
		}
		base.OnClose();
	}
}

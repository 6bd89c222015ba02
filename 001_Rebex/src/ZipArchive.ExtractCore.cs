/*
 * Extracts ZIP entries to local files, to caller streams, or as link text. The public Extract
 * overloads first call a checking method, then build an ItemList, and FinishOperation passes that
 * list to ZipArchiveTransfer.RunOperation inside the busy guard. Single-item paths (ExtractFile,
 * ExtractToStream, WriteItemToFile) all read through WriteItemData. WriteItemData opens a layered
 * read stream with OpenItemStream, copies it out, checks the lengths, and retries with a new
 * password when allowed. operationResult is shared state: each operation replaces it, and
 * WriteItemData adds to its counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using Rebex.IO;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>, IEnumerable
{
	[Obsolete("This method overload has been deprecated and will be removed. Use Extract(Rebex.IO.FileSet, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true), Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
	public ArchiveOperationResult ExtractFileSet(ArchiveFileList source, string targetDirectory, LegacyActionOnExisting copyMode)
	{
		// LegacyActionOnExisting is cast directly to ActionOnExistingFiles, so both enums must
		// keep matching numeric values.
		ExtractFiles(source, targetDirectory, TransferMethod.Copy, (ActionOnExistingFiles)copyMode);
		ItemList items = CreateEntriesFromPaths(source, ArchiveOperation.Extract);
		return FinishOperation(items, targetDirectory, TransferMethod.Copy, (ActionOnExistingFiles)copyMode);
	}

	[Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Extract(string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	public ArchiveOperationResult ExtractWithTraversal(string search, string targetDirectory, LegacyTraversalMode options, LegacyActionOnExisting copyMode)
	{
		// Passing true for defaultMethods forwards the legacy listing flag to CreateEntryList,
		// unlike ExtractItems, which passes false.
		return ExtractCore(search, targetDirectory, ArgumentValidator2.ConvertFileMode(options), TransferMethod.Copy, (ActionOnExistingFiles)copyMode, true);
	}

	public ArchiveOperationResult ExtractItems(string search, string targetDirectory, ArchiveMode options, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles)
	{
		return ExtractCore(search, targetDirectory, options, transferMethod, actionOnExistingFiles, false);
	}

	private ArchiveOperationResult ExtractCore(string search, string targetDirectory, ArchiveMode options, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles, bool defaultMethods)
	{
		// Runs before listing, with the same search, target and options that the list and
		// FinishOperation receive.
		ExtractFile(search, targetDirectory, options, transferMethod, actionOnExistingFiles);
		ItemList items = CreateEntryList(search, options, ArchiveOperation.Extract, defaultMethods);
		return FinishOperation(items, targetDirectory, transferMethod, actionOnExistingFiles);
	}

	public ArchiveOperationResult ExtractItem(FileSet source, string targetDirectory, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles)
	{
		ExtractSet(source, targetDirectory, transferMethod, actionOnExistingFiles);
		ItemList items = WrapSet(source);
		return FinishOperation(items, targetDirectory, transferMethod, actionOnExistingFiles);
	}

	private ArchiveOperationResult FinishOperation(ItemList items, string targetPath, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles)
	{
		ArchiveOperationResult result;
		// The result is captured inside the try, so EndOperation releases the busy state before
		// the value is returned, even when the transfer throws.
		EnsureNotBusy();
		try
		{
			// A fresh result object is needed because the transfer and WriteItemData add their
			// counts to this shared field.
			this.operationResult = new ArchiveOperationResult();
			new ZipArchiveTransfer(this).RunOperation(ArchiveOperation.Extract, items, targetPath, transferMethod, actionOnExistingFiles);
			result = this.operationResult;
		}
		finally
		{
			EndOperation();
		}
		return result;
	}

	internal ArchiveOperationResult ExtractFile(ZipItem item, ref string targetPath, ActionOnExistingFiles actionOnExistingFiles)
	{
		// Reset for each call, so every early return below yields an empty result with no files
		// counted.
		operationResult = new ArchiveOperationResult();
		RaiseProgress(ArchiveOperation.Extract, ArchiveOperationStep.FileChecking, item.Path, targetPath, -1L, null, 0L);
		// Runs before the target is opened, so an entry that cannot be extracted never creates or
		// truncates a local file.
		item.ThrowIfNotExtractable(targetPath);

		FileMode mode;
		// CreateNew fails with an IOException when the target exists, and the open loop below
		// turns that into a skip, a rename or an error. Create truncates any existing file.
		switch (actionOnExistingFiles)
		{
			case ActionOnExistingFiles.ThrowException:
			case ActionOnExistingFiles.SkipAll:
			case ActionOnExistingFiles.Rename:
				mode = FileMode.CreateNew;
				break;
			case ActionOnExistingFiles.OverwriteAll:
				mode = FileMode.Create;
				break;
			case ActionOnExistingFiles.OverwriteOlder:
			case ActionOnExistingFiles.OverwriteDifferentSize:
			case ActionOnExistingFiles.OverwriteDifferentChecksum:
				{
					// When the existing file matches the chosen criterion, the method returns
					// without writing. With OverwriteDifferentSize, a 100-byte entry over a
					// 100-byte file is skipped, and over a 90-byte file it is overwritten.
					LocalItem existing = new LocalItem(targetPath);
					if (existing.Exists)
					{
						switch (actionOnExistingFiles)
						{
							case ActionOnExistingFiles.OverwriteDifferentChecksum:
								// The && means the existing file's CRC is computed only when the
								// lengths already match.
								if (item.Length == existing.Length && item.Crc32 == existing.ComputeCrc32())
									return operationResult;
								break;
							case ActionOnExistingFiles.OverwriteDifferentSize:
								if (item.Length == existing.Length)
									return operationResult;
								break;
							case ActionOnExistingFiles.OverwriteOlder:
								// The comparison is a nullable int. When it is null, comparison <=
								// 0 is false in C#, so the file is overwritten.
								int? comparison = ArgumentValidator.CompareDates(item.LastWriteTime, existing.LastWriteTime, LogSeverity.Off);
								if (comparison <= 0)
									return operationResult;
								break;
						}
					}
					// Reached when no file exists or when the existing file differs, so the target
					// is created or truncated.
					mode = FileMode.Create;
					break;
				}
			default:
				throw new ZipException("Invalid ActionOnExistingFiles value.", ArchiveProblemType.InternalError);
		}

		// An encrypted item with no password from either source is skipped silently: nothing is
		// written and nothing is counted.
		string password = ResolvePassword(item, targetPath);
		if (item.IsEncrypted && password == null)
			return operationResult;

		Stream stream;
		// Only the Rename branch loops, retrying with a new name. Every other path breaks, returns
		// or throws.
		while (true)
		{
			try
			{
				stream = CreateFileStream(targetPath, mode, FileAccess.Write, FileShare.Read);
			}
			catch (UnauthorizedAccessException ex)
			{
				// CreatePathError returns null when the target is neither a directory nor an
				// existing file, and then the original exception is rethrown.
				ZipException error = CreatePathError(ex, item.Path, targetPath);
				if (error != null)
					throw error;
				throw;
			}
			catch (IOException ex)
			{
				// Under SkipAll, a failed CreateNew on an existing file counts as the skip and not
				// as an error.
				if (actionOnExistingFiles == ActionOnExistingFiles.SkipAll && ArgumentFormatter.FileExists(targetPath))
					return operationResult;
				if (actionOnExistingFiles == ActionOnExistingFiles.Rename && ArgumentFormatter.FileExists(targetPath))
				{
					string fileName = Path.GetFileName(targetPath);
					// Keeps the directory prefix and replaces only the file name. "out\a.txt"
					// becomes "out\" plus CreateUniqueName("a.txt"). targetPath is a ref
					// parameter, so the caller sees the final name.
					targetPath = targetPath.Substring(0, targetPath.Length - fileName.Length) + ArgumentFormatter.CreateUniqueName(fileName);
					continue;
				}
				ZipException error = CreatePathError(ex, item.Path, targetPath);
				if (error != null)
					throw error;
				throw;
			}
			break;
		}

		// The inner finally closes the stream before the outer handlers run, so the partial file
		// is no longer held open when DeletePartialFile tries to remove it.
		try
		{
			try
			{
				ExtractEntry(item, stream, targetPath, password);
			}
			finally
			{
				stream.Close();
			}
		}
		catch (ZipException ex)
		{
			// Output from a wrong password or corrupted data is always deleted. Other failures
			// delete it only when AutoFlush is set.
			if (ex.ProblemType == ArchiveProblemType.IncorrectPasswordOrCorruptedData || options.AutoFlush)
				DeletePartialFile(targetPath);
			throw;
		}
		catch
		{
			if (options.AutoFlush)
				DeletePartialFile(targetPath);
			throw;
		}

		// Attributes are applied only after a successful write.
		ApplyAttributes(targetPath, item);
		return operationResult;
	}

	private static ZipException CreatePathError(Exception error, string itemPath, string targetPath)
	{
		// The directory check comes first, so a target that is a directory is reported as
		// InvalidPath rather than FileExists.
		if (ArgumentFormatter.DirectoryExists(targetPath))
			return new ZipException(StringFormatter.Format("Target path refers to a directory but file path was expected ('{0}').", new object[] { targetPath }), error, ArchiveProblemType.InvalidPath, itemPath, targetPath);
		if (ArgumentFormatter.FileExists(targetPath))
			return new ZipException(StringFormatter.Format("Target file already exists ('{0}').", new object[] { targetPath }), error, ArchiveProblemType.FileExists, itemPath, targetPath);
		return null;
	}

	/// <summary>
	/// Extracts the specified zip item to the stream <paramref name="targetStream"/>.
	/// </summary>
	/// <param name="item">Item to extract.</param>
	/// <param name="targetStream">Target stream.</param>
	/// <returns>Returns the <see cref="T:Rebex.IO.Compression.ArchiveOperationResult"/> object.</returns>
	internal ArchiveOperationResult ExtractToStream(ZipItem item, Stream targetStream)
	{
		operationResult = new ArchiveOperationResult();
		RaiseProgress(ArchiveOperation.Extract, ArchiveOperationStep.FileChecking, item.Path, null, -1L, null, 0L);
		// A null target path tells the checks that the data goes to a stream and not to a file.
		item.ThrowIfNotExtractable(null);
		string password = ResolvePassword(item, null);
		if (item.IsEncrypted && password == null)
			return operationResult;
		// The caller's stream is written to but not closed here.
		ExtractEntry(item, targetStream, null, password);
		return this.operationResult;
	}

	private void ExtractEntry(ZipItem item, Stream targetStream, string targetPath, string password)
	{
		RaiseProgress(ArchiveOperation.Extract, ArchiveOperationStep.FileProcessing, item.Path, targetPath, item.Length, item.LastWriteTime, 0L);
		// Starts as FileProcessingFailed, so the closing progress event reports failure whenever
		// WriteItemData throws.
		ArchiveOperationStep step = ArchiveOperationStep.FileProcessingFailed;
		ZipException error = null;
		try
		{
			WriteItemData(item, targetStream, targetPath, password, false,
				ZipProgressChangedEventArgs.CreateDataBlockProgress(ArchiveOperation.Extract, item.Path, targetPath, item.Length, item.LastWriteTime));
			step = ArchiveOperationStep.FileProcessed;
		}
		catch (ZipException ex)
		{
			// A ZipException is held back until the closing progress event has been raised, then
			// rethrown wrapped. Other exceptions propagate once the finally has run.
			error = ex;
		}
		finally
		{
			RaiseProgress(ArchiveOperation.Extract, step,
				item.Path, targetPath, item.Length, item.LastWriteTime, bytesProcessed);
		}
		if (error != null)
			throw new ZipException(error);
	}

	/// <summary>
	/// Extracts the specified zip item to the specified target path.
	/// </summary>
	/// <param name="item">Item to extract.</param>
	/// <param name="targetPath">Target path.</param>
	/// <param name="actionOnExistingFiles">Action to perform on existing files.</param>
	/// <returns>Returns the <see cref="T:Rebex.IO.Compression.ArchiveOperationResult"/> object.</returns>
	internal ArchiveOperationResult ExtractTo(ZipItem item, string targetPath, ArchiveMode options, ActionOnExistingFiles actionOnExistingFiles)
	{
		operationResult = new ArchiveOperationResult();
		// ZipArchiveTransfer.DownloadItem decides how the item and the mode map onto the target,
		// and it fills the fresh operationResult.
		new ZipArchiveTransfer(this).DownloadItem(item, targetPath, options, actionOnExistingFiles);
		return this.operationResult;
	}

	/// <summary>
	/// Extracts the specified zip item to the specified target path.
	/// </summary>
	/// <param name="item">Item to extract.</param>
	/// <param name="targetPath">Target path.</param>
	/// <returns>Returns size of the file.</returns>
	internal long WriteItemToFile(ZipItem item, string targetPath, ZipProgressChangedEventArgs arguments)
	{
		// FileMode.Create below always overwrites, so any existing-file policy must be applied
		// before this call. The return value is bytesProcessed, or 0 when the item is skipped for
		// lack of a password.
		string password = ResolvePassword(item, targetPath);
		if (item.IsEncrypted && password == null)
			return 0L;

		try
		{
			using (Stream stream = CreateFileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.Read))
			{
				WriteItemData(item, stream, targetPath, password, false, arguments);
			}
		}
		catch (ZipException ex)
		{
			if (ex.ProblemType == ArchiveProblemType.IncorrectPasswordOrCorruptedData || options.AutoFlush)
				DeletePartialFile(targetPath);
			throw;
		}
		catch
		{
			if (options.AutoFlush)
				DeletePartialFile(targetPath);
			throw;
		}

		ApplyAttributes(targetPath, item);
		return bytesProcessed;
	}

	private string ResolvePassword(ZipItem item, string targetPath)
	{
		// A password set for the operation takes precedence. The four-argument overload is asked
		// only for encrypted items that have none, and a null result means callers skip the item.
		string password = this.operationPassword;
		if (item.IsEncrypted && password == null)
			password = ResolvePassword(null, item.Path, targetPath, false);
		return password;
	}

	private void DeletePartialFile(string path)
	{
		// Cleanup is best effort. It deletes only a regular file, and access or I/O errors are
		// swallowed so they do not hide the original failure.
		try
		{
			LocalItem file = new LocalItem(path);
			if (file.IsFile)
				file.Delete();
		}
		catch (UnauthorizedAccessException)
		{
		}
		catch (IOException)
		{
		}
	}

	internal string ReadLinkTarget(ZipItem item)
	{
		// Non-links are an internal error. Encrypted links and links whose header cannot be
		// extracted give null without reading anything.
		if (!item.IsLink)
			throw new ZipException("Cannot perform operation. Item is not a link.", ArchiveProblemType.InternalError);
		if (item.IsEncrypted || !item.FileHeader.CanExtract(true))
			return null;

		EnsureNotBusyWithMessage("Cannot retrieve link target, because another operation is pending.");
		try
		{
			long dataStart;
			// Passes a null password and allowLinks true. Encrypted links were already excluded
			// above.
			using (Stream stream = OpenItemStream(item, null, null, false, true, out dataStart))
			using (MemoryStream buffer = new MemoryStream(Math.Max(0, (int)item.Length)))
			{
				stream.CopyTo(buffer);
				// GetBuffer with the written Length decodes only the bytes read, not the spare
				// capacity. Math.Max stops a negative capacity if casting the length to int
				// overflows.
				return item.FileHeader.NameEncoding.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
			}
		}
		catch (ZipException)
		{
		}
		catch (IOException)
		{
		}
		finally
		{
			EndOperation();
		}
		return null;
	}

	internal ZipEntryReadStream OpenItemStream(ZipItem item, string targetPath, string password, bool leaveOpen, bool allowLinks, out long dataStart)
	{
		if (!item.FileHeader.CanExtract(allowLinks))
			throw new ZipException("Cannot perform operation. Cannot extract item.", ArchiveProblemType.InternalError);

		// SeekToData positions the shared archiveStream. dataStart records that offset so
		// WriteItemData can check how many compressed bytes were used.
		item.FileHeader.SeekToData();
		dataStart = archiveStream.Position;

		bool verifyCrc;
		Stream stream;
		if (item.IsEncrypted)
		{
			// The layers are raw or decrypted data, then the decompressor for non-Stored entries,
			// then ZipEntryReadStream, which is told whether to verify the CRC.
			stream = CreateDecryptionStream(item, targetPath, password, out verifyCrc);
		}
		else
		{
			stream = new OffsetStream(archiveStream, item.CompressedLength, true);
			verifyCrc = true;
		}

		CompressionMethod method = item.CompressionMethod;
		if (method != CompressionMethod.Stored)
		{
			// Only Stored, Deflate and Deflate64 can be read. Any other method fails before any
			// data is copied.
			if (method != CompressionMethod.Deflate && method != CompressionMethod.Deflate64)
				throw new ZipException("Cannot perform operation. Unsupported compression method.", ArchiveProblemType.InternalError);
			stream = new DecompressionStream(stream, ArchiveEncoding.Read, ArchiveCompressionSettings.Default, item.CompressionMethod, false, (ILogSink)encryptionSettings);
		}

		return new ZipEntryReadStream(this, stream, leaveOpen, verifyCrc, item, targetPath);
	}

	private Stream OpenDataStream(ZipItem item, string targetPath, string password)
	{
		item.FileHeader.SeekToData();
		if (item.IsEncrypted)
		{
			bool verifyCrc;
			return CreateDecryptionStream(item, targetPath, password, out verifyCrc);
		}
		return new OffsetStream(archiveStream, item.CompressedLength, true);
	}

	private Stream CreateDecryptionStream(ZipItem item, string targetPath, string password, out bool verifyCrc)
	{
		try
		{
			verifyCrc = true;
			byte[] key = options.Encoding.GetBytes(password);
			EncryptionAlgorithm algorithm = item.EncryptionAlgorithm;

			if (algorithm == EncryptionAlgorithm.Aes128 || algorithm == EncryptionAlgorithm.Aes192 || algorithm == EncryptionAlgorithm.Aes256)
			{
				if (item.FileHeader.Extras.Aes == null)
					throw new ZipException("Cannot perform operation. No encryption extra field.", ArchiveProblemType.InternalError);
				// Only AES entries whose extra field reports version 1 keep CRC verification.
				// Every other version turns it off.
				verifyCrc = item.FileHeader.Extras.Aes.Version == 1;
				return new AesDecryptionStream(archiveStream, ArchiveEncoding.Read, item.EncryptionAlgorithm, key, item.CompressedLength, true);
			}

			if (algorithm != EncryptionAlgorithm.Zip20)
				throw new ZipException("Cannot perform operation. Unsupported encryption algorithm.", ArchiveProblemType.InternalError);

			// With a data descriptor, the check value comes from the DOS time shifted into the
			// high 16 bits. Otherwise it is the stored CRC.
			uint checkValue = (item.FileHeader.Flags & EntryFlags.DataDescriptor) != 0
				? item.FileHeader.DosTime << 16
				: item.FileHeader.Crc32;
			return new ZipCryptoStream(archiveStream, ArchiveEncoding.Read, key, item.CompressedLength, checkValue, true);
		}
		catch (CryptographicException ex)
		{
			// Key or header failures during setup are reported as a password problem through
			// CreatePasswordError.
			throw CreatePasswordError("Specified password is incorrect or encrypted data is corrupted.", ex, item, targetPath);
		}
	}

	private Stream OpenRawStream(ZipEntry entry)
	{
		entry.SeekToData();
		return new OffsetStream(archiveStream, entry.CompressedSize, true);
	}

	internal static ZipException CreatePasswordError(string message, Exception error, ZipItem item, string targetPath)
	{
		if (item.IsEncrypted)
			return new ZipException("Specified password is incorrect or encrypted data is corrupted.", error, ArchiveProblemType.IncorrectPasswordOrCorruptedData, item.Path, targetPath);
		// For unencrypted items the specific message is kept as the inner CorruptedArchive
		// exception under a generic outer message. Encrypted items ignore the message argument.
		return new ZipException("Invalid or corrupted ZIP archive.", new ZipException(message, error, ArchiveProblemType.CorruptedArchive, item.Path, targetPath));
	}

	private void WriteItemData(ZipItem item, Stream targetStream, string targetPath, string password,
		bool skipStatistics, ZipProgressChangedEventArgs arguments)
	{
		try
		{
			// Retries are allowed only for encrypted items whose statistics are counted.
			// Non-seekable targets record -1 and are never rewound.
			int remainingRetries = (!skipStatistics && item.IsEncrypted) ? Options.PasswordRetryCount : 0;
			long startPosition = targetStream.CanSeek ? targetStream.Position : -1;
			while (true)
			{
				try
				{
					long dataStart;
					using (ZipEntryReadStream extractionStream = OpenItemStream(item, targetPath, password, false, false, out dataStart))
					{
						CopyStream(extractionStream, targetStream, arguments);
					}
					// Both the compressed bytes used and the uncompressed bytes produced must
					// equal the stored sizes. An entry stored as 40 bytes whose data ended after
					// 38 fails here.
					if (archiveStream.Position - dataStart != item.CompressedLength)
						throw CreatePasswordError("Compressed data doesn't end properly or stored compressed length is invalid.", null, item, targetPath);
					if (bytesProcessed != item.Length)
						throw CreatePasswordError("Compressed data doesn't end properly or stored uncompressed length is invalid.", null, item, targetPath);
				}
				catch (ZipException exception)
				{
					// Only password, corruption and CRC problems trigger a new password prompt. If
					// the prompt returns null, the method returns silently and nothing is counted.
					if (remainingRetries > 0 && (exception.ProblemType == ArchiveProblemType.IncorrectPasswordOrCorruptedData || exception.ProblemType == ArchiveProblemType.CorruptedArchive || exception.ProblemType == ArchiveProblemType.CrcCheckFailed))
					{
						password = ResolvePassword(exception, item.Path, targetPath, false);
						if (password == null)
							return;
						remainingRetries--;
						if (startPosition >= 0)
						{
							// Rewinds and truncates the target, so output from the failed attempt
							// is discarded before the retry.
							targetStream.Position = startPosition;
							targetStream.SetLength(startPosition);
						}
						continue;
					}
					throw;
				}
				break;
			}

			if (skipStatistics)
				return;

			// The counters use the header's compressed and uncompressed sizes, and they are
			// updated only after a verified copy.
			operationResult.FilesAffected++;
			operationResult.FilesCompressedLength += item.FileHeader.CompressedSize;
			operationResult.FilesUncompressedLength += item.FileHeader.UncompressedSize;
		}
		catch (Exception ex)
		{
			// Every failure is logged here and rethrown unchanged.
			LogException(ex);
			throw;
		}
	}
}

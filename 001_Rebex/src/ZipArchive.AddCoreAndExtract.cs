/*
 * Adds files to a ZIP archive and extracts archive items to files, folders or streams. AddFile and
 * CreateFile drive an add: CreateFile settles name clashes, then ProcessFileAdd builds the entry
 * and copies the data through the encryption and compression layers from GetCompressStream. The
 * Extract overloads validate their arguments and then call core methods, which look up the item by
 * its normalized path. These methods share the pendingState, operationResult, bytesProcessed,
 * archiveStream and archiveContext fields. Each public operation pairs EnsureNotBusy with
 * EndOperation in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Rebex;
using Rebex.IO;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>
{
	#region Update methods

	#region AddFile

	/// <summary>
	/// Runs a multi-item add through ZipArchiveTransfer and returns the operationResult that the
	/// per-file adds fill in; afterwards the archive is either saved whole or trimmed to its
	/// recorded length.
	/// </summary>
	private ArchiveOperationResult AddFile(ItemList items, string targetPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		// The busy check sits outside the try, so a rejected call never reaches the EndOperation
		// in the outer finally block.
		this.EnsureNotBusy();

		try
		{
			try
			{
				// A null target means the archive root, which is given by the primary separator.
				if (targetPath == null)
					targetPath = this.Options.PrimarySeparator;

				// A new archive is saved once before any item is added, and then saved again after
				// the transfer.
				if (this.IsNewArchive)
					this.SaveInternal(ArchiveOperation.Add, ArchiveAction.Update, false);

				// Updating is the pending state only while the transfer runs; the inner finally
				// block always sets it back to CurrentState, even on failure.
				pendingState = ArchiveState.Updating;
				// A fresh result object for each call, because ProcessFileAdd adds to its
				// counters.
				operationResult = new ArchiveOperationResult();
				new ZipArchiveTransfer(this).RunOperation(ArchiveOperation.Add, items, targetPath, transferMethod, defaultActionOnExistingFiles);
			}
			catch (ZipException ex)
			{
				// On failure every item is marked dirty. With state None, the inner-exception
				// chain is walked: if it ends in a non-ZipException, that exception is rethrown at
				// once without a commit. If every link is a ZipException, the archive is committed
				// as Complete and then rethrown.
				archiveContext.Items.MarkAllDirty();
				if (this.CurrentState == ArchiveState.None)
				{
					while (ex.InnerException != null)
					{
						if (ex.InnerException is ZipException)
						{
							ex = (ZipException)ex.InnerException;
							continue;
						}
						throw;
					}

					archiveContext.Items.CommitArchive(ZipUpdateKind.Complete);
				}
				throw;
			}
			finally
			{
				pendingState = this.CurrentState;
			}

			// On success a new archive is rewritten as a whole; an existing one has its stream cut
			// to the length recorded in archiveContext, so bytes past the new end are dropped, and
			// then flushed.
			if (this.IsNewArchive)
			{
				this.SaveInternal(ArchiveOperation.Add, ArchiveAction.Update, false);
			}
			else
			{
				archiveStream.SetLength(archiveContext.Info.ArchiveLength);
				archiveStream.Flush();
			}
			return operationResult;
		}
		finally
		{
			this.EndOperation();
		}
	}

	#endregion // AddFile

	#region CreateFile(stream, offset, fileName, zipPath)

	/// <summary>
	/// Adds one stream as the entry zipPath. The loop repeats only after a rename, so the new name
	/// is checked again for a clash. It exits by break once the path is free or the old item is
	/// removed, or by return when the file is skipped.
	/// </summary>
	private void CreateFile(Stream sourceStream, long length, string sourceFile, string zipPath,
		ItemTimestamps itemTimes, ActionOnExistingFiles actionOnExistingFiles)
	{
		while (true)
		{
			// With HasHeader set no lookup happens, so no clash is ever detected and the add goes
			// ahead directly.
			ZipItem existingZipItem = this.HasHeader ? null : archiveContext.Items.GetItemByPath(zipPath);
			if (existingZipItem == null)
				break;

			bool overwrite = false;
			bool rename = false;
			switch (actionOnExistingFiles)
			{
				// Skipping returns before any progress event is raised for this file.
				case ActionOnExistingFiles.SkipAll:
					return;

				case ActionOnExistingFiles.OverwriteAll:
					overwrite = true;
					break;

				case ActionOnExistingFiles.OverwriteOlder:
				case ActionOnExistingFiles.OverwriteDifferentSize:
				case ActionOnExistingFiles.OverwriteDifferentChecksum:
					{
						// The conditional overwrite modes compare against a local file, so the
						// source stream must expose a file path; other streams fail here.
						string path = ArgumentFormatter.GetStreamPath(sourceStream);
						if (path == null)
							throw new ZipException("Invalid ActionOnExistingFiles value - cannot check overwrite condition from a non-file stream.", ArchiveProblemType.InternalError);

						LocalItem sourceFileInfo = new LocalItem(path);
						switch (actionOnExistingFiles)
						{
							case ActionOnExistingFiles.OverwriteDifferentChecksum:
								// The file is skipped when both length and CRC match; because of
								// &&, the CRC of the local file is computed only when the lengths
								// are equal.
								if (existingZipItem.Length == sourceFileInfo.Length && existingZipItem.Crc32 == sourceFileInfo.ComputeCrc32())
									return;
								break;

							case ActionOnExistingFiles.OverwriteDifferentSize:
								if (existingZipItem.Length == sourceFileInfo.Length)
									return;
								break;

							case ActionOnExistingFiles.OverwriteOlder:
								// A result of zero or less skips the file. A null result makes the
								// lifted n <= 0 false, so times that cannot be compared lead to an
								// overwrite.
								int? n = ArgumentValidator.CompareTimes(existingZipItem.LastWriteTime, sourceFileInfo.LastWriteTime, LogSeverity.Off);
								if (n <= 0)
									return;
								break;
						}

						// Reached only when the chosen condition did not return, so the existing
						// item is replaced.
						overwrite = true;
						break;
					}

				case ActionOnExistingFiles.Rename:
					rename = true;
					break;

				// Leaves both flags false, so the checks below throw the "already exists"
				// exception.
				case ActionOnExistingFiles.ThrowException:
					break;

				default:
					throw new ZipException("Invalid ActionOnExistingFiles value.", ArchiveProblemType.InternalError);
			}

			// Only the file-name part is swapped for a unique name. For example, "docs/a.txt"
			// keeps "docs/" and gets the name from CreateUniqueName; the loop then checks the new
			// path.
			if (rename)
			{
				string zipFileName = Path.GetFileName(zipPath);
				zipPath = zipPath.Substring(0, zipPath.Length - zipFileName.Length) + ArgumentFormatter.CreateUniqueName(zipFileName);
				continue;
			}

			// Root and directory items are rejected even when overwrite is set, because only a
			// file may be replaced.
			if (existingZipItem.IsRootDirectory)
				throw new ZipException("Cannot add file because specified path refers to the root directory.",
					ArchiveProblemType.FileExists, zipPath, sourceFile);

			if (existingZipItem.IsDirectory)
				throw new ZipException(
					StringFormatter.Format("Directory with the same name already exists within the ZIP archive ('{0}').", new object[] { existingZipItem.Path }),
					ArchiveProblemType.FileExists, zipPath, sourceFile);

			if (!overwrite)
				throw new ZipException(
					StringFormatter.Format("File with the same name already exists within the ZIP archive ('{0}').", new object[] { existingZipItem.Path }),
					ArchiveProblemType.FileExists, zipPath, sourceFile);

			// The old item is removed in the Updating state, and the state is restored even if
			// removal throws.
			try
			{
				pendingState = ArchiveState.Updating;
				this.RemoveItem(existingZipItem, false);
			}
			finally
			{
				pendingState = this.CurrentState;
			}

			// A new archive is saved after the removal so that the following add starts from the
			// stored state.
			if (this.IsNewArchive)
				this.SaveInternal(ArchiveOperation.Add, ArchiveAction.Update, false);
			break;
		}

		// The start event reports 0 bytes; the closing event in the finally block reports
		// bytesProcessed.
		this.RaiseProgress(ArchiveOperation.Add, ArchiveOperationStep.FileProcessing, zipPath, sourceFile, length, itemTimes.LastWriteTime, 0);
		// This starts as the failure step and switches to FileProcessed only after ProcessFileAdd
		// returns, so the finally block reports the right outcome.
		ArchiveOperationStep failedStep = ArchiveOperationStep.FileProcessingFailed;
		ZipException processException = null;

		try
		{
			// A new archive is updated as Complete; an existing one gets an Incremental update.
			this.ProcessFileAdd(sourceStream, length, sourceFile, zipPath, itemTimes,
				this.IsNewArchive ? ZipUpdateKind.Complete : ZipUpdateKind.Incremental,
				ZipProgressChangedEventArgs.CreateDataBlockProgress(ArchiveOperation.Add, zipPath, sourceFile, length, itemTimes.LastWriteTime));
			failedStep = ArchiveOperationStep.FileProcessed;
		}
		catch (ZipException ex)
		{
			// The exception is kept rather than rethrown, so the progress event still fires first.
			// For a new archive the inner chain is walked as in AddFile, and the archive is
			// committed only if no non-ZipException appears.
			processException = ex;
			archiveContext.Items.MarkAllDirty();
			if (this.IsNewArchive)
			{
				while (true)
				{
					if (ex.InnerException == null)
					{
						archiveContext.Items.CommitArchive(ZipUpdateKind.Complete);
						break;
					}
					if (!(ex.InnerException is ZipException))
						break;
					ex = (ZipException)ex.InnerException;
				}
			}
		}
		finally
		{
			this.RaiseProgress(ArchiveOperation.Add, failedStep, zipPath, sourceFile, length, itemTimes.LastWriteTime, bytesProcessed);
		}

		// The failure goes to the caller wrapped in a new ZipException after the progress event.
		if (processException != null)
			throw new ZipException(processException);

		// A new archive needs no trimming here; other archives are cut to the recorded length and
		// flushed.
		if (this.IsNewArchive)
			return;

		archiveStream.SetLength(archiveContext.Info.ArchiveLength);
		archiveStream.Flush();
	}

	#endregion // CreateFile

	#region ProcessFileAdd

	/// <summary>
	/// Path-based add for the transfer code: it opens the file for reading (others may also read),
	/// reads its length and timestamps, always uses an Incremental update, and returns the
	/// bytesProcessed left by the copy.
	/// </summary>
	internal long ProcessFileAdd(string filePath, string targetPath, ZipProgressChangedEventArgs eventArgs)
	{
		Stream fileStream = this.CreateFileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
		try
		{
			this.ProcessFileAdd(fileStream, this.GetStreamLength(fileStream, false), filePath, targetPath,
				new ItemTimestamps(filePath, true), ZipUpdateKind.Incremental, eventArgs);
		}
		finally
		{
			if (fileStream != null)
				fileStream.Dispose();
		}

		return bytesProcessed;
	}

	/// <summary>
	/// Builds the write stream for an entry. Encryption wraps archiveStream, and compression, if
	/// any, wraps that, so data is compressed before it is encrypted. headerOffset is the archive
	/// position right after SeekToData, the start of the entry's data.
	/// </summary>
	internal ZipEntryWriteStream GetCompressStream(ZipEntry entry, bool rawMode, CompressionMethod method, EncryptionAlgorithm encryption, int level, out long headerOffset)
	{
		string password = operationPassword;
		bool useCrc = true;
		Stream stream;

		// Encryption is applied only when a password is set; with a null password the entry is
		// written unencrypted even if an algorithm is chosen.
		if (encryption != EncryptionAlgorithm.None && password != null)
		{
			Encoding encoding = options.Encoding;
			byte[] passwordBytes = encoding.GetBytes(password);
			// The password is encoded and decoded again; if the ordinal comparison differs, some
			// characters were lost in the charset, and the operation fails rather than writing an
			// entry with a different key.
			if (string.CompareOrdinal(encoding.GetString(passwordBytes, 0, passwordBytes.Length), password) != 0)
				throw new ZipException("Specified password cannot be encoded using the current charset. Use only English letters, numbers and ASCII special characters like !@#$%. Alternatively, you can set Options.PasswordEncoding to handle encoding issue, but other programs would probably not be able to decrypt the file.", ArchiveProblemType.PasswordInconsistence);

			switch (encryption)
			{
				case EncryptionAlgorithm.Aes128:
				case EncryptionAlgorithm.Aes192:
				case EncryptionAlgorithm.Aes256:
					// The AES branch turns off CRC tracking in the write stream and records both
					// the real method and a distinct method value on the entry.
					useCrc = false;
					entry.SetEncryption(encryption, 2, method, (CompressionMethod)99);
					entry.SeekToData();
					headerOffset = archiveStream.Position;
					stream = new AesEncryptStream(archiveStream, ArchiveEncoding.Default, encryption, passwordBytes, true);
					break;

				case EncryptionAlgorithm.Zip20:
					entry.SetEncryption(encryptionAlgorithm, 1, method, method);
					entry.SeekToData();
					headerOffset = archiveStream.Position;
					// The traditional cipher stream takes the entry's DOS time shifted left 16
					// bits as one of its inputs, so the entry time must be set before this call.
					stream = new ZipEncryptStream(archiveStream, ArchiveEncoding.Default, passwordBytes, entry.DosTime << 16, true);
					break;

				default:
					throw new ZipException("Cannot perform operation. Unsupported encryption algorithm.", ArchiveProblemType.InternalError);
			}
		}
		else
		{
			entry.SeekToData();
			headerOffset = archiveStream.Position;
			// Without encryption the data goes straight to the archive stream through a wrapper.
			stream = new NonClosingStream(archiveStream, true);
		}

		if (method != CompressionMethod.NoCompression)
		{
			// Only stored and the two deflate methods are accepted; anything else is an internal
			// error.
			if (method != CompressionMethod.Deflate && method != CompressionMethod.EnhancedDeflate)
				throw new ZipException("Invalid compression method.", ArchiveProblemType.InternalError);

			// With HasHeader set no compression layer is added, so the bytes copied in are written
			// as given.
			if (!this.HasHeader)
			{
				CompressionInfo compressionInfo = new CompressionInfo(ArchiveCompressionSettings.Default, method, level, encryptionSettings);
				compressionInfo.DataOffset = options.ThreadCount;
				compressionInfo.DataSize = options.BufferSize;
				stream = new CompressionStream(stream, ArchiveEncoding.Default, false, compressionInfo);
			}
		}

		return new ZipEntryWriteStream(this, stream, rawMode, useCrc);
	}

	/// <summary>
	/// Writes one entry: picks method, Zip64 mode, flags, version and attributes, creates the
	/// entry, copies the data, fixes the sizes and CRC, copies the item into the item list,
	/// optionally verifies it, and adds to operationResult.
	/// </summary>
	private void ProcessFileAdd(Stream sourceStream, long length, string sourceFile, string zipPath, ItemTimestamps itemTimes, ZipUpdateKind updateKind, ZipProgressChangedEventArgs eventArgs)
	{
		try
		{
			int compressionLevel = compressionFlags;
			CompressionMethod method = compressionMethod;
			EncryptionAlgorithm encryption = encryptionAlgorithm;
			Zip64Mode zip64Mode = (Zip64Mode)options.CommentRule;

			// With HasHeader set the method comes from fileHeader, and an Auto mode becomes
			// Always; Disabled still rejects a length at or above the stored threshold.
			if (this.HasHeader)
			{
				method = fileHeader.EffectiveMethod;
				switch ((CommentRuleSet)zip64Mode)
				{
					case CommentRuleSet.Auto:
						zip64Mode = Zip64Mode.Always;
						break;

					case CommentRuleSet.Disabled:
						if (length >= 0xFFFFFFDFL)
							throw new ZipException("Unable to add file without the Zip64 extension (file is too long).", ArchiveProblemType.OperationFailure);
						break;

					case CommentRuleSet.Always:
						break;

					default:
						throw new ZipException("Invalid Zip64Mode.", ArchiveProblemType.InternalError);
				}
			}
			else
			{
				// Level 0 forces storing with no compression whatever method is configured.
				if (compressionLevel == 0)
					method = CompressionMethod.NoCompression;

				switch ((CommentRuleSet)zip64Mode)
				{
					case CommentRuleSet.Auto:
						// Auto with no source file (a plain stream) always uses Zip64.
						if (sourceFile == null)
						{
							zip64Mode = Zip64Mode.Always;
							break;
						}

						// Auto picks LargeFile at a threshold that depends on the method. A length
						// of 0xFFF8FFE0 stays below the stored threshold 0xFFFFFFDF, but with
						// deflate it switches to LargeFile.
						if (method == CompressionMethod.NoCompression)
						{
							if (length >= 0xFFFFFFDFL)
								zip64Mode = Zip64Mode.LargeFile;
							break;
						}

						if (method == CompressionMethod.Deflate || method == CompressionMethod.EnhancedDeflate)
						{
							// compressed data may grow, so a lower limit applies
							if (length >= 0xFFF8FFE0L)
								zip64Mode = Zip64Mode.LargeFile;
							break;
						}

						throw new ZipException("Invalid compression method.", ArchiveProblemType.InternalError);

					// Disabled applies the same thresholds as Auto but throws instead of switching
					// to Zip64.
					case CommentRuleSet.Disabled:
						if (method == CompressionMethod.NoCompression)
						{
							if (length >= 0xFFFFFFDFL)
								throw new ZipException("Unable to add file without the Zip64 extension (file is too long).", ArchiveProblemType.OperationFailure);
							break;
						}

						if (method == CompressionMethod.Deflate || method == CompressionMethod.EnhancedDeflate)
						{
							if (length >= 0xFFF8FFE0L)
								throw new ZipException("Unable to add file without the Zip64 extension (file is too long).", ArchiveProblemType.OperationFailure);
							break;
						}

						throw new ZipException("Invalid compression method.", ArchiveProblemType.InternalError);

					case CommentRuleSet.Always:
						break;

					default:
						throw new ZipException("Invalid Zip64Mode.", ArchiveProblemType.InternalError);
				}
			}

			EntryFlags addItemFlags = 0;
			ZipVersion versionNeeded;
			FileAttributes localFileAttributes;
			// With HasHeader set the header's flags, minus Encrypted, its version-needed value and
			// its external attributes are kept; otherwise they are derived below.
			if (this.HasHeader)
			{
				// keep the original item flags, except for encryption
				addItemFlags = fileHeader.Flags & ~EntryFlags.Encrypted;
				versionNeeded = fileHeader.VersionNeeded;
				localFileAttributes = (FileAttributes)(int)fileHeader.ExternalAttributes;
			}
			else
			{
				// query attributes from source file
				localFileAttributes = sourceFile == null ? FileAttributes.Normal : new LocalItem(sourceFile).Attributes;

				switch (method)
				{
					case CompressionMethod.NoCompression:
						versionNeeded = ZipVersion.None2;
						break;

					case CompressionMethod.Deflate:
						// Both deflate variants set option flags from the level; only the
						// version-needed value differs.
						addItemFlags = GetDeflateFlags(compressionLevel);
						versionNeeded = ZipVersion.Deflate;
						break;

					case CompressionMethod.EnhancedDeflate:
						addItemFlags = GetDeflateFlags(compressionLevel);
						versionNeeded = ZipVersion.Deflate64;
						break;

					default:
						throw new ZipException("Invalid compression method.", ArchiveProblemType.InternalError);
				}
			}

			this.LogFormat(LogLevel.Debug, "Adding new file to ZIP archive '{0}'.", new object[] { zipPath });

			// The entry is created before the write stream because GetCompressStream sets its
			// encryption and seeks to its data.
			ZipEntry outputItem = archiveContext.CreateEntry(zipPath, zip64Mode,
				itemTimes, method, addItemFlags, versionNeeded, localFileAttributes);

			long headerOffset;
			long crc32;
			long sourceLength;
			// Sizes and CRC are read inside the using block while the write stream is still open.
			// With HasHeader set the uncompressed size comes from the header, otherwise from the
			// bytes copied.
			using (ZipEntryWriteStream fileCompressStream = this.GetCompressStream(outputItem, false, method, encryption, compressionLevel, out headerOffset))
			{
				this.CopyStream(sourceStream, fileCompressStream, eventArgs);
				sourceLength = this.HasHeader ? fileHeader.UncompressedSize : bytesProcessed;
				crc32 = fileCompressStream.Checksum;
			}

			// fix archive item
			outputItem.UpdateSizes(zip64Mode, (uint)crc32, archiveStream.Position - headerOffset, sourceLength);

			// The finished entry is copied into the item list with the chosen update kind; the
			// verify step and the counters use it.
			ZipItem addedItem = archiveContext.CopyItem(outputItem, updateKind);
			// In this mode the new item is read back into Stream.Null with the operation password,
			// so a CRC mismatch fails the add.
			if (options.TempStorage == ItemType2.Verified)
			{
				this.Log(LogLevel.Debug, "Checking CRC of newly added file.");
				this.WriteItemData(addedItem, Stream.Null, sourceFile, operationPassword, true, null);
			}

			// Totals accumulate across every file of one operation, since AddFile resets
			// operationResult only once.
			operationResult.FilesAffected++;
			operationResult.FilesCompressedLength += outputItem.CompressedSize;
			operationResult.FilesUncompressedLength += outputItem.UncompressedSize;
		}
		catch (Exception ex)
		{
			// Every exception is logged here and rethrown unchanged to CreateFile or the transfer
			// code.
			this.LogException(ex);
			throw;
		}
	}

	/// <summary>
	/// Determines ZIP compression flags for deflate method compression.
	/// </summary>
	private static EntryFlags GetDeflateFlags(int compressionLevel)
	{
		// Maps the level to option flags: 0 or 1 sets both, 2 to 3 sets option 2, 4 to 7 sets
		// none, and 8 or more sets option 1. For example, level 6 gives 0 and level 9 gives
		// CompressionOption1.
		if (compressionLevel <= 1)
			return EntryFlags.CompressionOption1 | EntryFlags.CompressionOption2;
		if (compressionLevel <= 3)
			return EntryFlags.CompressionOption2;
		if (compressionLevel <= 7)
			return 0;
		return EntryFlags.CompressionOption1;
	}

	#endregion // ProcessFileAdd

	#endregion // Update methods

	#region Extract methods

	#region Extract

	/// <summary>
	/// Extracts specified item of the ZIP archive to the local filesystem.
	/// </summary>
	/// <param name="archiveFilePath">Path to the archived item.</param>
	/// <param name="targetPath">File path where the item should be extracted.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	[Annotation(Exclude = true)]
	public ArchiveOperationResult Extract(string archiveFilePath, string targetPath)
	{
		// The two-argument form throws when the output file already exists.
		return this.Extract(archiveFilePath, targetPath, ActionOnExistingFiles.ThrowException);
	}

	/// <summary>
	/// Extracts specified item of the ZIP archive to the local filesystem.
	/// </summary>
	/// <param name="archiveFilePath">Path to the archived item.</param>
	/// <param name="targetPath">File path where the item should be extracted.</param>
	/// <param name="actionOnExistingFiles">Action to take if the output file exists.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	[Annotation(Exclude = true)]
	public ArchiveOperationResult Extract(string archiveFilePath, string targetPath, ActionOnExistingFiles actionOnExistingFiles)
	{
		// Validation runs before EnsureNotBusy, so bad arguments fail without starting an
		// operation.
		this.ValidateExtractParameters(archiveFilePath, targetPath, actionOnExistingFiles);
		return this.ExtractFileCore(archiveFilePath, targetPath, actionOnExistingFiles);
	}

	private ArchiveOperationResult ExtractFileCore(string archiveFilePath, string outputFilePath, ActionOnExistingFiles actionOnExistingFiles)
	{
		this.EnsureNotBusy();

		try
		{
			// The output path is made absolute before any check uses it.
			outputFilePath = ArgumentFormatter.GetFullPath(outputFilePath);

			// clean tailing content from the path
			archiveFilePath = this.NormalizeDirectoryPath(archiveFilePath);
			// Lookup uses the normalized path; a missing item is a ZipException carrying both
			// paths.
			ZipItem existingZipItem = archiveContext.Items.GetItemByPath(archiveFilePath);
			if (existingZipItem == null)
				throw new ZipException(
					StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] { archiveFilePath }),
					ArchiveProblemType.ItemNotFound, archiveFilePath, outputFilePath);

			// Directories and items that are not files are refused with InvalidOperationException
			// rather than ZipException.
			if (existingZipItem.IsDirectory)
				throw new InvalidOperationException(
					StringFormatter.Format("Cannot extract directory to a file ('{0}'). Use the ZipArchive.Extract method instead.",
					new object[] { archiveFilePath }));

			if (!existingZipItem.IsFile)
				throw new InvalidOperationException(
					StringFormatter.Format("Cannot extract item other than file to a file ('{0}').", new object[] { archiveFilePath }));

			// A target ending in the first separator counts as a directory, and the item name is
			// appended. With "/" as that separator, "out/" and item "a.txt" give "out/a.txt".
			if (outputFilePath[outputFilePath.Length - 1] == this.Options.Separators[0])
				outputFilePath += existingZipItem.Name;

			// The path is passed by ref, so ExtractFile may change the final output path.
			return this.ExtractFile(existingZipItem, ref outputFilePath, actionOnExistingFiles);
		}
		finally
		{
			// EndOperation runs on every path after EnsureNotBusy has passed, including the lookup
			// failures above.
			this.EndOperation();
		}
	}

	#endregion // Extract

	#region ValidateExtractParameters

	private void ValidateExtractParameters(string archiveFilePath, string outputFilePath, ActionOnExistingFiles actionOnExistingFiles)
	{
		// The disposed check comes first, so a disposed archive reports that before any argument
		// error.
		if (isDisposed)
			throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
		if (archiveFilePath == null)
			throw new ArgumentNullException("archiveFilePath", "Path cannot be null.");
		// Paths made only of whitespace are rejected the same as empty ones.
		if (archiveFilePath.Trim().Length == 0)
			throw new ArgumentException("Path cannot be empty.", "archiveFilePath");
		if (outputFilePath == null)
			throw new ArgumentNullException("targetPath", "Path cannot be null.");
		if (outputFilePath.Trim().Length == 0)
			throw new ArgumentException("Path cannot be empty.", "targetPath");
		// The action value is checked here rather than when it is later used.
		ArgumentValidator2.ValidateItemKind(actionOnExistingFiles, "defaultActionOnExistingFiles");
	}

	#endregion // ValidateExtractParameters

	#region Extract to stream

	/// <summary>
	/// Extracts specified item of the ZIP archive into a stream.
	/// </summary>
	/// <param name="archiveFilePath">Path to the archived item.</param>
	/// <param name="outputStream">Output stream.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	[Annotation(Exclude = true)]
	public ArchiveOperationResult Extract(string archiveFilePath, Stream outputStream)
	{
		// Validates the path and stream first, then runs the lookup inside the busy guard.
		this.ValidateExtractParameters(archiveFilePath, outputStream);
		return this.ExtractStreamCore(archiveFilePath, outputStream);
	}

	/// <summary>
	/// Same lookup and item checks as the file variant, but the item's data is written to the
	/// caller's stream and no output path is built.
	/// </summary>
	private ArchiveOperationResult ExtractStreamCore(string archiveFilePath, Stream outputStream)
	{
		this.EnsureNotBusy();

		try
		{
			archiveFilePath = this.NormalizeDirectoryPath(archiveFilePath);
			ZipItem existingZipItem = archiveContext.Items.GetItemByPath(archiveFilePath);
			if (existingZipItem == null)
				throw new ZipException(
					StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] { archiveFilePath }),
					ArchiveProblemType.ItemNotFound, archiveFilePath, (string)null);

			if (existingZipItem.IsDirectory)
				throw new InvalidOperationException(
					StringFormatter.Format("Cannot extract directory to a file ('{0}'). Use the ZipArchive.Extract method instead.",
					new object[] { archiveFilePath }));

			if (!existingZipItem.IsFile)
				throw new InvalidOperationException(
					StringFormatter.Format("Cannot extract item other than file to a file ('{0}').", new object[] { archiveFilePath }));

			return this.ExtractToStream(existingZipItem, outputStream);
		}
		finally
		{
			this.EndOperation();
		}
	}

	private void ValidateExtractParameters(string archiveFilePath, Stream outputStream)
	{
		if (isDisposed)
			throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
		if (archiveFilePath == null)
			throw new ArgumentNullException("archiveFilePath", "Path cannot be null.");
		if (archiveFilePath.Trim().Length == 0)
			throw new ArgumentException("Path cannot be empty.", "archiveFilePath");
		if (outputStream == null)
			throw new ArgumentNullException("outputStream", "Stream cannot be null.");
		// A read-only output stream is rejected before the operation starts.
		if (outputStream.CanWrite == false)
			throw new InvalidOperationException("Output stream is not opened for writing.");
	}

	#endregion // Extract to stream

	#region ExtractAll

	/// <summary>
	/// Extracts all items of the ZIP archive to the local filesystem.
	/// </summary>
	/// <param name="targetPath">Directory path where the archived items should be extracted.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	public ArchiveOperationResult ExtractAll(string targetPath)
	{
		// Extracting everything is a folder extraction of the root, the primary separator, copying
		// only its contents.
		return this.ExtractItems(this.Options.PrimarySeparator, targetPath, ArchiveMode.ContentsOnly, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
	}

	[System.ComponentModel.Browsable(false)]
	[System.Obsolete("This method overload has been deprecated and will be removed. Use ExtractAll(string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public ArchiveOperationResult ExtractAll(string targetPath, LegacyActionOnExisting targetOverPref)
	{
		// Marked Obsolete with error set, so calls to it no longer compile; the legacy value is
		// cast straight to ActionOnExistingFiles.
		return this.ExtractCore(this.Options.PrimarySeparator, targetPath, ArchiveMode.ContentsOnly, TransferMethod.Copy, (ActionOnExistingFiles)targetOverPref, true);
	}

	/// <summary>
	/// Extracts all items of the ZIP archive to the local filesystem.
	/// </summary>
	/// <param name="targetPath">Directory path where the archived items should be extracted.</param>
	/// <param name="defaultActionOnExistingFiles">Action to take if the output file exists.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	public ArchiveOperationResult ExtractAll(string targetPath, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		// Same as the one-argument form, but the caller chooses the action on existing files.
		return this.ExtractItems(this.Options.PrimarySeparator, targetPath, ArchiveMode.ContentsOnly, TransferMethod.Copy, defaultActionOnExistingFiles);
	}

	/// <summary>
	/// Extracts all items of the ZIP archive to the local filesystem.
	/// </summary>
	/// <param name="targetPath">Directory path where the archived items should be extracted.</param>
	/// <param name="transferMethod">Transfer method to use.</param>
	/// <param name="defaultActionOnExistingFiles">Action to take if the output file exists.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	public ArchiveOperationResult ExtractAll(string targetPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		// The fullest ExtractAll form; the others fill in Copy and ThrowException.
		return this.ExtractItems(this.Options.PrimarySeparator, targetPath, ArchiveMode.ContentsOnly, transferMethod, defaultActionOnExistingFiles);
	}

	#endregion // ExtractAll

	#region ExtractFolder

	/// <summary>
	/// Extracts contents of specific folder to the local filesystem.
	/// </summary>
	/// <param name="zipFolderPath">Path of the folder within the ZIP archive.</param>
	/// <param name="targetPath">Local directory path to extract the files into.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	public ArchiveOperationResult ExtractFolder(string zipFolderPath, string targetPath)
	{
		// Copies the folder's contents and throws when a target file exists.
		return this.ExtractItems(zipFolderPath, targetPath, ArchiveMode.ContentsOnly, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
	}

	/// <summary>
	/// Extracts contents of specific folder to the local filesystem.
	/// </summary>
	/// <param name="zipFolderPath">Path of the folder within the ZIP archive.</param>
	/// <param name="targetPath">Local directory path to extract the files into.</param>
	/// <param name="mode">Indicates which items of the folder are extracted.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	public ArchiveOperationResult ExtractFolder(string zipFolderPath, string targetPath, ArchiveMode mode)
	{
		// The mode decides which items of the folder are extracted; the transfer method and the
		// existing-file action stay fixed.
		return this.ExtractItems(zipFolderPath, targetPath, mode, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
	}

	#endregion // ExtractFolder

	#region Extract file set

	[System.Obsolete("This method overload has been deprecated and will be removed. Use Extract(Rebex.IO.FileSet, string) method instead.", true)]
	[System.ComponentModel.Browsable(false)]
	[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
	public ArchiveOperationResult Extract(ArchiveFileList fileList, string targetPath)
	{
		// The obsolete list overload passes the legacy Default action to ExtractFileSet.
		return this.ExtractFileSet(fileList, targetPath, LegacyActionOnExisting.Default);
	}

	/// <summary>
	/// Extracts specific items from the archive into local directory.
	/// </summary>
	/// <param name="set">Set of archive items to extract.</param>
	/// <param name="targetPath">Local directory path to extract the items into.</param>
	/// <returns>
	/// <see cref="ArchiveOperationResult"/> instance that can be used to verify whether the operation finished successfully.
	/// </returns>
	public ArchiveOperationResult Extract(FileSet set, string targetPath)
	{
		// A file set is extracted by copying and throws when a target file already exists.
		return this.ExtractItem(set, targetPath, TransferMethod.Copy, ActionOnExistingFiles.ThrowException);
	}

	#endregion // Extract file set

	#endregion // Extract methods
}

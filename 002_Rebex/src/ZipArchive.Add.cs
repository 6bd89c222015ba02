using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using Rebex;
using Rebex.IO;
using Rebex.IO.Compression;

/// <summary>
/// Represents a ZIP archive.
/// </summary>
internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>
{
	/// <summary>
	/// This value goes in the method field of AES entries in place of the real compression method.
	/// </summary>
	private const CompressionMethod AesMethodMarker = (CompressionMethod)99;

	private void ValidateMove(string fromPath, string toPath)
	{
		// arguments
		if (isDisposed) throw new ObjectDisposedException(ArchiveName, "ZipArchive object was already disposed.");
		if (fromPath == null) throw new ArgumentNullException("fromPath", "Path cannot be null.");
		if (fromPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "fromPath");
		if (toPath == null) throw new ArgumentNullException("toPath", "Path cannot be null.");
		if (toPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "toPath");
		// Illegal characters are checked only in toPath.
		if (toPath.IndexOfAny(this.settings.wtd) >= 0) throw new ArgumentException("Illegal characters in path.", "toPath");

		// make sure it is opened in write mode
		if (!this.isWritable) throw new InvalidOperationException("Cannot move or rename items because the ZIP archive is not open for writing.");
	}

	public ArchiveOperationResult AddFile(string sourceFilePath)
	{
		return AddFileToPath(sourceFilePath, this.Options.wtb);
	}

	/// <summary>
	/// Adds specified file to the archive.
	/// </summary>
	/// <param name="sourceFilePath">Source file path.</param>
	/// <param name="archivePath">Target path in the archive.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="T:System.ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="T:System.ArgumentException">Path contains illegal characters or path cannot be empty.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	[InputFlag(inp = true)]
	public ArchiveOperationResult AddFileToPath(string sourceFilePath, string archivePath)
	{
		return AddFileWithAction(sourceFilePath, archivePath, ListingFormat.yak);
	}

	[InputFlag(inp = true)]
	public ArchiveOperationResult AddFileWithAction(string sourceFilePath, string archivePath, ListingFormat actionOnExistingFiles)
	{
		ValidateAddFile(sourceFilePath, archivePath, actionOnExistingFiles);
		return AddFileCore(sourceFilePath, archivePath, actionOnExistingFiles);
	}

	private ArchiveOperationResult AddFileCore(string sourceFilePath, string archivePath, ListingFormat actionOnExistingFiles)
	{
		WaitForIdle();
		try
		{
			sourceFilePath = PathNormalizer.uya(sourceFilePath);
			archivePath = NormalizeDirectoryPath(archivePath);
			// A target ending in the separator is treated as a folder, and the source file name is
			// appended. For example, "/docs/" with "C:\a.txt" becomes "/docs/a.txt".
			if (archivePath[archivePath.Length - 1] == Options.wtc[0])
			{
				archivePath += Path.GetFileName(sourceFilePath);
			}
			this.operationResult = new ArchiveOperationResult();
			ReportProgress(ArchiveOperation.Add, ArchiveOperationStep.FileChecking, archivePath, sourceFilePath, -1, null, 0);
			Stream stream;
			try
			{
				stream = OpenFile(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (UnauthorizedAccessException innerException)
			{
				// is dir?
				if (PathNormalizer.uyc(sourceFilePath))
				{
					throw new ZipException(StringFormatter.Format("Specified path refers to a directory ('{0}'). Use the ZipArchive.Add method instead.", new object[] { sourceFilePath }), innerException, ArchiveProblemType.InvalidPath, archivePath, sourceFilePath);
				}
				throw;
			}
			try
			{
				WriteEntry(stream, GetStreamLength(stream, false), sourceFilePath, archivePath, new EntryLocation(sourceFilePath, true), actionOnExistingFiles);
			}
			finally
			{
				// The stream opened here is always closed, even if writing the entry throws.
				stream.Close();
			}
			return this.operationResult;
		}
		finally
		{
			// This pairs with WaitForIdle, so the archive is released on every exit path.
			MarkOperationEnded();
		}
	}

	private void ValidateAddFile(string sourceFilePath, string archivePath, ListingFormat defaultActionOnExistingFiles)
	{
		// arguments
		if (isDisposed) throw new ObjectDisposedException(ArchiveName, "ZipArchive object was already disposed.");
		if (sourceFilePath == null) throw new ArgumentNullException("sourceFilePath", "Path cannot be null.");
		if (sourceFilePath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "sourceFilePath");
		EnumValidator.ValidateMethodKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");
		// A null archivePath is allowed and means the default target. An empty or blank one is
		// rejected.
		if (archivePath != null)
		{
			if (archivePath.Trim().Length == 0) throw new ArgumentException(StringFormatter.Format("Path cannot be empty (use '{0}' for the root directory).", new object[] { this.Options.wtb }), "archivePath");
			if (archivePath.IndexOfAny(this.settings.wtd) >= 0) throw new ArgumentException("Illegal characters in path.", "archivePath");
		}

		// make sure it is opened in write mode
		if (!this.isWritable) throw new InvalidOperationException("Cannot add files because the ZIP archive is not open for writing.");

		// computed new file is the current archive?
		if (this.archivePath != null)
		{
			// The comparison ignores case, so a source that differs from the open archive only in
			// letter case is still rejected.
			if (this.archivePath.Equals(PathNormalizer.uya(sourceFilePath), StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("Cannot add the file that represents the ZIP archive itself.");
			}
		}
	}

	[InputFlag(inp = true)]
	public ArchiveOperationResult AddStream(Stream inputStream, string archiveFilePath)
	{
		return AddStreamWithAction(inputStream, archiveFilePath, ListingFormat.yak);
	}

	[InputFlag(inp = true)]
	public ArchiveOperationResult AddStreamWithAction(Stream inputStream, string archiveFilePath, ListingFormat actionOnExistingFiles)
	{
		ValidateAddStream(inputStream, archiveFilePath, actionOnExistingFiles);
		return AddStreamCore(inputStream, archiveFilePath, actionOnExistingFiles);
	}

	private ArchiveOperationResult AddStreamCore(Stream inputStream, string archiveFilePath, ListingFormat actionOnExistingFiles)
	{
		WaitForIdle();
		try
		{
			// normalize arguments
			archiveFilePath = NormalizeDirectoryPath(archiveFilePath);

			// initialize
			this.operationResult = new ArchiveOperationResult();
			ReportProgress(ArchiveOperation.Add, ArchiveOperationStep.FileChecking, archiveFilePath, null, -1, null, 0);
			long length = GetStreamLength(inputStream, false);
			EntryLocation location = new EntryLocation();
			// Stream entries have no file times of their own. When HasReader is set they take the
			// archive header's times; otherwise the EntryLocation defaults are used.
			if (this.HasReader)
			{
				location.qyf = this.archiveHeader.LastModified;
				location.qyg = this.archiveHeader.LastAccessTime;
				location.qyh = this.archiveHeader.CreationTime;
			}
			WriteEntry(inputStream, length, null, archiveFilePath, location, actionOnExistingFiles);

			return this.operationResult;
		}
		finally
		{
			MarkOperationEnded();
		}
	}

	private void ValidateAddStream(Stream inputStream, string archiveFilePath, ListingFormat defaultActionOnExistingFiles)
	{
		// arguments
		if (isDisposed) throw new ObjectDisposedException(ArchiveName, "ZipArchive object was already disposed.");
		if (inputStream == null) throw new ArgumentNullException("inputStream", "Stream cannot be null.");
		if (!inputStream.CanRead) throw new InvalidOperationException("Input stream is not opened for reading.");
		if (archiveFilePath == null) throw new ArgumentNullException("archiveFilePath", "Path cannot be null.");
		if (archiveFilePath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", "archiveFilePath");
		if (archiveFilePath.IndexOfAny(this.settings.wtd) >= 0) throw new ArgumentException("Illegal characters in path.", "archiveFilePath");
		// A stream always becomes a file entry, so a path ending in either separator is refused.
		if (archiveFilePath[archiveFilePath.Length - 1] == '/' || archiveFilePath[archiveFilePath.Length - 1] == '\\')
		{
			throw new ArgumentException(StringFormatter.Format("Invalid path to a file ('{0}').", new object[] { archiveFilePath }), "archiveFilePath");
		}

		// make sure it is opened in write mode
		if (!this.isWritable) throw new InvalidOperationException("Cannot add files because the ZIP archive is not open for writing.");
		EnumValidator.ValidateMethodKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");

		// computed new file is the current archive?
		string text = PathNormalizer.uxw(inputStream);
		if (text != null && this.archivePath != null)
		{
			if (this.archivePath.Equals(text, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException("Cannot add the file that represents the ZIP archive itself.");
			}
		}

		// is action on existing files valid?
		if (text == null)
		{
			switch (defaultActionOnExistingFiles)
			{
				case ListingFormat.yar:
				case ListingFormat.yao:
				case ListingFormat.yan:
					throw new ArgumentException(StringFormatter.Format("ActionOnExistingFiles '{0}' is not allowed when using non-file streams.", new object[] { defaultActionOnExistingFiles }), "defaultActionOnExistingFiles");
			}
		}
	}

	public ArchiveOperationResult AddFolder(string sourcePath)
	{
		return AddFolderWithOptions(sourcePath, null, TransferMode.ajk, DataType.jqq, ListingFormat.yak);
	}

	/// <summary>
	/// Adds contents of the FileSet to the archive.
	/// </summary>
	/// <param name="fileSet">FileSet object containing local files and their target paths.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), Obsolete("This method overload has been deprecated and will be removed. Use Add(Rebex.IO.FileSet) method instead.", true)]
	public ArchiveOperationResult AddFileSetLegacy(PathCollection fileSet)
	{
		return AddFileSetWithAction(fileSet, null, LegacyActionOnExisting.uqn);
	}

	/// <summary>
	/// Adds contents of the FileSet to the archive.
	/// </summary>
	/// <param name="fileSet">FileSet object containing local files and their target paths.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	public ArchiveOperationResult AddItems(FileSet fileSet)
	{
		return AddItemsWithOptions(fileSet, null, DataType.jqq, ListingFormat.yak);
	}

	/// <summary>
	/// Adds contents of the specified path to the archive.
	/// </summary>
	/// <param name="sourcePath">Source file or directory.</param>
	/// <param name="archivePath">Target directory absolute path in the archive.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	public ArchiveOperationResult AddFolderTo(string sourcePath, string archivePath)
	{
		return AddFolderWithOptions(sourcePath, archivePath, TransferMode.ajk, DataType.jqq, ListingFormat.yak);
	}

	/// <summary>
	/// Adds contents of the FileSet to the archive.
	/// </summary>
	/// <param name="fileSet">FileSet object containing local files and their target paths.</param>
	/// <param name="archivePath">Target directory absolute path in the archive.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), Obsolete("This method overload has been deprecated and will be removed. Use Add(Rebex.IO.FileSet, string) method instead.", true)]
	public ArchiveOperationResult AddFileSetTo(PathCollection fileSet, string archivePath)
	{
		return AddFileSetWithAction(fileSet, archivePath, LegacyActionOnExisting.uqn);
	}

	/// <summary>
	/// Adds contents of the FileSet to the archive.
	/// </summary>
	/// <param name="fileSet">FileSet object containing local files and their target paths.</param>
	/// <param name="archivePath">Target directory absolute path in the archive.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	public ArchiveOperationResult AddItemsTo(FileSet fileSet, string archivePath)
	{
		return AddItemsWithOptions(fileSet, archivePath, DataType.jqq, ListingFormat.yak);
	}

	/// <summary>
	/// Adds contents of the specified path to the archive.
	/// </summary>
	/// <param name="sourcePath">Source file or directory.</param>
	/// <param name="archivePath">Target directory absolute path in the archive.</param>
	/// <param name="traversalMode">Specifies how the source paths will be traversed.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	public ArchiveOperationResult AddFolderWithMode(string sourcePath, string archivePath, TransferMode traversalMode)
	{
		return AddFolderWithOptions(sourcePath, archivePath, traversalMode, DataType.jqq, ListingFormat.yak);
	}

	/// <summary>
	/// Adds contents of the FileSet to the archive.
	/// </summary>
	/// <param name="fileSet">FileSet object containing local files and their target paths.</param>
	/// <param name="archivePath">Target directory absolute path in the archive.</param>
	/// <param name="actionOnExistingFiles">Specifies action that will be performed if file with the same name already exists in the target archive.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	[InputFlag(inp = true)]
	[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), Obsolete("This method overload has been deprecated and will be removed. Use Add(Rebex.IO.FileSet, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	public ArchiveOperationResult AddFileSetWithAction(PathCollection fileSet, string archivePath, LegacyActionOnExisting actionOnExistingFiles)
	{
		// The legacy enum is cast straight to ListingFormat, so its values must match one for one.
		ValidateAddFileSetRequest(fileSet, archivePath, default(DataType), (ListingFormat)actionOnExistingFiles);
		ArchiveRequest request = CollectItems(fileSet, ArchiveOperation.Add);
		return CompleteOperation(request, archivePath, DataType.jqq, (ListingFormat)actionOnExistingFiles);
	}

	/// <summary>
	/// Adds contents of the specified path to the archive.
	/// </summary>
	/// <param name="sourcePath">Source file or directory.</param>
	/// <param name="archivePath">Target directory absolute path in the archive.</param>
	/// <param name="traversalMode">Specifies how the source paths will be traversed: sub-folders can be skipped, all directories can be traversed, or only directories containing match files can be traversed.</param>
	/// <param name="actionOnExistingFiles">Specifies action that will be performed if file with the same name already exists in the target archive.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	[InputFlag(inp = true), Browsable(false), EditorBrowsable(EditorBrowsableState.Never), Obsolete("This method overload has been deprecated and will be removed. Use Add(string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	public ArchiveOperationResult AddFolderLegacy(string sourcePath, string archivePath, LegacyTraversalMode traversalMode, LegacyActionOnExisting actionOnExistingFiles)
	{
		// The legacy flag changes only how items are collected, not how they are written.
		return AddFolderCore(sourcePath, archivePath, EnumValidator.MapOperationMode(traversalMode), DataType.jqq, (ListingFormat)actionOnExistingFiles, true);
	}

	/// <summary>
	/// Adds contents of the specified path to the archive.
	/// </summary>
	/// <param name="sourcePath">Source file or directory.</param>
	/// <param name="archivePath">Target directory absolute path in the archive.</param>
	/// <param name="traversalMode">Specifies how the source paths will be traversed.</param>
	/// <param name="transferMethod">Specifies the transfer method.</param>
	/// <param name="actionOnExistingFiles">Specifies action that will be performed if file with the same name already exists in the target archive.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	[InputFlag(inp = true)]
	public ArchiveOperationResult AddFolderWithOptions(string sourcePath, string archivePath, TransferMode traversalMode, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		return AddFolderCore(sourcePath, archivePath, traversalMode, transferMethod, actionOnExistingFiles, false);
	}

	[InputFlag(inp = true)]
	private ArchiveOperationResult AddFolderCore(string sourcePath, string archivePath, TransferMode traversalMode, DataType transferMethod, ListingFormat actionOnExistingFiles, bool legacy)
	{
		ValidateAddFilesRequest(sourcePath, archivePath, traversalMode, transferMethod, actionOnExistingFiles);
		ArchiveRequest request = CreateItemCollection(sourcePath, traversalMode, ArchiveOperation.Add, legacy);
		return CompleteOperation(request, archivePath, transferMethod, actionOnExistingFiles);
	}

	/// <summary>
	/// Adds contents of the FileSet to the archive.
	/// </summary>
	/// <param name="fileSet">FileSet object containing local files and their target paths.</param>
	/// <param name="archivePath">Target directory absolute path in the archive.</param>
	/// <param name="transferMethod">Specifies the transfer method.</param>
	/// <param name="actionOnExistingFiles">Specifies action that will be performed if file with the same name already exists in the target archive.</param>
	/// <returns>Result of the operation.</returns>
	/// <exception cref="ObjectDisposedException">The object has not been opened yet.</exception>
	/// <exception cref="ArgumentNullException"><c>null</c> was specified as a path parameter.</exception>
	/// <exception cref="ArgumentException">Path contains illegal characters or path is not relative to the root file system directory.</exception>
	/// <exception cref="InvalidOperationException"><see cref="P:Rebex.IO.Compression.ZipArchive.Mode" /> is not <see cref="F:Rebex.IO.Compression.ArchiveOperation.Add" /> or <see cref="F:Rebex.IO.Compression.ArchiveOperation.Create" />.</exception>
	/// <exception cref="ZipException">An error occurred.</exception>
	[InputFlag(inp = true)]
	public ArchiveOperationResult AddItemsWithOptions(FileSet fileSet, string archivePath, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		ValidateAddSetRequest(fileSet, archivePath, transferMethod, actionOnExistingFiles);
		ArchiveRequest request = WrapItemSource(fileSet);
		return CompleteOperation(request, archivePath, transferMethod, actionOnExistingFiles);
	}

	private ArchiveOperationResult CompleteOperation(ArchiveRequest request, string archivePath, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		WaitForIdle();
		try {
			// run
			try
			{
				// A null target means the archive root as given by Options.wtb.
				if (archivePath == null) archivePath = this.Options.wtb;

				// When busy, the pending operation runs before the add starts, and it runs again
				// after the add succeeds.
				if (this.IsBusy) RunOperation(ArchiveOperation.Add, AccessMode3.nkx, false);

				// add
				this.currentState = ArchiveState.ihc;
				this.operationResult = new ArchiveOperationResult();
				new ZipArchiveTransfer(this).ExecuteArchiveOperation(ArchiveOperation.Add, request, archivePath, transferMethod, actionOnExistingFiles);
			}
			catch (ZipException ex)
			{
				// Partial changes are rolled back. The original exception is always rethrown,
				// including when a non-ZIP inner cause stops the walk.
				this.archiveCore.Items.gjt();
				if (this.Mode == default(ArchiveState))
				{
					for (; ex.InnerException != null; )
					{
						if (ex.InnerException is ZipException)
						{
							ex = (ZipException)ex.InnerException;
						}
						else throw;
					}
					this.archiveCore.Items.gkf(ArchiveAccess.lkf);
				}
				throw;
			}
			finally
			{
				// The state is restored even on failure, so later calls do not see the add state.
				this.currentState = this.Mode;
			}

			if (this.IsBusy) RunOperation(ArchiveOperation.Add, AccessMode3.nkx, false);

			// fix output stream length
			else
			{
				// The stream is trimmed to the header length and flushed only when not busy. In
				// busy mode the pending operation does this instead.
				this.archiveStream.SetLength(this.archiveCore.Header.bqh);
				this.archiveStream.Flush();
			}
			return this.operationResult;
		} finally {
			MarkOperationEnded();
		}
	}

	private void WriteEntry(Stream inputStream, long length, string localPath, string archivePath, EntryLocation location, ListingFormat actionOnExistingFiles)
	{
		// The loop repeats only for the rename action, which retries with the new name until no
		// item has that name. Every other path leaves through return, break or throw after one
		// pass.
		while (true)
		{
			// find a file with a conflicting path
			ZipItem item = this.HasReader ? null : this.archiveCore.Items.gjy(archivePath);
			if (item == null) break;

			// what action should be performed on the existing files
			bool existingResolved = false;
			switch (actionOnExistingFiles)
			{
				case ListingFormat.yal:
					return;

				case ListingFormat.yam:
					existingResolved = true;
					break;

				case ListingFormat.yan:
				case ListingFormat.yao:
				case ListingFormat.yar:
					string localFilePath = PathNormalizer.uxw(inputStream);
					// Size, CRC and time checks need a real local file. Validation already rejects
					// these actions for non-file streams, and this check covers callers that skip
					// validation.
					if (localFilePath == null)
					{
						throw new ZipException("Invalid ActionOnExistingFiles value - cannot check overwrite condition from a non-file stream.", ArchiveProblemType.InternalError);
					}
					LocalItem item2 = new LocalItem(localFilePath);

					// okay for overwrite?
					switch (actionOnExistingFiles)
					{
						case ListingFormat.yar:
							// The entry is skipped only when both the size and the CRC-32 match
							// the local file. Otherwise the existing item is replaced.
							if (item.Length == item2.Length && item.Crc32 == item2.iee()) return;
							break;

						case ListingFormat.yao:
							if (item.Length == item2.Length) return;
							break;

						case ListingFormat.yan:
							int? num = ArgumentValidator.ujr(item.LastWriteTime, item2.LastWriteTime, ProgressStage.Start);
							// The entry is skipped when the comparison gives zero or less. When
							// the comparison gives no value, the existing item is replaced.
							if ((num <= 0) & num.HasValue) return;
							break;
					}
					existingResolved = true;
					break;

				case ListingFormat.yak:
					break;

				case ListingFormat.yaq:
					// rename file
					string fileName = Path.GetFileName(archivePath);
					// Only the file name part is replaced. The directory prefix is kept, so the
					// renamed entry stays in the same folder.
					archivePath = archivePath.Substring(0, archivePath.Length - fileName.Length) + PathNormalizer.uxz(fileName);
					continue;

				default:
					throw new ZipException("Invalid ActionOnExistingFiles value.", ArchiveProblemType.InternalError);
			}

			// is directory?
			if (item.IsRootDirectory)
			{
				throw new ZipException("Cannot add file because specified path refers to the root directory.", ArchiveProblemType.FileExists, archivePath, localPath);
			}
			if (item.IsDirectory)
			{
				throw new ZipException(StringFormatter.Format("Directory with the same name already exists within the ZIP archive ('{0}').", new object[] { item.Path }), ArchiveProblemType.FileExists, archivePath, localPath);
			}
			// The old item is deleted before the new data is written, so the archive never holds
			// two entries with one path.
			if (existingResolved)
			{
				// delete file
				try {
					this.currentState = ArchiveState.ihc;
					DeleteItemEntry(item, false);
				} finally {
					this.currentState = this.Mode;
				}

				if (this.IsBusy) RunOperation(ArchiveOperation.Add, AccessMode3.nkx, false);
			}
			else
			{
				throw new ZipException(StringFormatter.Format("File with the same name already exists within the ZIP archive ('{0}').", new object[] { item.Path }), ArchiveProblemType.FileExists, archivePath, localPath);
			}
			break;
		}

		ReportProgress(ArchiveOperation.Add, ArchiveOperationStep.FileProcessing, archivePath, localPath, length, location.qyf, 0);
		ArchiveOperationStep step = ArchiveOperationStep.FileProcessingFailed;
		ZipException error = null;
		try
		{
			// The access mode depends on IsBusy, so that the same entry path works both inside and
			// outside a batch.
			AddFileToArchive(inputStream, length, localPath, archivePath, location, this.IsBusy ? ArchiveAccess.lkf : ArchiveAccess.lke, ZipProgressChangedEventArgs.CreateFileDataBlockProgress(ArchiveOperation.Add, archivePath, localPath, length, location.qyf));
			step = ArchiveOperationStep.FileProcessed;
		}
		catch (ZipException ex)
		{
			error = ex;

			// On failure the item list is rolled back. When busy, the inner exception chain is
			// walked, and gkf runs only if the chain ends in ZipExceptions. A non-ZIP inner cause
			// leaves the list as gjt left it.
			this.archiveCore.Items.gjt();
			if (this.IsBusy)
			{
				while (true)
				{
					if (ex.InnerException == null)
					{
						this.archiveCore.Items.gkf(ArchiveAccess.lkf);
						break;
					}
					else if (!(ex.InnerException is ZipException))
					{
						break;
					}
					else
					{
						ex = (ZipException)ex.InnerException;
					}
				}
			}
		}
		finally
		{
			// Progress is always reported, as processed or as failed, before any error is
			// rethrown. Listeners therefore see the end of every entry that started.
			ReportProgress(ArchiveOperation.Add, step, archivePath, localPath, length, location.qyf, this.archiveLength);
		}
		// The error is wrapped here, so the original stays available as the inner exception.
		if (error != null) throw new ZipException(error);

		// While busy the length is fixed later by the enclosing operation, not per entry.
		if (this.IsBusy) return;

		// fix output stream length
		this.archiveStream.SetLength(this.archiveCore.Header.bqh);
		this.archiveStream.Flush();
	}

	internal long WriteFileEntry(string localPath, string archivePath, ZipProgressChangedEventArgs progress)
	{
		// FileShare.Read lets others read the file while it is added but blocks writers, so its
		// content cannot change during compression.
		var stream = OpenFile(localPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		try
		{
			AddFileToArchive(stream, GetStreamLength(stream, false), localPath, archivePath, new EntryLocation(localPath, true), ArchiveAccess.lke, progress);
		}
		finally
		{
			if (stream != null) stream.Dispose();
		}
		// The archive length after this entry is returned for progress reporting.
		return this.archiveLength;
	}

	internal EntryWriteStream CreateEntryStream(ZipEntry entry, bool closeEntry, CompressionMethod method, EncryptionAlgorithm algorithm, int level, out long dataOffset)
	{
		// prepare output stream
		Stream stream2;
		string password = this.operationPassword;

		bool encryptionCheck = true;
		// Encryption happens only when an algorithm is chosen and a password is set. With a null
		// password the entry is stored unencrypted even if an algorithm was requested.
		if (algorithm != EncryptionAlgorithm.None && password != null)
		{
			byte[] bytes = this.settings.wso.GetBytes(password);
			// Encoding the password and decoding it again must give back the same string. If it
			// does not, the charset dropped or replaced characters, and the key bytes would not
			// match the typed password, so decryption would fail. The entry is refused here,
			// before any header is written.
			if (string.CompareOrdinal(this.settings.wso.GetString(bytes, 0, bytes.Length), password) != 0)
			{
				throw new ZipException("Specified password cannot be encoded using the current charset. Use only English letters, numbers and ASCII special characters like !@#$%. Alternatively, you can set Options.PasswordEncoding to handle encoding issue, but other programs would probably not be able to decrypt the file.", ArchiveProblemType.PasswordInconsistence);
			}
			switch (algorithm)
			{
				case EncryptionAlgorithm.Aes128:
				case EncryptionAlgorithm.Aes192:
				case EncryptionAlgorithm.Aes256:
					// AES entries turn off the check that EntryWriteStream gets through
					// encryptionCheck. Zip20 and unencrypted entries keep it on.
					encryptionCheck = false;
					// For AES the header records AesMethodMarker as the method and carries the
					// real compression method separately. A reader therefore sees the marker and
					// needs the extra data to know how to decompress.
					entry.SetEncryption(algorithm, 2, method, AesMethodMarker);
					// SeekToData must run before Position is read, so that dataOffset points at
					// the first data byte after the header. This applies in every branch.
					entry.SeekToData();
					dataOffset = this.archiveStream.Position;
					stream2 = new AesEncryptStream(this.archiveStream, CompressionSettings.usx, algorithm, bytes, true);
					break;

				case EncryptionAlgorithm.Zip20:
					// Zip20 records the same value as both the stored and the real method, unlike
					// AES, which splits them.
					entry.SetEncryption(this.encryptionAlgorithm, 1, method, method);
					entry.SeekToData();
					dataOffset = this.archiveStream.Position;
					// The Zip20 stream is seeded from the entry's DOS timestamp moved into the
					// upper 16 bits. For example, a DosLastModified of 0x1234 gives 0x12340000.
					// The timestamp must therefore be final before this point, and it must not
					// change after the data is written.
					stream2 = new PasswordEncryptStream(this.archiveStream, CompressionSettings.usx, bytes, entry.DosLastModified << 16, true);
					break;

				default:
					throw new ZipException("Cannot perform operation. Unsupported encryption algorithm.", ArchiveProblemType.InternalError);
			}
		}
		else
		{
			entry.SeekToData();
			dataOffset = this.archiveStream.Position;
			stream2 = new LeaveOpenStream(this.archiveStream, true);
		}

		// Stored data passes through unchanged. Deflate and Deflate64 are accepted, and any other
		// method throws before a stream is returned. With HasReader set, even Deflate is not
		// wrapped.
		if (method != CompressionMethod.Stored)
		{
			if (method == CompressionMethod.Deflate || method == CompressionMethod.Deflate64)
			{
				if (!this.HasReader)
				{
					EntryHeader header = new EntryHeader(BufferSettings.lpt, method, level, this.logger);
					header.StartOffset = this.settings.wss;
					header.EndOffset = this.settings.wst;
					// The compressor wraps the encryption stream, so data is compressed first and
					// then encrypted. Reversing the wrapping order would encrypt the data before
					// compressing it.
					stream2 = new CompressionStream(stream2, CompressionSettings.usx, false, header);
				}
			}
			else
			{
				throw new ZipException("Invalid compression method.", ArchiveProblemType.InternalError);
			}
		}
		return new EntryWriteStream(this, stream2, closeEntry, encryptionCheck);
	}
}

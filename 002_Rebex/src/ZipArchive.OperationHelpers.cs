/*
 * Provides the ZipArchive's shared support code for archive operations: cancellation checks,
 * password prompting, progress reporting, chunked stream copying, logging, argument validation and
 * event subscription that is safe across threads. The Validate* methods each check their own path,
 * collection or set argument and then fall into a shared core check: AddFilesCore, ExtractCore,
 * ValidateDeleteAction or ValidateEntryTypes. During a copy, CopyStream reads the cancelRequested
 * flag through ThrowIfCancelled before each chunk and feeds byte counts to ReportProgressChange.
 * ResolvePassword turns a handler's answer into a password, a skip (null) or an exception, and
 * records the chosen password in operationPassword.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Rebex;
using Rebex.IO;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>
{
	/// <summary>
	/// Both fields are cleared only after archiveCore has released its resources, so a second call
	/// finds archiveCore null and does nothing.
	/// </summary>
	private void ReleaseResources()
	{
		if (this.archiveCore != null)
		{
			this.archiveCore.ReleaseResources();
			this.archiveStream = null;
			this.archiveCore = null;
		}
	}

	internal bool IsCancelRequested => this.cancelRequested;

	/// <summary>
	/// CopyStream calls this before every read, so a cancel request takes effect at the next chunk
	/// boundary rather than partway through a read.
	/// </summary>
	internal void ThrowIfCancelled()
	{
		if (this.cancelRequested)
		{
			throw CreateCanceledException();
		}
	}

	/// <summary>
	/// Both cancellation paths use this method: ThrowIfCancelled and the Cancel answer in
	/// ResolvePassword. Each therefore raises a ZipException with the OperationCanceled problem
	/// type.
	/// </summary>
	internal static ZipException CreateCanceledException()
	{
		return new ZipException("Operation was canceled.", ArchiveProblemType.OperationCanceled);
	}

	/// <summary>
	/// Returns the password to use, or null to skip the item. It throws on cancel or when no
	/// password can be obtained. A null error selects the NeedPasswordToOpen reason, and a non-null
	/// error selects CannotExtractWithCurrentPassword. If no password results, a non-null error is
	/// wrapped in the thrown exception.
	/// </summary>
	internal string ResolvePassword(ZipException error, string archiveItemPath, string filePath, bool isRetry)
	{
		if (HasPasswordHandler)
		{
			ZipPasswordRequiredEventArgs zipPasswordRequiredEventArgs = new ZipPasswordRequiredEventArgs((error == null) ? ArchivePasswordReason.NeedPasswordToOpen : ArchivePasswordReason.CannotExtractWithCurrentPassword, archiveItemPath, filePath, isRetry);
			// The code reads Action and Password from this same object straight after this call,
			// so whatever the handler set on it decides the outcome.
			this.InvokeMarshaled<ZipPasswordRequiredEventArgs>(RaisePasswordRequired, zipPasswordRequiredEventArgs);
			switch (zipPasswordRequiredEventArgs.Action)
			{
			case ArchivePasswordActions.SkipFile:
				return null;
			case ArchivePasswordActions.Cancel:
				throw CreateCanceledException();
			case ArchivePasswordActions.UsePassword:
			{
				string password = zipPasswordRequiredEventArgs.Password;
				if (password != null)
				{
					// The password the handler supplies is stored in operationPassword before being
					// returned, so later calls start from it.
					return operationPassword = password;
				}
				// A UsePassword answer with a null Password falls back to defaultPassword. If that
				// is null too, the break leads to the exceptions below, exactly as when no handler
				// is attached.
				string text = defaultPassword;
				if (text != null)
				{
					return operationPassword = text;
				}
				break;
			}
			default:
				// Any Action value other than the three handled ones is reported as an internal
				// error rather than ignored.
				throw new ZipException("Invalid ArchivePasswordAction", ArchiveProblemType.InternalError);
			}
		}
		// Reached with no handler attached or when UsePassword yielded no password. A failed
		// earlier attempt is rethrown wrapped; otherwise a generic password-required error names
		// the item and file paths.
		if (error != null)
		{
			throw new ZipException(error);
		}
		throw new ZipException("Password required.", ArchiveProblemType.IncorrectPasswordOrCorruptedData, archiveItemPath, filePath);
	}

	/// <summary>
	/// Builds a fresh progress record for each call and raises it asynchronously. The event args
	/// are only constructed when a handler exists.
	/// </summary>
	private void ReportProgress(ArchiveOperation operation, ArchiveOperationStep step, string archiveItemPath, string externalPath, long currentLength, DateTime? lastWriteTime, long totalLength)
	{
		if (HasProgressChangedHandler)
		{
			this.InvokeMarshaledAsync<ZipProgressChangedEventArgs>(RaiseProgressChanged, ZipProgressChangedEventArgs.CreateProgress(operation, step, archiveItemPath, externalPath, currentLength, lastWriteTime, totalLength));
		}
	}

	internal void ReportProgressChange(ZipProgressChangedEventArgs progress, long bytesProcessed)
	{
		// AddProcessedBytes is called even with no handler attached, so the running byte count
		// stays current. Its result decides whether an event is raised, and the handler receives
		// progress.Snapshot() rather than the object that keeps accumulating.
		if (progress.AddProcessedBytes(bytesProcessed, HasProgressChangedHandler))
		{
			this.InvokeMarshaledAsync<ZipProgressChangedEventArgs>(RaiseProgressChanged, progress.Snapshot());
		}
	}

	private void ApplyFileAttributes(string path, ZipItem item)
	{
		// PathNormalizer.uym runs for every item. The attributes from item.Header.uij replace the
		// file's existing attributes only when Options.wsm is set.
		PathNormalizer.uym(path, item, Options.wsl);
		if (Options.wsm)
		{
			FileInfo fileInfo = new FileInfo(path);
			fileInfo.Attributes = item.Header.uij;
		}
	}

	internal static bool IsAesEncryption(EncryptionAlgorithm algorithm)
	{
		// Subtracting 2 and casting to uint turns the range test into one comparison. Values 2, 3
		// and 4 give 0 to 2 and pass. A value of 1 gives -1, which becomes 4294967295 and fails.
		if ((uint)(algorithm - 2) <= 2u)
		{
			return true;
		}
		return false;
	}

	internal static bool IsAdvancedEncryption(EncryptionAlgorithm algorithm)
	{
		// Uses the same unsigned trick with a wider bound: values 2 through 5 pass. Every value
		// accepted by IsAesEncryption is accepted here, plus 5.
		if ((uint)(algorithm - 2) <= 3u)
		{
			return true;
		}
		return false;
	}

	internal static bool IsUnsupportedEntryKind(ArchiveEntryKind kind)
	{
		return false;
	}

	internal static bool IsDeflateMethod(CompressionMethod method)
	{
		// Store, Deflate and Deflate64 return true; every other method returns false.
		switch (method)
		{
		case CompressionMethod.Store:
		case CompressionMethod.Deflate:
		case CompressionMethod.Deflate64:
			return true;
		default:
			return false;
		}
	}

	internal string NormalizeDirectoryPath(string path)
	{
		// A null or empty path maps straight to Options.wtb without calling the resolver.
		if (path == null || path.Length == 0)
		{
			return Options.wtb;
		}
		string text = PathHelper.ResolveRelativePath(this.Options, path, this.Options.wtc[0], true);
		// The trailing-character test looks at the caller's original path, not the resolved text,
		// so a trailing wtc character in the input is restored after resolution. An empty resolved
		// text gets none. For example, if wtc[0] is '/' and the resolver turns "a/b/" into "a/b",
		// the result is "/a/b/".
		if (text.Length > 0 && Array.IndexOf(this.Options.wtc, path[path.Length - 1]) >= 0)
		{
			text += this.Options.wtc[0].ToString();
		}
		// The first character of wtc is prepended to every non-empty input, so each such result
		// starts with it.
		return this.Options.wtc[0] + text;
	}

	private ArchiveRequest WrapItemSource(FileSet set)
	{
		return new ArchiveRequest(new ZipOperationTask(set));
	}

	/// <summary>
	/// Every path in the collection becomes its own task. All tasks share the mode mapped from
	/// paths.Mode and have the flag set to true.
	/// </summary>
	private ArchiveRequest CollectItems(PathCollection paths, ArchiveOperation operation)
	{
		ArchiveRequest request = new ArchiveRequest();
		foreach (string item in paths)
		{
			request.Add(CreateItem(item, EnumValidator.MapOperationMode(paths.Mode), operation, true));
		}
		return request;
	}

	private ArchiveRequest CreateItemCollection(string path, TransferMode mode, ArchiveOperation operation, bool flag)
	{
		return new ArchiveRequest(CreateItem(path, mode, operation, flag));
	}

	private ZipOperationTask CreateItem(string path, TransferMode mode, ArchiveOperation operation, bool flag)
	{
		return new ZipOperationTask(this.settings, path, mode, operation, flag);
	}

	private void CopyStream(Stream source, Stream destination, ZipProgressChangedEventArgs progress)
	{
		// The 49152-byte buffer is allocated on first use and kept in a field, so later copies
		// reuse it.
		if (this.buffer == null)
		{
			this.buffer = new byte[49152];
		}
		// archiveLength is reset on each call and ends as the total number of bytes copied. For
		// example, a 100,000-byte source read in full buffers gives 49,152 + 49,152 + 1,696 =
		// 100,000.
		this.archiveLength = 0L;
		while (true)
		{
			ThrowIfCancelled();
			int num = source.Read(this.buffer, 0, this.buffer.Length);
			// A read count of zero or less ends the copy.
			if (num <= 0)
			{
				break;
			}
			destination.Write(this.buffer, 0, num);
			this.archiveLength += num;
			if (progress != null)
			{
				ReportProgressChange(progress, num);
			}
		}
	}

	internal void LogException(Exception error)
	{
		// The level check avoids building error.ToString() when error entries would not be
		// written. The entry is logged under "Info", while the other logging helpers use "ZIP".
		if (this.logger.Level <= LogLevel.Error)
		{
			this.logger.ygr(LogLevel.Error, "Info", error.ToString());
		}
	}

	internal void LogMessage(LogLevel level, string message)
	{
		this.logger.ygr(level, "ZIP", message);
	}

	internal void LogFormattedMessage(LogLevel level, string format, params object[] args)
	{
		LogWriter.nix(this.logger, level, "ZIP", format, args);
	}

	internal void LogBytes(LogLevel level, string message, byte[] data, int offset, int count)
	{
		this.logger.ygr(level, "ZIP", message, data, offset, count);
	}

	private static void ValidateArchivePath(string parameterName, string path, TransferMode mode, char[] separators)
	{
		ValidatePathAndMode(parameterName, path, mode, separators, false);
	}

	/// <summary>
	/// Only ValidateTypedPathRequest passes allowNull as true; every other caller rejects a null
	/// path. The mode is checked by ArgumentGuard.kwn even when the path is null.
	/// </summary>
	private static void ValidatePathAndMode(string parameterName, string path, TransferMode mode, char[] separators, bool allowNull)
	{
		if (path != null)
		{
			if (path.Trim().Length == 0)
			{
				throw new ArgumentException("Path cannot be empty.", parameterName);
			}
			if (WildcardUtil.dyz(path, separators))
			{
				throw new ArgumentException("Illegal use of wildcards in path.", parameterName);
			}
			// Modes ajn and ajm are rejected when combined with a path for which WildcardUtil.dyy
			// holds. The error reports this as an ambiguity between path and mode.
			if ((mode == TransferMode.ajn || mode == TransferMode.ajm) && WildcardUtil.dyy(path, separators))
			{
				throw new ArgumentException("Ambiguous usage of path and mode.", parameterName);
			}
		}
		else if (!allowNull)
		{
			throw new ArgumentNullException(parameterName, "Path cannot be null.");
		}
		ArgumentGuard.kwn(mode, "mode");
	}

	private static void ValidateZipFilePath(string zipFilePath, string parameterName, string path, TransferMode mode, char[] separators)
	{
		// The ZIP file path is checked first, so an invalid one is reported before any problem
		// with the item path.
		if (zipFilePath == null)
		{
			throw new ArgumentNullException("zipFilePath", "Path cannot be null.");
		}
		if (zipFilePath.Trim().Length == 0)
		{
			throw new ArgumentException("Path cannot be empty.", "zipFilePath");
		}
		ValidateArchivePath(parameterName, path, mode, separators);
	}

	private void ValidateArchivePathAction(string path, TransferMode mode, AccessMode3 action)
	{
		ValidateArchivePath("archivePathOrMask", path, mode, this.Options.wtc);
		ValidateDeleteAction(action);
	}

	/// <summary>
	/// An empty collection is rejected as well as a null one, while the FileSet variant below
	/// rejects only null.
	/// </summary>
	private void ValidatePathCollectionAction(PathCollection paths, AccessMode3 action)
	{
		if (paths == null)
		{
			throw new ArgumentNullException("pathCollection", "Set cannot be null.");
		}
		if (paths.Items.Count == 0)
		{
			throw new ArgumentException("Collection cannot be empty.", "pathCollection");
		}
		ValidateDeleteAction(action);
	}

	private void ValidateSetAction(FileSet set, AccessMode3 action)
	{
		if (set == null)
		{
			throw new ArgumentNullException("set", "Set cannot be null.");
		}
		ValidateDeleteAction(action);
	}

	/// <summary>
	/// The path, collection and set variants all share this check. The disposed test comes first,
	/// so a disposed archive reports ObjectDisposedException before any argument error. Writability
	/// is checked last, after the action value.
	/// </summary>
	private void ValidateDeleteAction(AccessMode3 action)
	{
		if (this.isDisposed)
		{
			throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
		}
		EnumValidator.ValidateAccessMode(action, "action");
		if (!this.isWritable)
		{
			throw new InvalidOperationException("Cannot delete items because the ZIP archive is not open for writing.");
		}
	}

	/// <summary>
	/// Each Add validator checks only its own source argument and then delegates to AddFilesCore
	/// for the shared checks.
	/// </summary>
	private void ValidateAddFilesRequest(string sourcePath, string archiveDirectoryPath, TransferMode mode, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		ValidateArchivePath("sourcePathOrMask", sourcePath, mode, PathHelper.PathSeparators);
		AddFilesCore(archiveDirectoryPath, transferMethod, actionOnExistingFiles);
	}

	private void ValidateAddFileSetRequest(PathCollection paths, string archiveDirectoryPath, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		if (paths == null)
		{
			throw new ArgumentNullException("pathCollection", "Set cannot be null.");
		}
		if (paths.Items.Count == 0)
		{
			throw new ArgumentException("Collection cannot be empty.", "pathCollection");
		}
		AddFilesCore(archiveDirectoryPath, transferMethod, actionOnExistingFiles);
	}

	private void ValidateAddSetRequest(FileSet set, string archiveDirectoryPath, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		if (set == null)
		{
			throw new ArgumentNullException("set", "Set cannot be null.");
		}
		AddFilesCore(archiveDirectoryPath, transferMethod, actionOnExistingFiles);
	}

	/// <summary>
	/// A null archiveDirectoryPath is accepted and skips both path checks. A blank one is rejected
	/// with a message that quotes Options.wtb as the root form, and any character from settings.wtd
	/// is rejected. Writability is checked last, after both enum arguments.
	/// </summary>
	private void AddFilesCore(string archiveDirectoryPath, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		if (this.isDisposed)
		{
			throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
		}
		if (archiveDirectoryPath != null)
		{
			if (archiveDirectoryPath.Trim().Length == 0)
			{
				throw new ArgumentException(StringFormatter.Format("Path cannot be empty (use '{0}' for the root directory).", this.Options.wtb), "archiveDirectoryPath");
			}
			if (archiveDirectoryPath.IndexOfAny(this.settings.wtd) >= 0)
			{
				throw new ArgumentException("Illegal characters in path.", "archiveDirectoryPath");
			}
		}
		ArgumentGuard.kwo(transferMethod, "transferMethod");
		EnumValidator.ValidateMethodKind(actionOnExistingFiles, "defaultActionOnExistingFiles");
		if (!this.isWritable)
		{
			throw new InvalidOperationException("Cannot add files because the ZIP archive is not open for writing.");
		}
	}

	/// <summary>
	/// The extract validators follow the same pattern as the add validators, ending in ExtractCore.
	/// </summary>
	private void ValidateExtractRequest(string archivePath, string targetDirectoryPath, TransferMode mode, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		ValidateArchivePath("archivePathOrMask", archivePath, mode, Options.wtc);
		ExtractCore(targetDirectoryPath, transferMethod, actionOnExistingFiles);
	}

	private void ValidateExtractFileSet(PathCollection paths, string targetDirectoryPath, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		if (paths == null)
		{
			throw new ArgumentNullException("pathCollection", "Set cannot be null.");
		}
		if (paths.Items.Count == 0)
		{
			throw new ArgumentException("Collection cannot be empty.", "pathCollection");
		}
		ExtractCore(targetDirectoryPath, transferMethod, actionOnExistingFiles);
	}

	private void ValidateExtractSet(FileSet set, string targetDirectoryPath, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		if (set == null)
		{
			throw new ArgumentNullException("set", "Set cannot be null.");
		}
		ExtractCore(targetDirectoryPath, transferMethod, actionOnExistingFiles);
	}

	/// <summary>
	/// Unlike AddFilesCore, the target directory here is required, and the archive need not be open
	/// for writing.
	/// </summary>
	private void ExtractCore(string targetDirectoryPath, DataType transferMethod, ListingFormat actionOnExistingFiles)
	{
		if (this.isDisposed)
		{
			throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
		}
		if (targetDirectoryPath == null)
		{
			throw new ArgumentNullException("targetDirectoryPath", "Path cannot be null.");
		}
		if (targetDirectoryPath.Trim().Length == 0)
		{
			throw new ArgumentException("Path cannot be empty.", "targetDirectoryPath");
		}
		ArgumentGuard.kwo(transferMethod, "transferMethod");
		EnumValidator.ValidateMethodKind(actionOnExistingFiles, "defaultActionOnExistingFiles");
	}

	/// <summary>
	/// allowNull is true here, so a null archivePath passes, and only the mode and types are
	/// validated.
	/// </summary>
	private void ValidateTypedPathRequest(string archivePath, TransferMode mode, ItemTypeFilter types)
	{
		ValidatePathAndMode("archivePathOrMask", archivePath, mode, this.Options.wtc, true);
		ValidateEntryTypes(types);
	}

	private void ValidateTypedFileSet(PathCollection paths, ItemTypeFilter types)
	{
		if (paths == null)
		{
			throw new ArgumentNullException("pathCollection", "Set cannot be null.");
		}
		if (paths.Items.Count == 0)
		{
			throw new ArgumentException("Collection cannot be empty.", "pathCollection");
		}
		ValidateEntryTypes(types);
	}

	private void ValidateTypedSet(FileSet set, ItemTypeFilter types)
	{
		if (set == null)
		{
			throw new ArgumentNullException("set", "Set cannot be null.");
		}
		ValidateEntryTypes(types);
	}

	private void ValidateEntryTypes(ItemTypeFilter types)
	{
		EnumValidator.ValidateArchiveFlags(types, "types");
	}

	public event EventHandler<ZipProblemDetectedEventArgs> ProblemDetected
	{
		// Adds a handler without locking. It combines the new handler with a snapshot of the field
		// and swaps the result in only if the field still holds that snapshot. If another thread
		// changed the field in between, CompareExchange returns the newer list and the loop
		// retries, so no concurrent subscription is lost.
		add
		{
			EventHandler<ZipProblemDetectedEventArgs> current = this.problemDetected;
			EventHandler<ZipProblemDetectedEventArgs> original;
			do
			{
				original = current;
				EventHandler<ZipProblemDetectedEventArgs> combined = (EventHandler<ZipProblemDetectedEventArgs>)Delegate.Combine(original, value);
				current = Interlocked.CompareExchange(ref this.problemDetected, combined, original);
			}
			while (current != original);
		}
		// Removal uses the same retry loop. Removing a handler that is not subscribed leaves the
		// list unchanged.
		remove
		{
			EventHandler<ZipProblemDetectedEventArgs> current = this.problemDetected;
			EventHandler<ZipProblemDetectedEventArgs> original;
			do
			{
				original = current;
				EventHandler<ZipProblemDetectedEventArgs> reduced = (EventHandler<ZipProblemDetectedEventArgs>)Delegate.Remove(original, value);
				current = Interlocked.CompareExchange(ref this.problemDetected, reduced, original);
			}
			while (current != original);
		}
	}

	public event EventHandler<ZipProgressChangedEventArgs> ProgressChanged
	{
		// Uses the same compare-and-swap retry as ProblemDetected, applied to the progressChanged
		// field.
		add
		{
			EventHandler<ZipProgressChangedEventArgs> current = this.progressChanged;
			EventHandler<ZipProgressChangedEventArgs> original;
			do
			{
				original = current;
				EventHandler<ZipProgressChangedEventArgs> combined = (EventHandler<ZipProgressChangedEventArgs>)Delegate.Combine(original, value);
				current = Interlocked.CompareExchange(ref this.progressChanged, combined, original);
			}
			while (current != original);
		}
		remove
		{
			EventHandler<ZipProgressChangedEventArgs> current = this.progressChanged;
			EventHandler<ZipProgressChangedEventArgs> original;
			do
			{
				original = current;
				EventHandler<ZipProgressChangedEventArgs> reduced = (EventHandler<ZipProgressChangedEventArgs>)Delegate.Remove(original, value);
				current = Interlocked.CompareExchange(ref this.progressChanged, reduced, original);
			}
			while (current != original);
		}
	}
}

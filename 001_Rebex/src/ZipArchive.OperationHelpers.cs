/*
 * Provides the shared bookkeeping behind ZipArchive operations: a lock-guarded
 * BeginOperation/EndOperation pair that lets only one operation run at a time, cancellation
 * checks, password lookup through listeners, progress events, logging, and argument checks run
 * before add, extract, delete and remove calls. BeginOperation sets operationPassword and the
 * pending flag, and EndOperation clears both. EndOperation is also where an archive disposed
 * mid-operation releases its context and stream. Each Add/Extract/Delete/Remove helper checks its
 * own path, collection or set, then funnels into one shared Ensure* check for that kind.
 * CopyStream ties buffered copying to cancellation and progress reporting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Rebex;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>, IEnumerable
{
	/// <summary>
	/// Marks the archive as running one operation, under syncRoot. A second call before
	/// EndOperation throws AnotherOperationPending, and if the pending operation was started with
	/// openStream true, the message says an Open() stream is still open. Disposal is checked first,
	/// so a disposed archive throws ObjectDisposedException even while an operation is pending.
	/// </summary>
	internal void BeginOperation(string operationName, bool openStream)
	{
		lock (this.syncRoot)
		{
			if (this.isDisposed)
			{
				throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
			}
			if (this.hasPendingChanges)
			{
				throw new ZipException(this.hasOpenStream ? (operationName + " A stream returned by the ZipItem.Open() method was not already closed.") : operationName, ArchiveProblemType.AnotherOperationPending);
			}
			this.hasPendingChanges = true;
			// Kept only to choose the message above for the next overlapping call.
			this.hasOpenStream = openStream;
			// Every operation starts with operationPassword set to defaultPassword; EndOperation clears
			// it again.
			this.operationPassword = this.defaultPassword;
		}
	}

	/// <summary>
	/// Clears the pending flag set by BeginOperation. Calling it with nothing pending throws
	/// InternalError before isBusy or operationPassword is touched.
	/// </summary>
	internal void EndOperation()
	{
		lock (this.syncRoot)
		{
			if (this.hasPendingChanges)
			{
				this.hasPendingChanges = false;
			}
			else
			{
				throw new ZipException("No operation is pending.", ArchiveProblemType.InternalError);
			}
			this.isBusy = false;
			this.operationPassword = null;
			// If the archive was disposed while the operation ran, its resources are released
			// here, still inside the lock.
			if (this.isDisposed)
			{
				this.ReleaseResources();
			}
		}
	}

	/// <summary>
	/// Returns at once once archiveContext is null, so a second call does nothing. archiveStream is
	/// cleared together with the context.
	/// </summary>
	private void ReleaseResources()
	{
		if (this.archiveContext == null)
		{
			return;
		}
		this.archiveContext.Release();
		this.archiveStream = null;
		this.archiveContext = null;
	}

	/// <summary>
	/// Reports isBusy, the same flag ThrowIfCanceled tests and EndOperation resets.
	/// </summary>
	internal bool CancelRequested
	{
		get
		{
			return this.isBusy;
		}
	}

	internal void ThrowIfCanceled()
	{
		if (this.isBusy)
		{
			throw ZipArchive.CreateCancelledException();
		}
	}

	internal static ZipException CreateCancelledException()
	{
		return new ZipException("Operation was canceled.", ArchiveProblemType.OperationCanceled);
	}

	/// <summary>
	/// Asks password listeners for a password for itemPath. A null error asks with
	/// PasswordRequired, a non-null one with IncorrectPasswordOrCorruptedData. It returns a
	/// password for UsePassword, returns null for SkipFile and throws the cancel exception for
	/// Cancel. With no listeners it throws: it wraps error if there is one, else it throws
	/// "Password required.".
	/// </summary>
	internal string ResolvePassword(ZipException error, string archivePath, string itemPath, bool flag)
	{
		if (this.HasPasswordListeners)
		{
			ZipPasswordRequiredEventArgs zipPasswordRequiredEventArgs = new ZipPasswordRequiredEventArgs(error == null ? ArchivePasswordReason.PasswordRequired : ArchivePasswordReason.IncorrectPasswordOrCorruptedData, archivePath, itemPath, flag);
			// Action and Password are read right after this call, so the handler must have set
			// them by the time RunOnContext returns.
			this.RunOnContext<ZipPasswordRequiredEventArgs>(new Action<ZipPasswordRequiredEventArgs>(this.OnPasswordRequired), zipPasswordRequiredEventArgs);
			switch (zipPasswordRequiredEventArgs.Action)
			{
			case ArchivePasswordActions.UsePassword:
				{
					string password = zipPasswordRequiredEventArgs.Password;
					// A null password from the listener falls back to defaultPassword. The
					// password returned is also stored in operationPassword.
					if (password != null)
					{
						this.operationPassword = password;
						return password;
					}
					password = this.defaultPassword;
					if (password != null)
					{
						this.operationPassword = password;
						return password;
					}
					// UsePassword with no listener password and a null defaultPassword leaves the
					// switch and ends in the same throws as the no-listener path.
					break;
				}
			case ArchivePasswordActions.SkipFile:
				return null;
			case ArchivePasswordActions.Cancel:
				throw ZipArchive.CreateCancelledException();
			default:
				throw new ZipException("Invalid ArchivePasswordAction", ArchiveProblemType.InternalError);
			}
		}
		if (error != null)
		{
			throw new ZipException(error);
		}
		throw new ZipException("Password required.", ArchiveProblemType.IncorrectPasswordOrCorruptedData, archivePath, itemPath);
	}

	/// <summary>
	/// The event args are only built when a handler is attached. They are posted through
	/// RunOnContextAsync.
	/// </summary>
	private void RaiseProgress(ArchiveOperation operation, ArchiveOperationStep step, string sourcePath, string targetPath, long length, DateTime? modified, long total)
	{
		if (this.HasProgressChangedHandler)
		{
			this.RunOnContextAsync<ZipProgressChangedEventArgs>(new Action<ZipProgressChangedEventArgs>(this.OnProgressChanged), ZipProgressChangedEventArgs.CreateProgress(operation, step, sourcePath, targetPath, length, modified, total));
		}
	}

	/// <summary>
	/// AddFileBytes adds the bytes to progress and returns whether an event is due. The handler
	/// gets a clone from CloneWithProgress, not the object that CopyStream keeps adding to.
	/// </summary>
	internal void ReportProgress(ZipProgressChangedEventArgs progress, long bytes)
	{
		if (progress.AddFileBytes(bytes, this.HasProgressChangedHandler))
		{
			this.RunOnContextAsync<ZipProgressChangedEventArgs>(new Action<ZipProgressChangedEventArgs>(this.OnProgressChanged), progress.CloneWithProgress());
		}
	}

	/// <summary>
	/// File times always follow Options.DateHandling. The header's attributes are written to the
	/// file only when Options.LeaveOpen is true.
	/// </summary>
	private void ApplyAttributes(string path, ZipItem item)
	{
		ArgumentFormatter.SetFileTimes(path, item, this.Options.DateHandling);
		if (this.Options.LeaveOpen)
		{
			new FileInfo(path).Attributes = item.FileHeader.Attributes;
		}
	}

	/// <summary>
	/// True only for the three AES key sizes.
	/// </summary>
	internal static bool IsStandardEncryption(EncryptionAlgorithm algorithm)
	{
		return algorithm == EncryptionAlgorithm.Aes128 || algorithm == EncryptionAlgorithm.Aes192 || algorithm == EncryptionAlgorithm.Aes256;
	}

	internal static bool IsExtendedEncryption(EncryptionAlgorithm algorithm)
	{
		// Same set as IsStandardEncryption plus Zip20.
		return algorithm == EncryptionAlgorithm.Aes128 || algorithm == EncryptionAlgorithm.Aes192 || algorithm == EncryptionAlgorithm.Aes256 || algorithm == EncryptionAlgorithm.Zip20;
	}

	internal static bool IsTraditionalEncryption(ArchiveEntryKind info)
	{
		// Returns false for every input.
		return false;
	}

	internal static bool IsDeflate(CompressionMethod method)
	{
		// Stored counts here as well as the two Deflate methods.
		return method == CompressionMethod.Stored || method == CompressionMethod.Deflate || method == CompressionMethod.Deflate64;
	}

	/// <summary>
	/// Null or empty input maps to the root, PrimarySeparator. Otherwise the path is normalized
	/// with Separators[0] and prefixed with it. A trailing separator is put back when the original
	/// path (not the normalized text) ended with any separator. Example with '/': if NormalizeFull
	/// turns "a/b/" into "a/b", the result is "/a/b/". If the normalized text is empty, the result
	/// is just "/".
	/// </summary>
	internal string NormalizeDirectoryPath(string path)
	{
		if (path == null || path.Length == 0)
		{
			return this.Options.PrimarySeparator;
		}
		string text = PathNormalizer.NormalizeFull(this.Options, path, this.Options.Separators[0], true);
		if (text.Length > 0 && Array.IndexOf<char>(this.Options.Separators, path[path.Length - 1]) >= 0)
		{
			text += this.Options.Separators[0].ToString();
		}
		return this.Options.Separators[0].ToString() + text;
	}

	/// <summary>
	/// Wraps the whole set in one ArchiveOperationContext, giving a one-item list.
	/// </summary>
	private ItemList WrapSet(FileSet set)
	{
		return new ItemList(new ArchiveOperationContext(set));
	}

	/// <summary>
	/// Builds one context per path, all with the mode converted from paths.Mode and the flag set to
	/// true.
	/// </summary>
	private ItemList CreateEntriesFromPaths(ArchiveFileList paths, ArchiveOperation operation)
	{
		ItemList itemList = new ItemList();
		foreach (string text in paths)
		{
			itemList.Add(this.CreateEntry(text, ArgumentValidator2.ConvertFileMode(paths.Mode), operation, true));
		}
		return itemList;
	}

	private ItemList CreateEntryList(string path, ArchiveMode mode, ArchiveOperation operation, bool flag)
	{
		return new ItemList(this.CreateEntry(path, mode, operation, flag));
	}

	private ArchiveOperationContext CreateEntry(string path, ArchiveMode mode, ArchiveOperation operation, bool flag)
	{
		return new ArchiveOperationContext(this.Options, path, mode, operation, flag);
	}

	/// <summary>
	/// Copies until Read returns 0, in chunks of at most 49152 bytes. The buffer is allocated once
	/// and reused by later calls. bytesProcessed restarts at zero per call and counts bytes
	/// written. Cancellation is checked before every read, so a canceled copy throws between
	/// chunks, and target keeps what was already written. Example: a 100000-byte source read in
	/// full chunks gives 49152, 49152 and 1696 bytes, then 0.
	/// </summary>
	private void CopyStream(Stream source, Stream target, ZipProgressChangedEventArgs progress)
	{
		if (this.buffer == null)
		{
			this.buffer = new byte[49152];
		}
		this.bytesProcessed = 0L;
		for (;;)
		{
			this.ThrowIfCanceled();
			int count = source.Read(this.buffer, 0, this.buffer.Length);
			if (count <= 0)
			{
				return;
			}
			target.Write(this.buffer, 0, count);
			this.bytesProcessed += (long)count;
			if (progress != null)
			{
				this.ReportProgress(progress, (long)count);
			}
		}
	}

	/// <summary>
	/// Writes the full exception text at Error level under "Info". This happens only when
	/// encryptionSettings.Level compares at or below LogLevel.Error.
	/// </summary>
	internal void LogException(Exception exception)
	{
		if (this.encryptionSettings.Level <= LogLevel.Error)
		{
			this.encryptionSettings.Write(LogLevel.Error, "Info", exception.ToString());
		}
	}

	/// <summary>
	/// Log, LogFormat and LogBytes all write under "ZIP" and pass the level through without
	/// checking it here.
	/// </summary>
	internal void Log(LogLevel level, string message)
	{
		this.encryptionSettings.Write(level, "ZIP", message);
	}

	internal void LogFormat(LogLevel level, string format, params object[] args)
	{
		LogHelper.Write(this.encryptionSettings, level, "ZIP", format, args);
	}

	internal void LogBytes(LogLevel level, string message, byte[] data, int offset, int count)
	{
		this.encryptionSettings.Write(level, "ZIP", message, data, offset, count);
	}

	/// <summary>
	/// The strict form: a null path is rejected.
	/// </summary>
	private static void ValidatePath(string paramName, string path, ArchiveMode mode, char[] separators)
	{
		ZipArchive.ValidatePathAndMode(paramName, path, mode, separators, false);
	}

	private static void ValidatePathAndMode(string paramName, string path, ArchiveMode mode, char[] separators, bool allowNull)
	{
		if (path == null)
		{
			if (!allowNull)
			{
				throw new ArgumentNullException(paramName, "Path cannot be null.");
			}
		}
		else
		{
			if (path.Trim().Length == 0)
			{
				throw new ArgumentException("Path cannot be empty.", paramName);
			}
			if (WildcardMatcher.HasWildcardBeforeLastSegment(path, separators))
			{
				throw new ArgumentException("Illegal use of wildcards in path.", paramName);
			}
			// For these two modes, a path that HasWildcardInLastSegment flags is rejected as ambiguous, since the path
			// and the mode would conflict.
			if ((mode == ArchiveMode.frm || mode == ArchiveMode.frl) && WildcardMatcher.HasWildcardInLastSegment(path, separators))
			{
				throw new ArgumentException("Ambiguous usage of path and mode.", paramName);
			}
		}
		ArgumentGuard.ValidateArchiveMode(mode, "mode");
	}

	/// <summary>
	/// The archive file path must be non-null and not whitespace-only. The item path is then
	/// checked strictly.
	/// </summary>
	private static void ValidateArchivePath(string zipFilePath, string paramName, string path, ArchiveMode mode, char[] separators)
	{
		if (zipFilePath == null)
		{
			throw new ArgumentNullException("zipFilePath", "Path cannot be null.");
		}
		if (zipFilePath.Trim().Length == 0)
		{
			throw new ArgumentException("Path cannot be empty.", "zipFilePath");
		}
		ZipArchive.ValidatePath(paramName, path, mode, separators);
	}

	/// <summary>
	/// The Delete helpers only validate: each checks its own argument, then EnsureDeletable.
	/// </summary>
	private void DeleteFile(string archivePathOrMask, ArchiveMode mode, ArchiveAction action)
	{
		ZipArchive.ValidatePath("archivePathOrMask", archivePathOrMask, mode, this.Options.Separators);
		this.EnsureDeletable(action);
	}

	/// <summary>
	/// Null and empty collections are both rejected before the shared checks.
	/// </summary>
	private void DeleteFiles(ArchiveFileList pathCollection, ArchiveAction action)
	{
		if (pathCollection == null)
		{
			throw new ArgumentNullException("pathCollection", "Set cannot be null.");
		}
		if (pathCollection.Files.Count == 0)
		{
			throw new ArgumentException("Collection cannot be empty.", "pathCollection");
		}
		this.EnsureDeletable(action);
	}

	private void DeleteSet(FileSet set, ArchiveAction action)
	{
		if (set == null)
		{
			throw new ArgumentNullException("set", "Set cannot be null.");
		}
		this.EnsureDeletable(action);
	}

	/// <summary>
	/// Order matters for which error surfaces first: disposal, then the action value, then write
	/// access.
	/// </summary>
	private void EnsureDeletable(ArchiveAction action)
	{
		if (this.isDisposed)
		{
			throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
		}
		ArgumentValidator2.ValidateSeekMode(action, "action");
		if (!this.canWrite)
		{
			throw new InvalidOperationException("Cannot delete items because the ZIP archive is not open for writing.");
		}
	}

	/// <summary>
	/// The source path is checked against PathNormalizer.Separators, not the archive's
	/// Options.Separators.
	/// </summary>
	private void AddFile(string sourcePathOrMask, string archiveDirectoryPath, ArchiveMode mode, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		ZipArchive.ValidatePath("sourcePathOrMask", sourcePathOrMask, mode, PathNormalizer.Separators);
		this.EnsureAddable(archiveDirectoryPath, transferMethod, defaultActionOnExistingFiles);
	}

	private void AddFiles(ArchiveFileList pathCollection, string archiveDirectoryPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		if (pathCollection == null)
		{
			throw new ArgumentNullException("pathCollection", "Set cannot be null.");
		}
		if (pathCollection.Files.Count == 0)
		{
			throw new ArgumentException("Collection cannot be empty.", "pathCollection");
		}
		this.EnsureAddable(archiveDirectoryPath, transferMethod, defaultActionOnExistingFiles);
	}

	private void AddSet(FileSet set, string archiveDirectoryPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		if (set == null)
		{
			throw new ArgumentNullException("set", "Set cannot be null.");
		}
		this.EnsureAddable(archiveDirectoryPath, transferMethod, defaultActionOnExistingFiles);
	}

	/// <summary>
	/// A null archiveDirectoryPath passes. A whitespace-only one is rejected with a hint to use
	/// PrimarySeparator for the root. Characters in options.InvalidChars are rejected. Write access
	/// is checked last, after the enum arguments.
	/// </summary>
	private void EnsureAddable(string archiveDirectoryPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		if (this.isDisposed)
		{
			throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
		}
		if (archiveDirectoryPath != null)
		{
			if (archiveDirectoryPath.Trim().Length == 0)
			{
				throw new ArgumentException(StringFormatter.Format("Path cannot be empty (use '{0}' for the root directory).", new object[]
				{
					this.Options.PrimarySeparator
				}), "archiveDirectoryPath");
			}
			if (archiveDirectoryPath.IndexOfAny(this.options.InvalidChars) >= 0)
			{
				throw new ArgumentException("Illegal characters in path.", "archiveDirectoryPath");
			}
		}
		ArgumentGuard.ValidateTransferMethod(transferMethod, "transferMethod");
		ArgumentValidator2.ValidateItemKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");
		if (!this.canWrite)
		{
			throw new InvalidOperationException("Cannot add files because the ZIP archive is not open for writing.");
		}
	}

	private void ExtractFile(string archivePathOrMask, string targetDirectoryPath, ArchiveMode mode, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		ZipArchive.ValidatePath("archivePathOrMask", archivePathOrMask, mode, this.Options.Separators);
		this.EnsureExtractable(targetDirectoryPath, transferMethod, defaultActionOnExistingFiles);
	}

	private void ExtractFiles(ArchiveFileList pathCollection, string targetDirectoryPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		if (pathCollection == null)
		{
			throw new ArgumentNullException("pathCollection", "Set cannot be null.");
		}
		if (pathCollection.Files.Count == 0)
		{
			throw new ArgumentException("Collection cannot be empty.", "pathCollection");
		}
		this.EnsureExtractable(targetDirectoryPath, transferMethod, defaultActionOnExistingFiles);
	}

	private void ExtractSet(FileSet set, string targetDirectoryPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
	{
		if (set == null)
		{
			throw new ArgumentNullException("set", "Set cannot be null.");
		}
		this.EnsureExtractable(targetDirectoryPath, transferMethod, defaultActionOnExistingFiles);
	}

	/// <summary>
	/// Unlike the add and delete checks, this one does not test canWrite. The target directory must
	/// be non-null and not whitespace-only.
	/// </summary>
	private void EnsureExtractable(string targetDirectoryPath, TransferMethod transferMethod, ActionOnExistingFiles defaultActionOnExistingFiles)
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
		ArgumentGuard.ValidateTransferMethod(transferMethod, "transferMethod");
		ArgumentValidator2.ValidateItemKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");
	}

	/// <summary>
	/// Passes allowNull as true, so a null archivePathOrMask is accepted while the mode is still
	/// validated.
	/// </summary>
	private void RemoveFile(string archivePathOrMask, ArchiveMode mode, ItemTypeFilter types)
	{
		ZipArchive.ValidatePathAndMode("archivePathOrMask", archivePathOrMask, mode, this.Options.Separators, true);
		this.EnsureRemovable(types);
	}

	private void RemoveFiles(ArchiveFileList pathCollection, ItemTypeFilter types)
	{
		if (pathCollection == null)
		{
			throw new ArgumentNullException("pathCollection", "Set cannot be null.");
		}
		if (pathCollection.Files.Count == 0)
		{
			throw new ArgumentException("Collection cannot be empty.", "pathCollection");
		}
		this.EnsureRemovable(types);
	}

	private void RemoveSet(FileSet set, ItemTypeFilter types)
	{
		if (set == null)
		{
			throw new ArgumentNullException("set", "Set cannot be null.");
		}
		this.EnsureRemovable(types);
	}

	/// <summary>
	/// Only the type filter is checked; there is no disposal or write-access check here.
	/// </summary>
	private void EnsureRemovable(ItemTypeFilter types)
	{
		ArgumentValidator2.ValidateItemFlags(types, "types");
	}
}

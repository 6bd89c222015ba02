/*
 * Exposes the archive's settings (compression level and method, encryption, password, comment,
 * state) along with item lookup by path, saving, directory creation and deletion. Most public
 * operations follow one pattern. They validate the arguments and writability first, then claim the
 * archive with EnsureNotBusy or EnsureNotBusyWithMessage, then work on archiveContext. Once the
 * claim is taken, a finally block calls EndOperation, so the claim is released even when the work
 * throws. Internal Core variants take a lockArchive flag so that callers already holding the claim
 * can skip claiming again. The two deprecated completion events keep their handlers in fields that
 * are updated with lock-free compare-and-swap loops.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using Rebex;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>
{

	[Obsolete("This event has been deprecated. Use Task API instead.", false)]
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public event EventHandler<ZipSaveCompletedEventArgs> SaveCompleted
	{
		// Combines the new handler into the current list and publishes the result with
		// CompareExchange. If another thread replaced the field between the read and the swap,
		// CompareExchange returns that newer value, which differs from original. The loop then
		// retries on the newer list, so neither thread's change is lost.
		add
		{
			EventHandler<ZipSaveCompletedEventArgs> current = this.saveCompletedHandler;
			EventHandler<ZipSaveCompletedEventArgs> original;
			do
			{
				original = current;
				EventHandler<ZipSaveCompletedEventArgs> combined = (EventHandler<ZipSaveCompletedEventArgs>)Delegate.Combine(original, value);
				current = Interlocked.CompareExchange(ref this.saveCompletedHandler, combined, original);
			}
			while (!ReferenceEquals(current, original));
		}
		// Mirrors the add loop with Delegate.Remove. If the handler is not in the list, Remove
		// returns the list unchanged, and the swap still completes.
		remove
		{
			EventHandler<ZipSaveCompletedEventArgs> current = this.saveCompletedHandler;
			EventHandler<ZipSaveCompletedEventArgs> original;
			do
			{
				original = current;
				EventHandler<ZipSaveCompletedEventArgs> reduced = (EventHandler<ZipSaveCompletedEventArgs>)Delegate.Remove(original, value);
				current = Interlocked.CompareExchange(ref this.saveCompletedHandler, reduced, original);
			}
			while (!ReferenceEquals(current, original));
		}
	}

	[Obsolete("This event has been deprecated. Use Task API instead.", false)]
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public event EventHandler<ZipGetItemsCompletedEventArgs> GetItemsCompleted
	{
		// Uses the same compare-and-swap pattern as SaveCompleted, applied to
		// getItemsCompletedHandler.
		add
		{
			EventHandler<ZipGetItemsCompletedEventArgs> current = this.getItemsCompletedHandler;
			EventHandler<ZipGetItemsCompletedEventArgs> original;
			do
			{
				original = current;
				EventHandler<ZipGetItemsCompletedEventArgs> combined = (EventHandler<ZipGetItemsCompletedEventArgs>)Delegate.Combine(original, value);
				current = Interlocked.CompareExchange(ref this.getItemsCompletedHandler, combined, original);
			}
			while (!ReferenceEquals(current, original));
		}
		remove
		{
			EventHandler<ZipGetItemsCompletedEventArgs> current = this.getItemsCompletedHandler;
			EventHandler<ZipGetItemsCompletedEventArgs> original;
			do
			{
				original = current;
				EventHandler<ZipGetItemsCompletedEventArgs> reduced = (EventHandler<ZipGetItemsCompletedEventArgs>)Delegate.Remove(original, value);
				current = Interlocked.CompareExchange(ref this.getItemsCompletedHandler, reduced, original);
			}
			while (!ReferenceEquals(current, original));
		}
	}

	/// <summary>
	/// Backed by a static field, so the value is shared by every ZipArchive instance instead of
	/// belonging to one archive.
	/// </summary>
	public static ILogWriter DefaultLogWriter
	{
		get { return defaultLogWriter; }
		set { defaultLogWriter = value; }
	}

	/// <summary>
	/// Stored on encryptionSettings rather than in a field of this class, so reads and writes go
	/// through that settings object.
	/// </summary>
	public ILogWriter LogWriter
	{
		get { return this.encryptionSettings.LogWriter; }
		set { this.encryptionSettings.LogWriter = value; }
	}

	[Obsolete("This property has been deprecated and will be removed.", true)]
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public static bool LegacyMode
	{
		get { return isLoggingEnabled; }
		set { isLoggingEnabled = value; }
	}

	public ArchiveOptions Options
	{
		get { return this.options; }
	}

	public bool IsDisposed
	{
		get { return this.isDisposed; }
	}

	public bool IsWritable
	{
		get { return this.canWrite; }
	}

	public bool HasFileStream
	{
		get { return this.operationContext != null; }
	}

	public string FilePath
	{
		get { return this.archiveFilePath; }
	}

	/// <summary>
	/// Gets or sets the archive save mode.
	/// </summary>
	public ArchiveState CurrentState
	{
		get { return this.readState; }

		// Assigning the current value returns at once, before validation and without claiming the
		// archive. Once the archive is claimed, the finally block releases it whether the
		// assignment succeeds or throws.
		set
		{
			if (this.readState == value)
				return;

			ArgumentValidator2.ValidateOpenMode(value, "value");

			this.EnsureNotBusyWithMessage(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", new object[] { "SaveMode" }));

			try
			{
				// Only a switch into Streaming is guarded. Example: the state is not Streaming,
				// Items.Modified is true and Items.Saved is false, so setting Streaming throws.
				// Setting any other state skips this check.
				if ((this.readState != ArchiveState.Streaming) && (value == ArchiveState.Streaming) && this.archiveContext.Items.Modified && !this.archiveContext.Items.Saved)
					throw new InvalidOperationException("There are some unsaved changes within the ZIP archive. Please call the Save method first.");

				// Both readState and pendingState receive the new value, so they agree after every
				// successful assignment.
				this.readState = this.pendingState = value;
			}
			finally
			{
				this.EndOperation();
			}
		}
	}

	/// <summary>
	/// Gets or sets the archive compression level.
	/// </summary>
	public int CompressionLevel
	{
		get { return this.compressionFlags; }
		set
		{
			// The range is inclusive: 0 and 9 are accepted, while -1 or 10 throw before
			// compressionFlags changes.
			if (value < 0 || value > 9)
				throw ArgumentChecks.OutOfRange("value", value, "Invalid compression level. Possible values are 0-9.");
			this.compressionFlags = value;
		}
	}

	/// <summary>
	/// Gets or sets archive compression method.
	/// </summary>
	public CompressionMethod Method
	{
		get { return this.compressionMethod; }
		set
		{
			// The validator runs first; after it, only Stored, Deflate and Deflate64 are stored.
			// Any other value that passes the validator raises an UnsupportedFeature ZipException
			// and leaves compressionMethod as it was.
			ArgumentValidator2.ValidateCompressionMethod(value, "value");

			switch (value)
			{
				case CompressionMethod.Stored:
				case CompressionMethod.Deflate:
				case CompressionMethod.Deflate64:
					{
						this.compressionMethod = value;
						break;
					}
				default:
					{
						throw new ZipException("Compression method is not supported.", ArchiveProblemType.UnsupportedFeature);
					}
			}
		}
	}

	/// <summary>
	/// Gets or sets archive encryption algorithm.
	/// </summary>
	public EncryptionAlgorithm Encryption
	{
		get { return this.encryptionAlgorithm; }
		// Passes allowNone as true, so None is accepted here. Any rejected value throws before
		// encryptionAlgorithm is assigned.
		set { ValidateEncryption(value, "value", true); this.encryptionAlgorithm = value; }
	}

	/// <summary>
	/// Checks run in a fixed order: enum validation, then the FIPS refusal of Zip20, then the list
	/// of supported algorithms, and last the rejection of None. None is rejected only when
	/// allowNone is false.
	/// </summary>
	private static void ValidateEncryption(EncryptionAlgorithm algorithm, string paramName, bool allowNone)
	{
		ArgumentValidator2.ValidateEncryptionAlgorithm(algorithm, paramName);

		// Under FIPS mode Zip20 fails here with a CryptographicException, before the switch that
		// would otherwise accept it.
		if (ConfigWarnings.FipsMode && (algorithm == EncryptionAlgorithm.Zip20))
			throw new CryptographicException("Traditional PKWARE encryption is not available in FIPS mode.");

		switch (algorithm)
		{
			case EncryptionAlgorithm.None:
			case EncryptionAlgorithm.Aes128:
			case EncryptionAlgorithm.Aes192:
			case EncryptionAlgorithm.Aes256:
			case EncryptionAlgorithm.Zip20:
				break;
			default:
				throw new ZipException("Encryption algorithm is not supported.", ArchiveProblemType.UnsupportedFeature);
		}

		if (allowNone)
			return;

		if (algorithm == EncryptionAlgorithm.None)
			throw new ArgumentException("Encryption algorithm cannot be None.", paramName);
	}

	/// <summary>
	/// Gets or sets archive password.
	/// </summary>
	public string Password
	{
		get
		{
			return this.defaultPassword;
		}

		set
		{
			// A null password skips the encoding check, so assigning null clears both password
			// fields.
			if (value != null)
			{
				System.Text.Encoding encoding = this.options.Encoding;
				byte[] encoded = encoding.GetBytes(value);

				// Does a round trip: the password is encoded with options.Encoding and decoded
				// back. If the decoded text differs ordinally from the input, some character could
				// not be represented in that encoding, and the password is rejected before either
				// field changes.
				if (string.CompareOrdinal(encoding.GetString(encoded, 0, encoded.Length), value) != 0)
					throw new ZipException("Specified password cannot be encoded using the current charset. Use only English letters, numbers and ASCII special characters like !@#$%. Alternatively, you can set Options.PasswordEncoding to handle encoding issue, but other programs would probably not be able to decrypt the file.", ArchiveProblemType.PasswordInconsistence);
			}

			// defaultPassword and operationPassword are always set together.
			this.defaultPassword = this.operationPassword = value;
		}
	}

	/// <summary>
	/// Gets or sets a comment for the whole ZIP archive.
	/// </summary>
	public string Comment
	{
		get
		{
			// Uses syncRoot rather than the busy claim, so the comment can be read while another
			// operation is pending. After disposal it returns null without touching
			// archiveContext.
			lock (this.syncRoot)
			{
				return this.isDisposed ? null : this.archiveContext.Info.Comment;
			}
		}
		set
		{
			// Writability is checked before the archive is claimed, so a read-only archive throws
			// without needing EndOperation.
			if (!this.canWrite)
				throw new InvalidOperationException(StringFormatter.Format("Cannot set the {0} property because the ZIP archive is not open for writing.", new object[] { "Comment" }));

			this.EnsureNotBusyWithMessage(StringFormatter.Format("Cannot set the {0} property because another operation is pending.", new object[] { "Comment" }));

			try
			{
				this.archiveContext.Info.Comment = value;
			}
			finally
			{
				this.EndOperation();
			}
		}
	}

	public ZipItem this[string archivePath]
	{
		get { return this.GetItem(archivePath); }
	}

	public void MarkModified()
	{
		// Under syncRoot, this sets isBusy only when hasPendingChanges is already true. Otherwise
		// it changes nothing.
		lock (this.syncRoot)
		{
			if (this.hasPendingChanges)
			{
				this.isBusy = true;
			}
		}
	}

	public ZipItem GetItem(string archivePath)
		=> this.GetItemCore(archivePath, true);

	/// <summary>
	/// The argument checks run whatever lockArchive is. A whitespace-only path such as "  " counts
	/// as empty. When lockArchive is false, no claim is taken or released, so the caller must
	/// already hold one. The result comes straight from GetItemByPath and may be null.
	/// </summary>
	internal ZipItem GetItemCore(string archivePath, bool lockArchive)
	{
		if (archivePath == null)
			throw new ArgumentNullException("archivePath", "Path cannot be null.");

		if (archivePath.Trim().Length == 0)
			throw new ArgumentException("Path cannot be empty.", "archivePath");

		if (lockArchive)
		{
			this.EnsureNotBusy();
		}
		try
		{
			return this.archiveContext.Items.GetItemByPath(archivePath);
		}
		finally
		{
			if (lockArchive)
			{
				this.EndOperation();
			}
		}
	}

	public void Save()
		=> this.SaveInternal(ArchiveOperation.Save, ArchiveAction.Auto, true);

	[Annotation(Enabled = true)]
	public void Save(ArchiveAction action)
		=> this.SaveInternal(ArchiveOperation.Save, action, true);

	/// <summary>
	/// Checks run in a fixed order: disposal, then action validity, then writability. A disposed
	/// archive therefore reports ObjectDisposedException even when the action is also invalid.
	/// </summary>
	private void ValidateSaveAction(ArchiveAction action)
	{
		if (this.isDisposed)
		{
			throw new ObjectDisposedException("ZipArchive", "ZipArchive object was already disposed.");
		}
		ArgumentValidator2.ValidateSeekMode(action, "action");
		if (this.canWrite == false)
		{
			throw new InvalidOperationException("Cannot save the ZIP archive because it is not open for writing.");
		}
	}

	[Annotation(Enabled = true)]
	private bool SaveInternal(ArchiveOperation operation, ArchiveAction action, bool lockArchive)
	{
		this.ValidateSaveAction(action);
		return this.SaveCore(operation, action, lockArchive);
	}

	/// <summary>
	/// For a new archive, only Rewrite rebuilds it; any other action returns false and writes
	/// nothing. For an existing archive, Rewrite applies a deferred update and any other action
	/// calls archiveContext.Save; both paths return true.
	/// </summary>
	private bool SaveCore(ArchiveOperation operation, ArchiveAction action, bool lockArchive)
	{
		if (lockArchive)
		{
			this.EnsureNotBusy();
		}
		try
		{
			// None is promoted to Rewrite when the context is Modified. Example: on a new,
			// modified archive, None becomes Rewrite, so the archive is rebuilt instead of
			// returning false. Auto is never promoted here.
			if (action == ArchiveAction.None && this.archiveContext.State == ItemState.Modified)
				action = ArchiveAction.Rewrite;

			if (this.IsNewArchive)
			{
				if (action != ArchiveAction.Rewrite)
				{
					return false;
				}
				this.archiveContext.ApplyOperation(operation, ZipUpdateKind.Rebuild);
			}
			else
			{
				if (action == ArchiveAction.Rewrite)
					this.archiveContext.ApplyOperation(operation, ZipUpdateKind.Deferred);
				else
					this.archiveContext.Save();
			}

			return true;
		}
		finally
		{
			if (lockArchive)
			{
				this.EndOperation();
			}
		}
	}

	/// <summary>
	/// Returns false both when nothing exists at the path and when the item there is a directory.
	/// </summary>
	public bool FileExists(string archiveFilePath)
	{
		if (archiveFilePath == null)
			throw new ArgumentNullException("archiveFilePath", "Path cannot be null.");

		if (archiveFilePath.Trim().Length == 0)
			throw new ArgumentException("Path cannot be empty.", "archiveFilePath");

		this.EnsureNotBusy();
		try
		{
			ZipItem item = this.archiveContext.Items.GetItemByPath(archiveFilePath);
			return item != null && item.IsFile;
		}
		finally
		{
			this.EndOperation();
		}
	}

	/// <summary>
	/// Mirrors FileExists: the result is true only when an item exists at the path and that item is
	/// a directory.
	/// </summary>
	public bool DirectoryExists(string archiveDirectoryPath)
	{
		if (archiveDirectoryPath == null)
			throw new ArgumentNullException("archiveDirectoryPath", "Path cannot be null.");

		if (archiveDirectoryPath.Trim().Length == 0)
			throw new ArgumentException("Path cannot be empty.", "archiveDirectoryPath");

		this.EnsureNotBusy();
		try
		{
			ZipItem item = this.archiveContext.Items.GetItemByPath(archiveDirectoryPath);
			return item != null && item.IsDirectory;
		}
		finally
		{
			this.EndOperation();
		}
	}

	public ZipItem CreateDirectory(string archiveDirectoryPath)
	{
		if (archiveDirectoryPath == null)
			throw new ArgumentNullException("archiveDirectoryPath", "Path cannot be null.");

		if (archiveDirectoryPath.Trim().Length == 0)
			throw new ArgumentException("Path cannot be empty.", "archiveDirectoryPath");

		// Invalid characters are rejected before the writability check and before the archive is
		// claimed.
		if (archiveDirectoryPath.IndexOfAny(this.options.InvalidChars) >= 0)
			throw new ArgumentException("Illegal characters in path.", "archiveDirectoryPath");

		if (!this.canWrite)
			throw new InvalidOperationException("Cannot create directory because the ZIP archive is not open for writing.");

		this.EnsureNotBusy();
		try
		{
			// A new archive records the directory as a deferred change, so nothing is written to
			// the stream yet.
			if (this.IsNewArchive)
				return this.CreateDirectoryCore(archiveDirectoryPath, null, ZipUpdateKind.Deferred);

			ZipItem item = this.CreateDirectoryCore(archiveDirectoryPath, null, ZipUpdateKind.Append);
			// After the append, the stream's length is set to the archive length that the context
			// now records, so the stream ends exactly where the updated archive ends.
			this.archiveStream.SetLength(this.archiveContext.Info.ArchiveLength);
			return item;
		}
		finally
		{
			this.EndOperation();
		}
	}

	/// <summary>
	/// Does not claim the archive itself; callers take the claim or already hold it. Any existing
	/// item at the path makes creation fail, with separate messages for the root, a directory and a
	/// file. The unixPermissions value, which may be null, goes into the new item's ItemTimestamps.
	/// </summary>
	internal ZipItem CreateDirectoryCore(string archivePath, string unixPermissions, ZipUpdateKind updateKind)
	{
		ZipItem existing = this.archiveContext.Items.GetItemByPath(archivePath);

		if (existing != null)
		{
			if (existing.IsRootDirectory)
				throw new ZipException("Cannot create directory because specified path refers to the root directory.", ArchiveProblemType.InvalidPath);

			if (existing.IsDirectory)
				throw new ZipException(StringFormatter.Format("Directory with the same name already exists within the ZIP archive ('{0}').", new object[] { existing.Path }), ArchiveProblemType.InvalidPath);
			else
				throw new ZipException(StringFormatter.Format("File with the same name already exists within the ZIP archive ('{0}').", new object[] { existing.Path }), ArchiveProblemType.InvalidPath);
		}

		this.LogFormat(LogLevel.Debug, "Creating new directory in ZIP archive '{0}'.", new object[] { archivePath });
		return this.archiveContext.AddItem(archivePath, new ItemTimestamps(unixPermissions, false), updateKind);
	}

	public ArchiveOperationResult Delete18(string archiveFilePath)
		=> this.Delete17(archiveFilePath, ArchiveAction.Auto);

	[Annotation(Enabled = true)]
	public ArchiveOperationResult Delete17(string archiveFilePath, ArchiveAction action)
	{
		this.DeleteFile(archiveFilePath, ArchiveMode.Shallow, action);
		return this.DeleteCore(archiveFilePath, action);
	}

	/// <summary>
	/// Normalizes the path and then requires an existing item that is a file. A fresh
	/// operationResult is created for each call. The FileChecking progress step is raised before
	/// removal, and the field is returned after RemoveItemChecked has run.
	/// </summary>
	private ArchiveOperationResult DeleteCore(string archiveFilePath, ArchiveAction action)
	{
		this.EnsureNotBusy();
		try
		{
			archiveFilePath = this.NormalizeDirectoryPath(archiveFilePath);

			ZipItem item = this.archiveContext.Items.GetItemByPath(archiveFilePath);
			if (item == null)
				throw new ZipException(StringFormatter.Format("Could not find a part of the archive path ('{0}').", new object[] { archiveFilePath }), ArchiveProblemType.ItemNotFound, archiveFilePath, null);

			// The directory check comes first, so a directory gets its own message. An item that
			// is neither a directory nor a file falls through to the next check.
			if (item.IsDirectory)
				throw new InvalidOperationException(StringFormatter.Format("Cannot delete file because it is a directory ('{0}').", new object[] { archiveFilePath }));

			if (!item.IsFile)
				throw new InvalidOperationException(StringFormatter.Format("Cannot delete file because it is not a file ('{0}').", new object[] { archiveFilePath }));

			this.operationResult = new ArchiveOperationResult();
			this.RaiseProgress(ArchiveOperation.Delete, ArchiveOperationStep.FileChecking, archiveFilePath, null, -1L, null, 0L);
			this.RemoveItemChecked(item, archiveFilePath, action);
			return this.operationResult;
		}
		finally
		{
			this.EndOperation();
		}
	}

	/// <summary>
	/// The mask-based overloads fill in the defaults: Shallow for the mode and Auto for the action.
	/// They route through Delete14, which passes false to DeleteFromPath.
	/// </summary>
	public ArchiveOperationResult Delete2(string archiveFileMask)
		=> this.Delete14(archiveFileMask, ArchiveMode.Shallow, ArchiveAction.Auto);

	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, Rebex.IO.TraversalMode) method instead.", true)]
	public ArchiveOperationResult Delete(string archiveFileMask, LegacyTraversalMode mode)
		=> this.Delete15(archiveFileMask, mode, ArchiveAction.Auto);

	public ArchiveOperationResult Delete16(string archiveFileMask, ArchiveMode mode)
		=> this.Delete14(archiveFileMask, mode, ArchiveAction.Auto);

	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	public ArchiveOperationResult Delete2(string archiveFileMask, ArchiveAction action)
		=> this.Delete14(archiveFileMask, ArchiveMode.Shallow, action);

	/// <summary>
	/// Converts the legacy traversal mode with ConvertFileMode and passes true to DeleteFromPath,
	/// whereas Delete14 passes false.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	[Annotation(Enabled = true)]
	public ArchiveOperationResult Delete15(string archiveFileMask, LegacyTraversalMode mode, ArchiveAction action)
		=> this.DeleteFromPath(archiveFileMask, ArgumentValidator2.ConvertFileMode(mode), action, true);

	[Annotation(Enabled = true)]
	public ArchiveOperationResult Delete14(string archiveFileMask, ArchiveMode mode, ArchiveAction action)
		=> this.DeleteFromPath(archiveFileMask, mode, action, false);
}

using Rebex;
using Rebex.IO;
using Rebex.IO.Compression;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime;

/// <summary>
/// <para>The <see cref="ZipArchive"/> class represents a ZIP archive stored in a file or on a stream.</para>
/// </summary>
/// <threadsafety static="true" instance="true"/>
internal partial class ZipArchive : System.IDisposable, System.Collections.Generic.IEnumerable<Rebex.IO.Compression.ZipItem>, System.Collections.IEnumerable
{

	#region Constructors and destructor

	/// <summary>
	/// <para>Opens or creates a zip archive within the specified file with read/write access.</para>
	/// </summary>
	/// <param name="zipFilePath">The path to ZIP file.</param>
	public ZipArchive(string zipFilePath) : this(zipFilePath, ArchiveOpenMode.OpenOrCreate, AccessMode2.ReadWrite) { 
		
	}

	/// <summary>
	/// <para>Creates a zip archive within file with specified <paramref name="openMode"/> and read/write access.</para>
	/// </summary>
	/// <param name="zipFilePath">The path to ZIP file.</param>
	/// <param name="openMode">Specifies whether to create a new file or open an existing file.</param>
	/// <exception cref="ArgumentNullException"><paramref name="zipFilePath"/> is <c>null</c> reference.</exception>
	/// <exception cref="IOException">I/O operation on file failed. The <see cref="Exception.Message"/> property contains more information.</exception>
	/// <exception cref="UnauthorizedAccessException">File access permission is not granted. The <see cref="Exception.Message"/> property contains more information.</exception>
	/// <exception cref="ArgumentException"><paramref name="zipFilePath"/> is an empty string ("") or contains only whitespace.</exception>
	public ZipArchive(string zipFilePath, ArchiveOpenMode openMode): this(zipFilePath, openMode, AccessMode2.ReadWrite) {
	}

	/// <summary>
	/// <para>Creates a zip archive within file with specified <paramref name="openMode"/> and <paramref name="accessMode"/>.</para>
	/// </summary>
	/// <param name="zipFilePath">The path to ZIP file.</param>
	/// <param name="openMode">Specifies whether to create a new file or open an existing file.</param>
	/// <param name="accessMode">Specifies what the caller is able to do with the .zip file (reading, updating or both).</param>
	/// <exception cref="ArgumentNullException"><paramref name="zipFilePath"/> is <c>null</c> reference.</exception>
	/// <exception cref="IOException">I/O operation on file failed. The <see cref="Exception.Message"/> property contains more information.</exception>
	/// <exception cref="UnauthorizedAccessException">File access permission is not granted. The <see cref="Exception.Message"/> property contains more information.</exception>
	/// <exception cref="ArgumentException"><paramref name="zipFilePath"/> is an empty string ("") or contains only whitespace.
	/// -or-
	/// <paramref name="accessMode"/> is read-only, which cannot be used for creating new ZIP file.</exception>
	public ZipArchive(string zipFilePath, ArchiveOpenMode openMode, AccessMode2 accessMode) : this(zipFilePath, openMode, accessMode, ArchiveOptions.DefaultFlags()) { }

	/// <summary>
	/// <para>Creates a zip archive within file with specified <paramref name="openMode"/> and <paramref name="accessMode"/>, using the specified creation options.</para>
	/// </summary>
	/// <param name="zipFilePath">The path to ZIP file.</param>
	/// <param name="openMode">Specifies whether to create a new file or open an existing file.</param>
	/// <param name="accessMode">Specifies what the caller is able to do with ZIP file (reading, updating or both).</param>
	/// <param name="creationOptions">The options used to initialize this instance.</param>
	/// <exception cref="ArgumentNullException"><paramref name="zipFilePath"/> is <c>null</c> reference.</exception>
	/// <exception cref="IOException">I/O operation on file failed. The <see cref="Exception.Message"/> property contains more information.</exception>
	/// <exception cref="UnauthorizedAccessException">File access permission is not granted. The <see cref="Exception.Message"/> property contains more information.</exception>
	/// <exception cref="ArgumentException"><paramref name="zipFilePath"/> is an empty string ("") or contains only whitespace.
	/// -or-
	/// <paramref name="accessMode"/> is read-only, which cannot be used for creating new ZIP file.</exception>
	private ZipArchive(string zipFilePath, ArchiveOpenMode openMode, AccessMode2 accessMode, IArchiveOptions creationOptions) {
	// Arguments are checked in order: null path, blank path, modes, then the read-only/create
	// conflict. The path is normalized only after all checks pass.
	ArgumentValidator.Enter();
	//
	if (zipFilePath == null) throw new System.ArgumentNullException("zipFilePath", "Path cannot be null.");
	if (zipFilePath.Trim().Length == 0) throw new System.ArgumentException("Path cannot be empty.", "zipFilePath");
	ArgumentValidator2.ValidateFlushMode(openMode, "openMode");
	ArgumentValidator2.ValidateBufferMode(accessMode, "accessMode");
	// A read-only handle cannot create, replace or truncate a file. Read access is therefore
	// rejected up front for every open mode that yields an empty, new archive.
	if (accessMode == AccessMode2.Read) {
		if (openMode == ArchiveOpenMode.Create || openMode == ArchiveOpenMode.CreateNew || openMode == ArchiveOpenMode.Truncate)
			throw new System.ArgumentException("Unable to create ZIP archive within read-only file (specify ReadWrite access permission instead).");
	}
	zipFilePath = ArgumentFormatter.GetFullPath(zipFilePath);
	//
	this.accessMode = accessMode;
	archiveFilePath = zipFilePath;
	System.IO.FileAccess fileAccess;
	switch (accessMode) {
	case AccessMode2.ReadWrite: fileAccess = System.IO.FileAccess.ReadWrite; break;
	case AccessMode2.Read: fileAccess = System.IO.FileAccess.Read; break;
	// Restricted still opens the file for read/write. Writing is refused later by EnsureWritable,
	// which keeps the write-capable handle from changing how the file is opened.
	case AccessMode2.Restricted: fileAccess = System.IO.FileAccess.ReadWrite; break;
	default: throw new Rebex.IO.Compression.ZipException("Invalid ArchiveAccessMode value.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
	}
	//
	System.IO.Stream src;
	bool isNew;
	switch (openMode) {
	case ArchiveOpenMode.OpenOrCreate:
		src = OpenFileStream(zipFilePath, System.IO.FileMode.OpenOrCreate, fileAccess);
		// For OpenOrCreate and Open, an existing zero-length file counts as a new archive. It is
		// initialized as empty and not parsed as a ZIP.
		isNew = (GetStreamLength(src, true) == 0);
		break;
	case ArchiveOpenMode.Open:
		src = OpenFileStream(zipFilePath, System.IO.FileMode.Open, fileAccess);
		isNew = (GetStreamLength(src, true) == 0);
		break;
	case ArchiveOpenMode.Create:
		src = OpenFileStream(zipFilePath, System.IO.FileMode.Create, fileAccess);
		// Create, CreateNew and Truncate always start from an empty file, so the length does not
		// need to be checked.
		isNew = true;
		break;
	case ArchiveOpenMode.CreateNew:
		src = OpenFileStream(zipFilePath, System.IO.FileMode.CreateNew, fileAccess);
		isNew = true;
		break;
	case ArchiveOpenMode.Truncate:
		src = OpenFileStream(zipFilePath, System.IO.FileMode.Truncate, fileAccess);
		isNew = true;
		break;
	default:
		throw new Rebex.IO.Compression.ZipException("Invalid ArchiveOpenMode value.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
	}
	//
	instanceId = System.Threading.Interlocked.Increment(ref instanceCounter);
	InitializeArchive(src, isNew, CloseMode.Close, creationOptions);
	}
	//
	private System.IO.Stream OpenFileStream(string path, System.IO.FileMode fileMode, System.IO.FileAccess fileAccess) {
	// Only an existing file opened with ReadWrite access can fall back to read-only. Read,
	// Restricted, and the create or truncate modes go straight to the requested access, so a
	// failure there surfaces unchanged.
	if (accessMode != AccessMode2.ReadWrite ||
		fileMode == System.IO.FileMode.Create ||
		fileMode == System.IO.FileMode.CreateNew ||
		fileMode == System.IO.FileMode.Truncate) {
		//
		// not opening an existing file for read/write access
		//
		return CreateFileStream(path, fileMode, fileAccess, System.IO.FileShare.Read);
	}
	//
	if (fileAccess == System.IO.FileAccess.ReadWrite) {
		Rebex.IO.LocalItem item = new Rebex.IO.LocalItem(path);
		bool exists;

		if (item.Exists) exists = true; else exists = false;
		// A file with the read-only attribute set is opened for reading only, without first trying
		// write access. This saves an UnauthorizedAccessException on a path where that failure is
		// certain.
		if (exists && (item.Attributes & FileAttributes.ReadOnly) != 0)
		{
			fileAccess = System.IO.FileAccess.Read;
		}
	}

	if (fileAccess == System.IO.FileAccess.Read)
		return CreateFileStream(path, fileMode, fileAccess, System.IO.FileShare.Read);
	try {
		return CreateFileStream(path, fileMode, fileAccess, System.IO.FileShare.Read);
	} catch (System.UnauthorizedAccessException) {
		// If the OS refuses write access (ACLs, sharing, or media), the file is reopened read-only
		// instead of failing. The instance's accessMode stays ReadWrite, so writes are rejected
		// later and not at open time.
		return CreateFileStream(path, fileMode, System.IO.FileAccess.Read, System.IO.FileShare.Read);
	}}
	private System.IO.Stream CreateFileStream(string path, System.IO.FileMode fileMode, System.IO.FileAccess fileAccess, System.IO.FileShare fileShare) {
	return ArgumentFormatter.OpenFile(path, fileMode, fileAccess, fileShare);
	}
	/// <summary>
	/// Returns -1 when the length cannot be determined. The callers compare the result with 0, so
	/// an unknown length is treated as an existing archive, not a new one.
	/// </summary>
	private long GetStreamLength(System.IO.Stream stream, bool totalLength) {
	if (stream.CanSeek) {
		// When totalLength is false, the result is the bytes remaining from the current position.
		// For example, a length of 1000 at position 400 gives 600.
		if (totalLength) return stream.Length;
		else return (stream.Length - stream.Position);
	}
	//
	System.IO.FileStream fileStream = stream as System.IO.FileStream;
	if (fileStream != null)
	{
		// A non-seekable FileStream may still report Length. If that throws, the same -1 "unknown"
		// result is used.
		try {return fileStream.Length;} catch {return -1;}
	}
	else return -1;
	}
	/// <summary>
	/// <para>Opens a zip archive located on <paramref name="zipStream"/> stream.</para>
	/// </summary>
	/// <param name="zipStream">The stream on which the .zip archive is located.</param>
	/// <exception cref="ArgumentNullException"><paramref name="zipStream"/> is <c>null</c> reference.</exception>
	/// <exception cref="ArgumentException"><paramref name="zipStream"/> is not readable or seekable.</exception>
	public ZipArchive(System.IO.Stream zipStream) : this(zipStream, CloseMode.Close) {
	}

	/// <summary>
	/// <para>Opens a zip archive located on <paramref name="zipStream"/> stream.</para>
	/// </summary>
	/// <param name="zipStream">The stream on which the .zip file is located.</param>
	/// <param name="closeMode">Defines if the stream is closed with the <see cref="ZipArchive"/> object or left open.</param>
	/// <exception cref="ArgumentNullException"><paramref name="zipStream"/> is <c>null</c> reference.</exception>
	/// <exception cref="ArgumentException"><paramref name="zipStream"/> is not readable or seekable.</exception>
	public ZipArchive(System.IO.Stream zipStream, CloseMode closeMode) : this(zipStream, closeMode, ArchiveOptions.DefaultFlags()) {
	}
	
	/// <summary>
	/// <para>Opens a zip archive located on <paramref name="zipStream"/> stream.</para>
	/// </summary>
	/// <param name="zipStream">The stream on which the .zip file is located.</param>
	/// <param name="closeMode">Defines if the stream is closed with the <see cref="ZipArchive"/> object or left open.</param>
	/// <param name="creationOptions">The options used to initialize this instance.</param>
	/// <exception cref="ArgumentNullException"><paramref name="zipStream"/> is <c>null</c> reference.</exception>
	/// <exception cref="ArgumentException"><paramref name="zipStream"/> is not readable or seekable.</exception>
	private ZipArchive(System.IO.Stream zipStream, CloseMode closeMode, IArchiveOptions creationOptions) {
	ArgumentValidator.Enter();
	//
	if (zipStream == null) throw new System.ArgumentNullException("zipStream", "Stream cannot be null.");
	// The archive is read and rewritten by seeking, so forward-only or write-only streams are
	// refused before any state is set up.
	if (zipStream.CanSeek == false) throw new System.ArgumentException("Only seekable streams are supported.", "zipStream");
	if (zipStream.CanRead == false) throw new System.ArgumentException("Only readable streams are supported.", "zipStream");
	ArgumentValidator2.ValidateTextMode(closeMode, "closeMode");
	//
	archiveFilePath = ArgumentFormatter.GetStreamPath(zipStream);
	instanceId = System.Threading.Interlocked.Increment(ref instanceCounter);
	// A zero-length stream is treated as a new, empty archive. A stream of unknown length (-1) is
	// opened as an existing archive.
	InitializeArchive(zipStream, GetStreamLength(zipStream, true) == 0, closeMode, creationOptions);
	}
	/// <summary>
	/// <para>Internal method that executes all initialization stuff common for all constructors.</para>
	/// </summary>
	private void InitializeArchive(System.IO.Stream stream, bool isNew, CloseMode closeMode, IArchiveOptions creationOptions) {
	encryptionAlgorithm = EncryptionAlgorithm.Aes256;
	compressionFlags = 6;
	compressionMethod = CompressionMethod.Deflate;
	//
	syncRoot = new object();
	//
	encryptionSettings = new EncryptionSettings(GetType(), instanceId, DefaultLogWriter);
	// The LeaveOpen flag is passed here, so the caller-owned stream survives Dispose and also
	// survives the cleanup in the catch block below.
	archiveStream = new LittleEndianStream(stream, closeMode == CloseMode.LeaveOpen);
	canWrite = stream.CanWrite;
	options = ArchiveOptions.Create(creationOptions);
	//
	bool done = false;
	try {
		// A licensing failure is logged and rethrown as ZipException, so callers see one exception
		// type for archive setup errors.
		try { LicenseChecker.Verify(ZipInfo.Create()); }
		catch (LicenseException ex) { Log(LogLevel.Error, ex.Message); throw new ZipException(ex.Message); }
		LogWriterBase.LogStart(LogWriter, ZipInfo.Create(), GetType(), instanceId);
		LogFormat(LogLevel.Info, "{0} ZIP archive using {1}.", new object[] { isNew ? "Creating new" : "Opening",
			archiveFilePath == null ? StringFormatter.Format("stream '{0}'", new object[] { stream.GetType() }) : StringFormatter.Format("file '{0}'", new object[] { archiveFilePath }) });
		//
		done = true;
		archiveContext = new ZipArchive2(this, isNew);
	} catch (System.Exception ex2) {
	// On any failure, the stream wrapper is closed before rethrowing, so a half-built instance
	// does not keep the file handle open.
	archiveStream.Close();
	if (done) LogException(ex2);
	throw;
	}}
	#endregion

	#region Variables and properties
	/// <summary>
	/// <para>Type name of the archive.</para>
	/// </summary>
	internal const string ArchiveTypeName = "ZipArchive";
	private static int instanceCounter = 0;
	private readonly int instanceId; // always unique for every ZipArchive instance
	private readonly string archiveFilePath; // file name
	// -------------------------
	// global stuff:
	private ArchiveState readState;
	private ArchiveState pendingState;
	private ArchiveOptions options;
	private AccessMode2 accessMode; // controls access to this ZIP archive
	private bool canWrite;
	private int compressionFlags;
	// -------------------------
	// new entry defaults:
	private Rebex.IO.Compression.CompressionMethod compressionMethod;
	private Rebex.IO.Compression.EncryptionAlgorithm encryptionAlgorithm;
	private string defaultPassword;
	// -------------------------
	private ZipEntry fileHeader;
	// -------------------------
	// r/w access to global stuff:
	private object syncRoot;
	// -------------------------
	// other global stuff:
	private bool isDisposed;
	private bool hasPendingChanges;
	private bool hasOpenStream;
	// -------------------------
	// all-operations-common stuff:
	private volatile bool isBusy;
	private OperationContext operationContext;
	private AsyncOperation pendingOperation;
	private LittleEndianStream archiveStream;
	private ZipArchive2 archiveContext;
	private byte[] buffer;
	private EncryptionSettings encryptionSettings;
	private Rebex.IO.Compression.ArchiveOperationResult operationResult;
	private long bytesProcessed;
	private string operationPassword;
	// -------------------------
	// event stuff:

	/// <summary>
	/// <para>Occurs when a problem is detected in the archive.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipProblemDetectedEventArgs> problemDetectedHandler;

	/// <summary>
	/// <para>Occurs when the progress of an operation changes.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipProgressChangedEventArgs> progressChangedHandler;

	/// <summary>
	/// <para>Occurs when the archive is being shrunk.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipShrinkProgressEventArgs> shrinkProgressHandler;

	/// <summary>
	/// <para>Occurs when password is needed, but not specified.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipPasswordRequiredEventArgs> passwordRequiredHandler;

	/// <summary>
	/// <para>Occurs after one or more items have been added.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipAddCompletedEventArgs> addCompletedHandler;

	/// <summary>
	/// <para>Occurs after one or more items have been extracted.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipExtractCompletedEventArgs> extractCompletedHandler;

	/// <summary>
	/// <para>Occurs after an items has been moved.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipMoveCompletedEventArgs> moveCompletedHandler;

	/// <summary>
	/// <para>Occurs after one or more items have been deleted.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipDeleteCompletedEventArgs> deleteCompletedHandler;

	/// <summary>
	/// <para>Occurs after an asynchronous save has finished.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipSaveCompletedEventArgs> saveCompletedHandler;

	/// <summary>
	/// <para>Occurs after an asynchronous item listing has finished.</para>
	/// </summary>
	private System.EventHandler<Rebex.IO.Compression.ZipGetItemsCompletedEventArgs> getItemsCompletedHandler;

	// logging stuff:
	private static Rebex.ILogWriter defaultLogWriter;
	private static bool isLoggingEnabled = false;

	/// <summary>
	/// <para>Gets the ZIP file header, or <b>null reference</b> if there is none.</para>
	/// </summary>
	internal ZipEntry Header => fileHeader;

	/// <summary>
	/// <para>Gets the value indicating whether this ZIP file has a header.</para>
	/// </summary>
	internal bool HasHeader => (fileHeader != null);

	/// <summary>
	/// <para>Gets the stream on which the archive is located.</para>
	/// </summary>
	internal LittleEndianStream EntryStream => archiveStream;

	/// <summary>
	/// <para>Gets the number of processed bytes.</para>
	/// </summary>
	internal long StreamPosition => bytesProcessed;

	internal void EnsureWritable() {
		//
		if (accessMode == AccessMode2.Restricted) throw new ZipException("ZIP file cannot be opened for writing because it contains some non-zip data.", ArchiveProblemType.CannotOpenArchiveForWriting);
		canWrite = true;
	}

	/// <summary>
	/// <para>Gets the value indicating whether this archive is newly created.</para>
	/// </summary>
	internal bool IsNewArchive => (pendingState == ArchiveState.New);
	#endregion

	#region Methods
	/// <summary>
	/// <para>Invokes the action directly or through the operation context.</para>
	/// </summary>
	internal void RunOnContext<T>(System.Action<T> action, T argument) {
		OperationContext context = operationContext;
		// With no pending operation, or when options.ClosesStream is set, the action runs
		// synchronously on the calling thread.
		if (context == null || options.ClosesStream) { action(argument); return; }
		operationContext.Send(action, argument);
	}
	/// <summary>
	/// <para>Invokes the action directly or asynchronously through the operation context.</para>
	/// </summary>
	internal void RunOnContextAsync<T>(System.Action<T> action, T argument) {
		OperationContext context = operationContext;
		if (context == null || options.ClosesStream) { action(argument); return; }
		operationContext.Post(action, argument);
	}
	/// <summary>
	/// <para>Gets the value indicating whether a problem-detected handler is attached.</para>
	/// </summary>
	internal bool HasProblemDetectedHandler => (problemDetectedHandler != null);

	/// <summary>
	/// <para>Gets the value indicating whether a progress-changed handler is attached.</para>
	/// </summary>
	internal bool HasProgressChangedHandler => (progressChangedHandler != null);

	/// <summary>
	/// <para>Gets the value indicating whether a shrink-progress handler is attached.</para>
	/// </summary>
	internal bool HasShrinkProgressHandler => (shrinkProgressHandler != null);

	/// <summary>
	/// <para>Gets the value indicating whether a password-required handler is attached.</para>
	/// </summary>
	internal bool HasPasswordListeners => (passwordRequiredHandler != null);

	/// <summary>
	/// <para>Raises the problem-detected event.</para>
	/// </summary>
	internal void OnProblemDetected(Rebex.IO.Compression.ZipProblemDetectedEventArgs e) {
		// The handler is copied to a local first, so a handler removed on another thread between
		// the null check and the call cannot cause a NullReferenceException.
		System.EventHandler<Rebex.IO.Compression.ZipProblemDetectedEventArgs> handler = problemDetectedHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the progress-changed event.</para>
	/// </summary>
	internal void OnProgressChanged(Rebex.IO.Compression.ZipProgressChangedEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipProgressChangedEventArgs> handler = progressChangedHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the shrink-progress event.</para>
	/// </summary>
	internal void OnShrinkProgress(Rebex.IO.Compression.ZipShrinkProgressEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipShrinkProgressEventArgs> handler = shrinkProgressHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the password-required event.</para>
	/// </summary>
	private void OnPasswordRequired(Rebex.IO.Compression.ZipPasswordRequiredEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipPasswordRequiredEventArgs> handler = passwordRequiredHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the add-completed event.</para>
	/// </summary>
	private void OnAddCompleted(Rebex.IO.Compression.ZipAddCompletedEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipAddCompletedEventArgs> handler = addCompletedHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the extract-completed event.</para>
	/// </summary>
	private void OnExtractCompleted(Rebex.IO.Compression.ZipExtractCompletedEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipExtractCompletedEventArgs> handler = extractCompletedHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the move-completed event.</para>
	/// </summary>
	private void OnMoveCompleted(Rebex.IO.Compression.ZipMoveCompletedEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipMoveCompletedEventArgs> handler = moveCompletedHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the delete-completed event.</para>
	/// </summary>
	private void OnDeleteCompleted(Rebex.IO.Compression.ZipDeleteCompletedEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipDeleteCompletedEventArgs> handler = deleteCompletedHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the save-completed event.</para>
	/// </summary>
	private void OnSaveCompleted(Rebex.IO.Compression.ZipSaveCompletedEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipSaveCompletedEventArgs> handler = saveCompletedHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// <para>Raises the get-items-completed event.</para>
	/// </summary>
	private void OnGetItemsCompleted(Rebex.IO.Compression.ZipGetItemsCompletedEventArgs e) {
		System.EventHandler<Rebex.IO.Compression.ZipGetItemsCompletedEventArgs> handler = getItemsCompletedHandler;
		if (handler != null) handler(this, e);
	}

	/// <summary>
	/// Each operation kind maps to one completion handler. An unlisted kind is an internal error,
	/// not simply a "no handler" result.
	/// </summary>
	private static bool HasCompletionHandler(ZipArchive archive, OperationKind kind) {
		System.Delegate t;
		if (archive == null) return false;
		switch (kind) {
		case (OperationKind.Add9): case (OperationKind.CopyFile): case (OperationKind.ImportStream): t = archive.addCompletedHandler; break;
		case (OperationKind.Extract12): case (OperationKind.MoveFile): case (OperationKind.ExportStream): t = archive.extractCompletedHandler; break;
		case (OperationKind.Rename): t = archive.moveCompletedHandler; break;
		case (OperationKind.Load): case (OperationKind.Delete23): t = archive.deleteCompletedHandler; break;
		case (OperationKind.Save): t = archive.saveCompletedHandler; break;
		case (OperationKind.GetItems6): t = archive.getItemsCompletedHandler; break;
		default: throw new Rebex.IO.Compression.ZipException("Invalid method.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
		}
		return (t != null);
	}
	//
	private static System.IAsyncResult BeginOperation(bool synchronous, ZipArchive archive, OperationKind kind, System.AsyncCallback callback, object state, params object[] arguments) {
		if (archive != null) return archive.BeginInstanceOperation(synchronous, kind, callback, state, arguments);
		// Without an archive instance, the operation runs with no context and no completion
		// events, and it is not limited to one at a time.
		AsyncOperation o = new AsyncOperation(synchronous, new AsyncOperation.AsyncOperationCallback(InvokeOperation), null, kind, null, callback, state, arguments);
		o.Start();
		return o;
	}
	//
	private System.IAsyncResult BeginInstanceOperation(bool synchronous, OperationKind kind, System.AsyncCallback callback, object state, params object[] arguments) {
		// Only one background operation may run per instance. A non-null operationContext marks
		// one as pending, and it is cleared in EndOperation.
		lock (syncRoot) {
			if (operationContext != null) throw new ZipException("Another operation is pending.", ArchiveProblemType.AnotherOperationPending);
			operationContext = OperationContext.Create(); // signal another concurrent operation
		}
		//
		pendingOperation = new AsyncOperation(synchronous, new AsyncOperation.AsyncOperationCallback(InvokeOperation), this, kind, null, callback, state, arguments);
		pendingOperation.Start();
		return pendingOperation;
	}
	//
	private static object EndOperation(System.IAsyncResult asyncResult, ZipArchive archive, string methodName, out System.Exception error, params System.Enum[] kinds) {
		object result;
		Rebex.IO.Compression.ZipException ex;
		Rebex.IO.Compression.ArchiveOperationResult aor;
		Rebex.IO.Compression.ZipItemCollection zic;
		AsyncOperation zao = AsyncOperation.End(asyncResult, archive, methodName, kinds);
		//
		error = zao.Error;
		result = zao.Result;
		// Only ZipException carries a ProblemType. Any other exception type is never treated as a
		// cancellation.
		ex = (error as Rebex.IO.Compression.ZipException); // null==every other exception
		bool cancelled = (ex != null && ex.ProblemType == ArchiveProblemType.OperationCanceled);
		//
		if (archive != null) {
			OperationKind which = (OperationKind) archive.pendingOperation.Kind;
			bool delegateSet;
			OperationContext intAsync;

			// Context and pending operation are cleared together under the lock, so a new
			// operation can begin while the completion event is still being raised.
			lock (archive.syncRoot) {
				intAsync = archive.operationContext;
				archive.operationContext = null;
				archive.pendingOperation = null;
			}

			delegateSet = archive.Options.ClosesStream;

			switch (which) {
			case (OperationKind.Add9):
			case (OperationKind.CopyFile):
			case (OperationKind.ImportStream):
				aor = result as Rebex.IO.Compression.ArchiveOperationResult;
				intAsync.RaiseCompleted(delegateSet, archive.OnAddCompleted, new ZipAddCompletedEventArgs(aor, error, cancelled));
				break;
			case (OperationKind.Extract12):
			case (OperationKind.MoveFile):
			case (OperationKind.ExportStream):
				aor = result as Rebex.IO.Compression.ArchiveOperationResult;
				intAsync.RaiseCompleted(delegateSet, archive.OnExtractCompleted, new ZipExtractCompletedEventArgs(aor, error, cancelled));
				break;
			case (OperationKind.Rename):
				intAsync.RaiseCompleted(delegateSet, archive.OnMoveCompleted, new ZipMoveCompletedEventArgs(error, cancelled));
				break;
			case (OperationKind.Load):
			case (OperationKind.Delete23):
				aor = result as Rebex.IO.Compression.ArchiveOperationResult;
				intAsync.RaiseCompleted(delegateSet, archive.OnDeleteCompleted, new ZipDeleteCompletedEventArgs(aor, error, cancelled));
				break;
			case (OperationKind.Save):
				intAsync.RaiseCompleted(delegateSet, archive.OnSaveCompleted, new ZipSaveCompletedEventArgs(error, cancelled));
				break;
			case (OperationKind.GetItems6):
				zic = result as Rebex.IO.Compression.ZipItemCollection;
				intAsync.RaiseCompleted(delegateSet, archive.OnGetItemsCompleted, new ZipGetItemsCompletedEventArgs(zic, error, cancelled));
				break;
			default: throw new Rebex.IO.Compression.ZipException("Invalid method.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
			}
		}
		//
		if (cancelled) error = new System.OperationCanceledException(error.Message, error);
		return result;
	}
	//
	internal void EnsureNotBusy() {
		EnsureNotBusyOrFail(false);
	}
	//
	internal void EnsureNotBusyOrFail(bool flag) {
		BeginOperation("Another operation is pending.", flag);
	}
	//
	internal void EnsureNotBusyWithMessage(string message) {
		BeginOperation(message, false);
	}
	#endregion
}

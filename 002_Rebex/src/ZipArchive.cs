internal partial class ZipArchive : System.IDisposable, System.Collections.Generic.IEnumerable<Rebex.IO.Compression.ZipItem>, System.Collections.IEnumerable
{
        /// <summary>
        /// Object name passed to ObjectDisposedException when MarkOperationStartedWithName finds
        /// the archive already disposed.
        /// </summary>
        internal const string ArchiveName = "ZipArchive";
        /// <summary>
        /// Shared by all instances; each constructor raises it with Interlocked.Increment, so
        /// archives built at the same time on different threads still get distinct archiveId
        /// values. The first archive gets 1, the next 2.
        /// </summary>
        private static int instanceCounter;
        private readonly int archiveId;
        private readonly string archivePath;
        private ArchiveState mainState;
        /// <summary>
        /// IsBusy reports true only when this field equals ArchiveState.ihb; it does not read the
        /// isBusy flag that MarkOperationStartedWithName and MarkOperationEnded maintain.
        /// </summary>
        private ArchiveState currentState;
        private ArchiveSettings settings;
        /// <summary>
        /// Kept after construction because OpenFileStream reads it to choose its read-only fallback
        /// and EnableWriting refuses to switch on writing when it is dvw.
        /// </summary>
        private AccessMode2 accessMode;
        /// <summary>
        /// Starts as stream.CanWrite in Initialize; EnableWriting is the only shown code that sets
        /// it later.
        /// </summary>
        private bool isWritable;
        private int compressionLevel;
        private Rebex.IO.Compression.CompressionMethod compressionMethod;
        private Rebex.IO.Compression.EncryptionAlgorithm encryptionAlgorithm;
        /// <summary>
        /// Copied into operationPassword each time an operation starts, so a change made while an
        /// operation runs only affects the next one.
        /// </summary>
        private string defaultPassword;
        private ZipEntry archiveHeader;
        /// <summary>
        /// Guards dispatcher, isBusy, isDisposed, hasOpenStreams and operationPassword. It is
        /// created in Initialize, so lock-based members only work once a constructor has reached
        /// Initialize.
        /// </summary>
        private object syncLock;
        private bool isDisposed;
        /// <summary>
        /// Set by MarkOperationStartedWithName and cleared by MarkOperationEnded; a second start
        /// while it is set throws AnotherOperationPending.
        /// </summary>
        private bool isBusy;
        /// <summary>
        /// Only changes the text of the AnotherOperationPending message; it holds the flag passed
        /// by the operation that is currently running.
        /// </summary>
        private bool hasOpenStreams;
        /// <summary>
        /// Volatile so a write from another thread is seen without taking syncLock;
        /// MarkOperationEnded resets it to false after each operation.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// Non-null only while an asynchronous operation is pending. BeginOperationInstance sets it
        /// and EndOperation clears it, both under syncLock, and InvokeMarshaled routes calls
        /// through it while it is set.
        /// </summary>
        private AsyncDispatcher dispatcher;
        /// <summary>
        /// EndOperation reads its xlj value to choose which completion event to raise, so it must
        /// still be set when EndOperation runs.
        /// </summary>
        private global::AsyncOperation asyncResult;
        private LittleEndianReader archiveStream;
        private ZipArchiveEditor archiveCore;
        private byte[] buffer;
        private ArchiveLogger logger;
        private Rebex.IO.Compression.ArchiveOperationResult operationResult;
        private long archiveLength;
        private string operationPassword;
        private System.EventHandler<Rebex.IO.Compression.ZipProblemDetectedEventArgs> problemDetected;
        private System.EventHandler<Rebex.IO.Compression.ZipProgressChangedEventArgs> progressChanged;
        private System.EventHandler<Rebex.IO.Compression.ZipShrinkProgressEventArgs> shrinkProgress;
        private System.EventHandler<Rebex.IO.Compression.ZipPasswordRequiredEventArgs> passwordRequired;
        private System.EventHandler<Rebex.IO.Compression.ZipAddCompletedEventArgs> addCompleted;
        private System.EventHandler<Rebex.IO.Compression.ZipExtractCompletedEventArgs> extractCompletedHandler;
        private System.EventHandler<Rebex.IO.Compression.ZipMoveCompletedEventArgs> moveCompletedHandler;
        private System.EventHandler<Rebex.IO.Compression.ZipDeleteCompletedEventArgs> deleteCompletedHandler;
        private System.EventHandler<Rebex.IO.Compression.ZipSaveCompletedEventArgs> saveCompleted;
        private System.EventHandler<Rebex.IO.Compression.ZipGetItemsCompletedEventArgs> getItemsCompleted;
        private static Rebex.ILogWriter defaultLogWriter;
        private static bool legacyMode;

        /// <summary>
        /// May be null; HasReader performs the same null test for callers.
        /// </summary>
        internal ZipEntry Reader
        {
            get => archiveHeader;
        }

        internal bool HasReader
        {
            get => archiveHeader != null;
        }

        internal LittleEndianReader Stream
        {
            get => archiveStream;
        }

        internal long ArchiveSize
        {
            get => archiveLength;
        }

        /// <summary>
        /// In access mode dvw this throws CannotOpenArchiveForWriting and leaves isWritable
        /// unchanged; in any other mode it only sets the flag.
        /// </summary>
        internal void EnableWriting()
        {
            if (accessMode == AccessMode2.dvw) throw new Rebex.IO.Compression.ZipException("ZIP file cannot be opened for writing because it contains some non-zip data.", Rebex.IO.Compression.ArchiveProblemType.CannotOpenArchiveForWriting);
            isWritable = true;
        }

        internal bool IsBusy
        {
            get => currentState == ArchiveState.ihb;
        }

        /// <summary>
        /// Uses open mode ryi, which maps to FileMode.OpenOrCreate below, so a missing or
        /// zero-length file starts a new archive.
        /// </summary>
        public ZipArchive(string zipFilePath) : this(zipFilePath, ArchiveOpenMode.ryi, AccessMode2.dvu)
        {
        }

        public ZipArchive(string zipFilePath, ArchiveOpenMode openMode) : this(zipFilePath, openMode, AccessMode2.dvu)
        {
        }

        public ZipArchive(string zipFilePath, ArchiveOpenMode openMode, AccessMode2 accessMode) : this(zipFilePath, openMode, accessMode, ArchiveSettings.ety()) // default options
        {
        }

        /// <summary>
        /// Validates the arguments, normalizes the path, maps the access mode to a FileAccess and
        /// the open mode to a FileMode, opens the file, decides whether the archive is new, then
        /// hands everything to Initialize with CloseMode.ltc.
        /// </summary>
        private ZipArchive(string zipFilePath, ArchiveOpenMode openMode, AccessMode2 accessMode, IArchiveOptions options)
        {
            ArgumentValidator.ujk();
            if (zipFilePath == null) throw new System.ArgumentNullException("zipFilePath", "Path cannot be null.");
            // A path made only of spaces, such as "   ", trims to length 0 and is rejected here,
            // not by the file system.
            if (zipFilePath.Trim().Length == 0) throw new System.ArgumentException("Path cannot be empty.", "zipFilePath");
            EnumValidator.ValidateFlagLevel(openMode, "openMode");
            EnumValidator.ValidateStreamMode(accessMode, "accessMode");
            // Open modes Create, ryj and ryl map below to FileMode.Create, CreateNew and Truncate,
            // which all write to the file, so with access mode dvv they are refused before any
            // file is touched.
            if (accessMode == AccessMode2.dvv) switch (openMode) {
                    case ArchiveOpenMode.Create: case ArchiveOpenMode.ryj: case ArchiveOpenMode.ryl:
                        throw new System.ArgumentException("Unable to create ZIP archive within read-only file (specify ReadWrite access permission instead).");
                }
            // The normalized form is used both to open the file and, through archivePath, in the
            // log message written by Initialize.
            zipFilePath = PathNormalizer.uya(zipFilePath);
            archivePath = zipFilePath;
            this.accessMode = accessMode;
            // dvu and dvw both ask for ReadWrite and dvv asks for Read; any other value throws
            // InternalError.
            System.IO.FileAccess access; switch (accessMode) {
                case AccessMode2.dvu: case AccessMode2.dvw: access = System.IO.FileAccess.ReadWrite; break;
                case AccessMode2.dvv: access = System.IO.FileAccess.Read; break;
                default: throw new Rebex.IO.Compression.ZipException("Invalid ArchiveAccessMode value.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
            }
            // Example: ryi on a missing file creates it through OpenOrCreate with length 0, so
            // isNew is true; ryk on an existing empty file is also new. GetStreamLength returns -1
            // when the length is unknown, which counts as an existing archive.
            System.IO.Stream stream; bool isNew; switch (openMode) {
                case ArchiveOpenMode.ryi: stream = OpenFileStream(zipFilePath, System.IO.FileMode.OpenOrCreate, access); isNew = GetStreamLength(stream, true) == 0; break; // if stream is new, new archive will be created
                case ArchiveOpenMode.ryk: stream = OpenFileStream(zipFilePath, System.IO.FileMode.Open, access); isNew = GetStreamLength(stream, true) == 0; break;
                case ArchiveOpenMode.Create: stream = OpenFileStream(zipFilePath, System.IO.FileMode.Create, access); isNew = true; break;
                case ArchiveOpenMode.ryj: stream = OpenFileStream(zipFilePath, System.IO.FileMode.CreateNew, access); isNew = true; break;
                case ArchiveOpenMode.ryl: stream = OpenFileStream(zipFilePath, System.IO.FileMode.Truncate, access); isNew = true; break;
                default: throw new Rebex.IO.Compression.ZipException("Invalid ArchiveOpenMode value.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
            }
            // Assigned only after the file opened; if opening throws, the shared counter is not
            // raised.
            archiveId = System.Threading.Interlocked.Increment(ref instanceCounter);
            Initialize(stream, isNew, CloseMode.ltc, options);
        }

        /// <summary>
        /// Only for access mode dvu with FileMode.Open or OpenOrCreate does this downgrade access:
        /// a file with the ReadOnly attribute is opened for Read, and an
        /// UnauthorizedAccessException on the write attempt is retried once for Read. Every other
        /// case makes one attempt as requested, always with FileShare.Read, so other openers may
        /// read but not write.
        /// </summary>
        private System.IO.Stream OpenFileStream(string path, System.IO.FileMode mode, System.IO.FileAccess access)
        {
            if (accessMode == AccessMode2.dvu && mode != System.IO.FileMode.Create && mode != System.IO.FileMode.CreateNew && mode != System.IO.FileMode.Truncate)
            {
                if (access == System.IO.FileAccess.ReadWrite)
                {
                    var item = new Rebex.IO.LocalItem(path);
                    if (item.Exists && (item.Attributes & System.IO.FileAttributes.ReadOnly) != 0) access = System.IO.FileAccess.Read; // a read-only file is opened with read access
                }
                // When the read-only check above has already downgraded access, the try is skipped
                // and the final OpenFile call opens the file for Read.
                if (access != System.IO.FileAccess.Read)
                {
                    try {
                        return OpenFile(path, mode, access, System.IO.FileShare.Read);
                    } catch (System.UnauthorizedAccessException) {
                        // try opening with read access if the first try fails
                        return OpenFile(path, mode, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    }
                }
            }
            return OpenFile(path, mode, access, System.IO.FileShare.Read);
        }

        private System.IO.Stream OpenFile(string path, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share)
            => PathNormalizer.uyg(path, mode, access, share);

        /// <summary>
        /// For a seekable stream, fromStart selects the whole length or the bytes left after
        /// Position; for example Length 1000 at Position 200 gives 1000 or 800. A non-seekable
        /// stream yields -1 unless it is a FileStream whose Length can be read.
        /// </summary>
        private long GetStreamLength(System.IO.Stream stream, bool fromStart)
        {
            if (stream.CanSeek) return fromStart ? stream.Length : (stream.Length - stream.Position);
            var fileStream = stream as System.IO.FileStream; // a non-seekable stream has a length only if it is a file stream
            if (fileStream == null) return -1L;
            // Any failure reading Length is reported as -1, the same unknown-length value returned
            // for other streams.
            try { return fileStream.Length; } catch { return -1L; }
        }

        /// <summary>
        /// Uses CloseMode.ltc, the same close mode the path constructors pass.
        /// </summary>
        public ZipArchive(System.IO.Stream zipStream) : this(zipStream, CloseMode.ltc)
        {
        }

        public ZipArchive(System.IO.Stream zipStream, CloseMode closeMode) : this(zipStream, closeMode, ArchiveSettings.ety()) // default options
        {
        }
        
        /// <summary>
        /// Checks run in order null, CanSeek, CanRead; write access is not required, and a
        /// read-only stream leaves isWritable false. A stream of length 0 is treated as a new
        /// archive.
        /// </summary>
        private ZipArchive(System.IO.Stream zipStream, CloseMode closeMode, IArchiveOptions options) {
            ArgumentValidator.ujk();
            if (zipStream == null) throw new System.ArgumentNullException("zipStream", "Stream cannot be null.");
            if (!zipStream.CanSeek) throw new System.ArgumentException("Only seekable streams are supported.", "zipStream");
            if (!zipStream.CanRead) throw new System.ArgumentException("Only readable streams are supported.", "zipStream");
            EnumValidator.ValidatePriorityMode(closeMode, "closeMode");
            archiveId = System.Threading.Interlocked.Increment(ref instanceCounter);
            // May give null, in which case Initialize logs the stream's type instead of a file
            // name.
            archivePath = PathNormalizer.uxw(zipStream);
            Initialize(zipStream, GetStreamLength(zipStream, true) == 0, closeMode, options);
        }
        
        /// <summary>
        /// Sets the defaults for new entries (AES-256 encryption, Deflate at level 6) and creates
        /// the lock, logger and reader before anything can fail, because the error path below needs
        /// the logger and the reader. ZipArchiveEditor is built last so it sees every field already
        /// set.
        /// </summary>
        private void Initialize(System.IO.Stream stream, bool isNew, CloseMode closeMode, IArchiveOptions options)
        {
            encryptionAlgorithm = Rebex.IO.Compression.EncryptionAlgorithm.Aes256;
            compressionLevel = 6;
            compressionMethod = Rebex.IO.Compression.CompressionMethod.Deflate;
            syncLock = new System.Object();
            logger = new ArchiveLogger(GetType(), archiveId, DefaultLogWriter);
            // The reader gets true only for CloseMode.ltd; every other close mode passes false.
            archiveStream = new LittleEndianReader(stream, closeMode == CloseMode.ltd);
            // The result is true exactly when the stream can be written.
            isWritable = stream.CanWrite;
            settings = ArchiveSettings.eua(options);

            // Lets the catch call LogException only once the opening message has been written. A
            // license failure has already logged its own error and been turned into a
            // ZipException, so it is not logged twice.
            var messageLogged = false;
            // Any exception here makes archiveStream.tgp() run before it is rethrown unchanged.
            try {
                SortOrder license;
                // An InitializationException is logged and rethrown as a ZipException carrying the
                // same message.
                try { license = AlgorithmResolver.btc(ZipProduct.GetInfo()); }
                catch (InitializationException initError) { LogMessage(Rebex.LogLevel.Error, initError.Message); throw new Rebex.IO.Compression.ZipException(initError.Message); }
                LogHelper.iyw(LogWriter, ZipProduct.GetInfo(), license, GetType(), archiveId);
                // Example: a new archive on a MemoryStream with no resolved path logs "Creating
                // new ZIP archive using stream 'System.IO.MemoryStream'."
                LogFormattedMessage(Rebex.LogLevel.Info, "{0} ZIP archive using {1}.", new object[] { (isNew ? "Creating new" : "Opening"),
                    (archivePath != null ? StringFormatter.Format("file '{0}'", archivePath) : StringFormatter.Format("stream '{0}'", stream.GetType())) });
                messageLogged = true;
                archiveCore = new ZipArchiveEditor(this, isNew);
            } catch (System.Exception error) { archiveStream.tgp(); if (messageLogged) LogException(error); throw; }
        }

        /// <summary>
        /// Calls the action directly when no asynchronous operation is pending or settings.wsu is
        /// set; otherwise it goes through dispatcher.fcr. InvokeMarshaledAsync below makes the same
        /// choice but uses dispatcher.fcq.
        /// </summary>
        internal void InvokeMarshaled<T>(System.Action<T> action, T argument)
        {
            if (dispatcher == null || settings.wsu) {
                action(argument);
            } else dispatcher.fcr(action, argument);
        }

        internal void InvokeMarshaledAsync<T>(System.Action<T> action, T argument)
        {
            if (dispatcher == null || settings.wsu)
            {
                action(argument);
            } else dispatcher.fcq(action, argument);
        }

        internal bool HasProblemDetectedHandler
        {
            get => problemDetected != null;
        }

        internal bool HasProgressChangedHandler
        {
            get => progressChanged != null;
        }

        internal bool HasShrinkProgressHandler
        {
            get => shrinkProgress != null;
        }

        internal bool HasPasswordHandler
        {
            get => passwordRequired != null;
        }

        /// <summary>
        /// Each Raise method copies the delegate to a local first, so an unsubscribe on another
        /// thread between the null check and the call cannot cause a NullReferenceException.
        /// </summary>
        internal void RaiseProblemDetected(Rebex.IO.Compression.ZipProblemDetectedEventArgs e) { var handler = problemDetected; if (handler != null) handler(this, e); }
        internal void RaiseProgressChanged(Rebex.IO.Compression.ZipProgressChangedEventArgs e) { var handler = progressChanged; if (handler != null) handler(this, e); }
        internal void RaiseShrinkProgress(Rebex.IO.Compression.ZipShrinkProgressEventArgs e) { var handler = shrinkProgress; if (handler != null) handler(this, e); }
        private void RaisePasswordRequired(Rebex.IO.Compression.ZipPasswordRequiredEventArgs e) { var handler = passwordRequired; if (handler != null) handler(this, e); }
        private void RaiseAddCompleted(Rebex.IO.Compression.ZipAddCompletedEventArgs e) { var handler = addCompleted; if (handler != null) handler(this, e); }
        private void RaiseExtractCompleted(Rebex.IO.Compression.ZipExtractCompletedEventArgs e) { var handler = extractCompletedHandler; if (handler != null) handler(this, e); }
        private void RaiseMoveCompleted(Rebex.IO.Compression.ZipMoveCompletedEventArgs e) { var handler = moveCompletedHandler; if (handler != null) handler(this, e); }
        private void RaiseDeleteCompleted(Rebex.IO.Compression.ZipDeleteCompletedEventArgs e) { var handler = deleteCompletedHandler; if (handler != null) handler(this, e); }
        private void RaiseSaveCompleted(Rebex.IO.Compression.ZipSaveCompletedEventArgs e) { var handler = saveCompleted; if (handler != null) handler(this, e); }
        private void RaiseGetItemsCompleted(Rebex.IO.Compression.ZipGetItemsCompletedEventArgs e) { var handler = getItemsCompleted; if (handler != null) handler(this, e); }

        /// <summary>
        /// Maps each operation step to its completion event with the same grouping that
        /// EndOperation uses: Step4 to Step6 add, Step7 to Step9 extract, Step3 move, Step1 and
        /// Step2 delete, Step0 save, Step10 get-items. A null archive gives false, and an unlisted
        /// step throws InternalError.
        /// </summary>
        private static bool HasCompletionHandler(ZipArchive zip, ZipArchive.AsyncOperation method) {
            if (zip == null) return false;
            System.Delegate handler; switch (method) {
                case ZipArchive.AsyncOperation.Step4: case ZipArchive.AsyncOperation.Step5: case ZipArchive.AsyncOperation.Step6: handler = zip.addCompleted; break;
                case ZipArchive.AsyncOperation.Step7: case ZipArchive.AsyncOperation.Step8: case ZipArchive.AsyncOperation.Step9: handler = zip.extractCompletedHandler; break;
                case ZipArchive.AsyncOperation.Step3: handler = zip.moveCompletedHandler; break;
                case ZipArchive.AsyncOperation.Step1: case ZipArchive.AsyncOperation.Step2: handler = zip.deleteCompletedHandler; break;
                case ZipArchive.AsyncOperation.Step0: handler = zip.saveCompleted; break;
                case ZipArchive.AsyncOperation.Step10: handler = zip.getItemsCompleted; break;
                default: throw new Rebex.IO.Compression.ZipException("Invalid method.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
            }
            return handler != null;
        }

        /// <summary>
        /// With an archive, the call goes to BeginOperationInstance, which claims that archive's
        /// dispatcher. Without one, an AsyncOperation with a null owner and no dispatcher is
        /// created, usm is called on it, and it is returned.
        /// </summary>
        private static System.IAsyncResult BeginOperation(bool synchronous, ZipArchive zip, ZipArchive.AsyncOperation method, System.AsyncCallback callback, object state, params object[] args) {
            if (zip != null) return zip.BeginOperationInstance(synchronous, method, callback, state, args);
            var operation = new global::AsyncOperation(synchronous, new global::AsyncOperation.OperationCallback(InvokeOperation), null, method, null, callback, state, args);
            operation.usm();
            return operation;
        }

        private System.IAsyncResult BeginOperationInstance(bool synchronous, ZipArchive.AsyncOperation method, System.AsyncCallback callback, object state, params object[] args) {
            // Checking and setting dispatcher inside one lock allows one asynchronous operation
            // per archive; a second Begin call before EndOperation throws AnotherOperationPending.
            lock (syncLock) {
                if (dispatcher != null) throw new Rebex.IO.Compression.ZipException("Another operation is pending.", Rebex.IO.Compression.ArchiveProblemType.AnotherOperationPending);
                dispatcher = AsyncDispatcher.fcn();
            }
            asyncResult = new global::AsyncOperation(synchronous, new global::AsyncOperation.OperationCallback(InvokeOperation), this, method, null, callback, state, args);
            asyncResult.usm();
            return asyncResult;
        }
        
        /// <summary>
        /// Resolves the operation, takes its result data and error, and treats a ZipException of
        /// type OperationCanceled as a cancellation. The data is cast both to
        /// ArchiveOperationResult and to ZipItemCollection, so at most one of these is non-null.
        /// </summary>
        private static object EndOperation(System.IAsyncResult result, ZipArchive zip, string actionName, out System.Exception error, params System.Enum[] expectedMethods) {
            global::AsyncOperation operation = global::AsyncOperation.uso(result, zip, actionName, expectedMethods);
            object data = operation.xll;
            error = operation.xlm;
            Rebex.IO.Compression.ZipException zipError = error as Rebex.IO.Compression.ZipException;
            bool canceled = (zipError != null && zipError.ProblemType == Rebex.IO.Compression.ArchiveProblemType.OperationCanceled);
            var archiveResult = data as Rebex.IO.Compression.ArchiveOperationResult;
            var items = data as Rebex.IO.Compression.ZipItemCollection;
            if (zip != null) {
                // Read before asyncResult is cleared below, because the cleared field cannot be
                // used afterwards.
                var method = (ZipArchive.AsyncOperation)zip.asyncResult.xlj;
                AsyncDispatcher context;
                // dispatcher and asyncResult are cleared before the completion event is raised, so
                // a handler that starts another operation does not get AnotherOperationPending.
                lock (zip.syncLock) {
                    context = zip.dispatcher;
                    zip.dispatcher = null;
                    zip.asyncResult = null;
                }
                // The same settings flag that makes InvokeMarshaled call actions directly is
                // passed to fcp here.
                bool invokeDirectly = zip.Options.wsu;
                switch (method) {
                    case ZipArchive.AsyncOperation.Step4: case ZipArchive.AsyncOperation.Step5: case ZipArchive.AsyncOperation.Step6:
                        context.fcp<Rebex.IO.Compression.ZipAddCompletedEventArgs>(invokeDirectly, zip.RaiseAddCompleted,
                            new Rebex.IO.Compression.ZipAddCompletedEventArgs(archiveResult, error, canceled));
                        break;
                    case ZipArchive.AsyncOperation.Step7: case ZipArchive.AsyncOperation.Step8: case ZipArchive.AsyncOperation.Step9:
                        context.fcp<Rebex.IO.Compression.ZipExtractCompletedEventArgs>(invokeDirectly, zip.RaiseExtractCompleted,
                            new Rebex.IO.Compression.ZipExtractCompletedEventArgs(archiveResult, error, canceled));
                        break;
                    case ZipArchive.AsyncOperation.Step3:
                        context.fcp<Rebex.IO.Compression.ZipMoveCompletedEventArgs>(invokeDirectly, zip.RaiseMoveCompleted,
                            new Rebex.IO.Compression.ZipMoveCompletedEventArgs(error, canceled));
                        break;
                    case ZipArchive.AsyncOperation.Step1: case ZipArchive.AsyncOperation.Step2:
                        context.fcp<Rebex.IO.Compression.ZipDeleteCompletedEventArgs>(invokeDirectly, zip.RaiseDeleteCompleted,
                            new Rebex.IO.Compression.ZipDeleteCompletedEventArgs(archiveResult, error, canceled));
                        break;
                    case ZipArchive.AsyncOperation.Step0:
                        context.fcp<Rebex.IO.Compression.ZipSaveCompletedEventArgs>(invokeDirectly, zip.RaiseSaveCompleted,
                            new Rebex.IO.Compression.ZipSaveCompletedEventArgs(error, canceled));
                        break;
                    case ZipArchive.AsyncOperation.Step10:
                        context.fcp<Rebex.IO.Compression.ZipGetItemsCompletedEventArgs>(invokeDirectly, zip.RaiseGetItemsCompleted,
                            new Rebex.IO.Compression.ZipGetItemsCompletedEventArgs(items, error, canceled));
                        break;
                    default:
                        throw new Rebex.IO.Compression.ZipException("Invalid method.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
                }
            }
            // Completion events have already received the original ZipException with canceled set;
            // only the error returned to the caller is wrapped as OperationCanceledException, with
            // the ZipException as its inner exception.
            if (canceled) error = new System.OperationCanceledException(error.Message, error);
            return data;
        }
        
        /// <summary>
        /// Default message, and no open stream is recorded.
        /// </summary>
        internal void WaitForIdle() => WaitForIdleWithFlag(false);
        internal void WaitForIdleWithFlag(bool streamOpened) => MarkOperationStartedWithName("Another operation is pending.", streamOpened);
        internal void MarkOperationStarted(string pendingMessage) => MarkOperationStartedWithName(pendingMessage, false);

        /// <summary>
        /// Under the lock, a disposed archive is checked first, then a running operation. Example:
        /// pendingMessage "Busy." while the running operation holds an open item stream gives
        /// "Busy. A stream returned by the ZipItem.Open() method was not already closed."
        /// </summary>
        internal void MarkOperationStartedWithName(string pendingMessage, bool streamOpened) {
            lock (syncLock) {
                if (isDisposed) throw new System.ObjectDisposedException(ArchiveName, "ZipArchive object was already disposed.");
                if (isBusy) throw new Rebex.IO.Compression.ZipException((hasOpenStreams ? pendingMessage + " A stream returned by the ZipItem.Open() method was not already closed." : pendingMessage), Rebex.IO.Compression.ArchiveProblemType.AnotherOperationPending);
                isBusy = true;
                operationPassword = defaultPassword;
                hasOpenStreams = streamOpened;
            }
        }

        /// <summary>
        /// Must follow a matching start; calling it while no operation is running throws
        /// InternalError. It resets the cancel flag, drops the operation password, and calls
        /// ReleaseResources if isDisposed is already set.
        /// </summary>
        internal void MarkOperationEnded() {
            lock (syncLock) {
                if (isBusy) isBusy = false; else throw new Rebex.IO.Compression.ZipException("No operation is pending.", Rebex.IO.Compression.ArchiveProblemType.InternalError);
                cancelRequested = false;
                operationPassword = null;
                if (isDisposed) ReleaseResources();
            }
        }
}

/*
 * Static helpers here each validate their arguments, open a ZipArchive on the given file path, run
 * one core instance operation and dispose the archive. Instance async methods validate on the
 * caller's thread, sometimes build an ArchiveRequest, then pack their arguments into an object
 * array tagged with an AsyncOperation value. StartAsyncOperation hands that array to
 * BeginOperation and returns the task of a TaskCompletionSource held in an AsyncState2.
 * InvokeOperation unpacks each array by position for its tag and calls the matching instance
 * method. Legacy overloads convert LegacyTraversalMode through EnumValidator.MapOperationMode and
 * pass true as legacyFileEnumerationBehavior.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem> {
    /// <summary>
    /// Opens an existing archive in read-write mode and calls CreateDirectory on it with
    /// archiveDirectoryPath; the archive is disposed when the using block ends. Paths made only of
    /// whitespace count as empty, so "  " throws ArgumentException rather than reaching the
    /// archive.
    /// </summary>
    public static void ExtractAll2(string zipFilePath, string archiveDirectoryPath) {
        if (zipFilePath == null) throw new ArgumentNullException(nameof(zipFilePath), "Path cannot be null.");
        if (zipFilePath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", nameof(zipFilePath));
        if (archiveDirectoryPath == null) throw new ArgumentNullException(nameof(archiveDirectoryPath), "Path cannot be null.");
        if (archiveDirectoryPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", nameof(archiveDirectoryPath));
        // The directory path names a single target, not a mask, so wildcards are rejected here
        // along with the other bad path characters.
        if (archiveDirectoryPath.IndexOfAny(ArchiveSettings.GetDefault().BadPathCharsAndWildcards) >= 0) throw new ArgumentException("Illegal characters in path.", nameof(archiveDirectoryPath));

        // ArchiveOpenMode.Open is used, so the zip file must already exist; nothing is created
        // here.
        using (var archive = new ZipArchive(zipFilePath, ArchiveOpenMode.Open, AccessMode2.ReadWrite)) {
            archive.CreateDirectory(archiveDirectoryPath);
        }
    }
    
    /// <summary>
    /// Defaults to TransferMode.SubDirectories and AccessMode3.DeferredSave; for example
    /// Delete7("a.zip", "*.txt") becomes Delete2("a.zip", "*.txt", SubDirectories, DeferredSave),
    /// then DeleteInternal with the legacy flag false.
    /// </summary>
    public static ArchiveOperationResult Delete7(string zipFilePath, string archiveMask) => Delete2(zipFilePath, archiveMask, TransferMode.SubDirectories, AccessMode3.DeferredSave);
    [Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, string, Rebex.IO.TraversalMode) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public static ArchiveOperationResult Delete6(string zipFilePath, string archiveMask, LegacyTraversalMode enumerationMode) => Delete3(zipFilePath, archiveMask, enumerationMode, AccessMode3.DeferredSave);
    public static ArchiveOperationResult Delete5(string zipFilePath, string archiveMask, TransferMode traversalMode) => Delete2(zipFilePath, archiveMask, traversalMode, AccessMode3.DeferredSave);
    public static ArchiveOperationResult Delete4(string zipFilePath, string archiveMask, AccessMode3 saveAction) => Delete2(zipFilePath, archiveMask, TransferMode.SubDirectories, saveAction);
    [Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public static ArchiveOperationResult Delete3(string zipFilePath, string archiveMask, LegacyTraversalMode enumerationMode, AccessMode3 saveAction) => DeleteInternal(zipFilePath, archiveMask, EnumValidator.MapOperationMode(enumerationMode), saveAction, true);
    public static ArchiveOperationResult Delete2(string zipFilePath, string archiveMask, TransferMode traversalMode, AccessMode3 saveAction) => DeleteInternal(zipFilePath, archiveMask, traversalMode, saveAction, false);
    /// <summary>
    /// Shared body of the static Delete overloads, reached with the legacy flag set only from
    /// Delete3. The mask allows wildcards, so it is checked against BadPathChars and not
    /// BadPathCharsAndWildcards.
    /// </summary>
    private static ArchiveOperationResult DeleteInternal(string zipFilePath, string archivePathOrMask, TransferMode traversalMode, AccessMode3 saveAction, bool legacyFileEnumerationBehavior) {
        ValidateZipFilePath(zipFilePath, "archivePathOrMask", archivePathOrMask, traversalMode, ArchiveSettings.GetDefault().BadPathChars);
        // The save action is validated before the archive is opened, so an invalid value throws
        // without touching the file.
        EnumValidator.ValidateAccessMode(saveAction, "action");

        // The result of DeleteCore is returned from inside the using block, so the archive is
        // disposed after DeleteCore has finished.
        using (var archive = new ZipArchive(zipFilePath, ArchiveOpenMode.Open, AccessMode2.ReadWrite)) {
            return archive.DeleteCore(archivePathOrMask, traversalMode, saveAction, legacyFileEnumerationBehavior);
        }
    }

    /// <summary>
    /// Opens an existing archive read-write and calls MoveItem with the two archive paths. Each
    /// path must be non-null and non-blank.
    /// </summary>
    public static void Move(string zipFilePath, string fromPath, string toPath) {
        if (zipFilePath == null) throw new ArgumentNullException(nameof(zipFilePath), "Path cannot be null.");
        if (zipFilePath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", nameof(zipFilePath));
        if (fromPath == null) throw new ArgumentNullException(nameof(fromPath), "Path cannot be null.");
        if (fromPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", nameof(fromPath));
        if (toPath == null) throw new ArgumentNullException(nameof(toPath), "Path cannot be null.");
        if (toPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", nameof(toPath));
        // Only the destination is checked for wildcards and bad characters. fromPath gets only the
        // null and blank checks here.
        if (toPath.IndexOfAny(ArchiveSettings.GetDefault().BadPathCharsAndWildcards) >= 0) throw new ArgumentException("Illegal characters in path.", nameof(toPath));

        using (var archive = new ZipArchive(zipFilePath, ArchiveOpenMode.Open, AccessMode2.ReadWrite)) {
            archive.MoveItem(fromPath, toPath);
        }
    }
    
    /// <summary>
    /// Defaults to FileEnumeration traversal, ArchiveBestTransferMethod and OverwriteAll, then goes
    /// through Add2 with the legacy flag false.
    /// </summary>
    public static ArchiveOperationResult Add4(string zipFilePath, string sourcePathOrMask, string archiveDirectoryPath) => Add2(zipFilePath, sourcePathOrMask, archiveDirectoryPath, TransferMode.FileEnumeration, DataType.ArchiveBestTransferMethod, ListingFormat.OverwriteAll);
    [Obsolete("This method overload has been deprecated and will be removed. Use Add(string, string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public static ArchiveOperationResult Add3(string zipFilePath, string sourcePathOrMask, string archiveDirectoryPath, LegacyTraversalMode enumerationMode, LegacyActionOnExisting defaultActionOnExistingFiles) => AddInternal(zipFilePath, sourcePathOrMask, archiveDirectoryPath, EnumValidator.MapOperationMode(enumerationMode), DataType.ArchiveBestTransferMethod, (ListingFormat)defaultActionOnExistingFiles, true);
    public static ArchiveOperationResult Add2(string zipFilePath, string sourcePathOrMask, string archiveDirectoryPath, TransferMode traversalMode, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles) => AddInternal(zipFilePath, sourcePathOrMask, archiveDirectoryPath, traversalMode, defaultTransferMethod, defaultActionOnExistingFiles, false);

    /// <summary>
    /// Shared body of the static Add overloads. Unlike Delete and Extract, the source mask is
    /// checked against PathHelper.PathSeparators instead of the archive's BadPathChars.
    /// </summary>
    private static ArchiveOperationResult AddInternal(string zipFilePath, string sourcePathOrMask, string archiveDirectoryPath, TransferMode traversalMode, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles, bool legacyFileEnumerationBehavior) {
        ValidateZipFilePath(zipFilePath, "sourcePathOrMask", sourcePathOrMask, traversalMode, PathHelper.PathSeparators);
        // archiveDirectoryPath may be null and then skips these checks; a non-null value must be
        // non-blank and free of wildcards and bad path characters.
        if (archiveDirectoryPath != null) {
            if (archiveDirectoryPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", nameof(archiveDirectoryPath));
            if (archiveDirectoryPath.IndexOfAny(ArchiveSettings.GetDefault().BadPathCharsAndWildcards) >= 0) throw new ArgumentException("Illegal characters in path.", nameof(archiveDirectoryPath));
        }
        EnumValidator.ValidateMethodKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");
        
        // OpenOrCreate lets Add start a new zip file when none exists at zipFilePath, unlike
        // Delete, Move and Extract, which require an existing file.
        using (var archive = new ZipArchive(zipFilePath, ArchiveOpenMode.OpenOrCreate, AccessMode2.ReadWrite)) {
            return archive.AddFolderCore(sourcePathOrMask, archiveDirectoryPath, traversalMode, defaultTransferMethod, defaultActionOnExistingFiles, legacyFileEnumerationBehavior);
        }
    }

    /// <summary>
    /// Extracts everything by defaulting to ArchiveBestTransferMethod and OverwriteAll through
    /// Extract6, which uses the archive root as the path.
    /// </summary>
    public static ArchiveOperationResult Extract2(string zipFilePath, string targetDirectoryPath) => Extract6(zipFilePath, targetDirectoryPath, DataType.ArchiveBestTransferMethod, ListingFormat.OverwriteAll);
    [Obsolete("This method overload has been deprecated and will be removed. Use Add(string, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public static ArchiveOperationResult Extract7(string zipFilePath, string targetDirectoryPath, LegacyActionOnExisting defaultActionOnExistingFiles) => ExtractInternal(zipFilePath, ArchiveSettings.GetDefault().RootPath, targetDirectoryPath, TransferMode.FileEnumeration, DataType.ArchiveBestTransferMethod, (ListingFormat)defaultActionOnExistingFiles, true);
    public static ArchiveOperationResult Extract6(string zipFilePath, string targetDirectoryPath, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles) => ExtractInternal(zipFilePath, ArchiveSettings.GetDefault().RootPath, targetDirectoryPath, TransferMode.FileEnumeration, defaultTransferMethod, defaultActionOnExistingFiles, false);
    public static ArchiveOperationResult Extract5(string zipFilePath, string archivePathOrMask, string targetDirectoryPath) => Extract3(zipFilePath, archivePathOrMask, targetDirectoryPath, TransferMode.FileEnumeration, DataType.ArchiveBestTransferMethod, ListingFormat.OverwriteAll);
    [Obsolete("This method overload has been deprecated and will be removed. Use Extract(string, string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public static ArchiveOperationResult Extract4(string zipFilePath, string archivePathOrMask, string targetDirectoryPath, LegacyTraversalMode enumerationMode, LegacyActionOnExisting defaultActionOnExistingFiles) => ExtractInternal(zipFilePath, archivePathOrMask, targetDirectoryPath, EnumValidator.MapOperationMode(enumerationMode), DataType.ArchiveBestTransferMethod, (ListingFormat)defaultActionOnExistingFiles, true);
    public static ArchiveOperationResult Extract3(string zipFilePath, string archivePathOrMask, string targetDirectoryPath, TransferMode traversalMode, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles) => ExtractInternal(zipFilePath, archivePathOrMask, targetDirectoryPath, traversalMode, defaultTransferMethod, defaultActionOnExistingFiles, false);

    /// <summary>
    /// Shared body of the static Extract overloads. The target directory must be non-null and
    /// non-blank but is not checked for bad characters here.
    /// </summary>
    private static ArchiveOperationResult ExtractInternal(string zipFilePath, string archivePathOrMask, string targetDirectoryPath, TransferMode traversalMode, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles, bool legacyFileEnumerationBehavior) {
        ValidateZipFilePath(zipFilePath, "archivePathOrMask", archivePathOrMask, traversalMode, ArchiveSettings.GetDefault().BadPathChars);
        if (targetDirectoryPath == null) throw new ArgumentNullException(nameof(targetDirectoryPath), "Path cannot be null.");
        if (targetDirectoryPath.Trim().Length == 0) throw new ArgumentException("Path cannot be empty.", nameof(targetDirectoryPath));
        EnumValidator.ValidateMethodKind(defaultActionOnExistingFiles, "defaultActionOnExistingFiles");

        // Extraction only reads the archive, so it is opened with AccessMode2.Read; the file must
        // exist.
        using (var archive = new ZipArchive(zipFilePath, ArchiveOpenMode.Open, AccessMode2.Read)) {
            return archive.ExtractCore(archivePathOrMask, targetDirectoryPath, traversalMode, defaultTransferMethod, defaultActionOnExistingFiles, legacyFileEnumerationBehavior);
        }
    }

    /// <summary>
    /// Both enumerators start a new enumeration over archiveCore.Items.GetZipItems() on each call,
    /// so the generic and non-generic forms yield the same sequence.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => archiveCore.Items.GetZipItems().GetEnumerator();
    public IEnumerator<ZipItem> GetEnumerator() => archiveCore.Items.GetZipItems().GetEnumerator();

    /// <summary>
    /// Dispatcher for the async methods: the AsyncOperation tag picks the instance method, and the
    /// arguments are cast by position. The object arrays built below must therefore keep the same
    /// order and types as these casts, or the cast throws InvalidCastException.
    /// </summary>
    private static object InvokeOperation(object instance, Enum operation, object[] arguments) {
        var archive = (ZipArchive)instance;
        switch ((AsyncOperation)operation) {
        case AsyncOperation.Step0:
            return archive.ProcessOperation((ArchiveOperation)arguments[0], (AccessMode3)arguments[1], (bool)arguments[2]);
        case AsyncOperation.Step1:
            return archive.DeleteFile((string)arguments[0], (AccessMode3)arguments[1]);
        case AsyncOperation.Step2:
            return archive.FinishOperation((ArchiveRequest)arguments[0], (AccessMode3)arguments[1]);
        case AsyncOperation.Step3:
            // RenameItem returns no value, so null is the task result; AddAsync(string, string)
            // matches this by starting the operation as StartAsync<object>.
            archive.RenameItem((string)arguments[0], (string)arguments[1]);
            return null;
        case AsyncOperation.Step4:
            return archive.AddFileCore((string)arguments[0], (string)arguments[1], (ListingFormat)arguments[2]);
        case AsyncOperation.Step5:
            return archive.AddStreamCore((Stream)arguments[0], (string)arguments[1], (ListingFormat)arguments[2]);
        case AsyncOperation.Step6:
            return archive.CompleteOperation((ArchiveRequest)arguments[0], (string)arguments[1], (DataType)arguments[2], (ListingFormat)arguments[3]);
        case AsyncOperation.Step7:
            return archive.ExtractItemToFile((string)arguments[0], (string)arguments[1], (ListingFormat)arguments[2]);
        case AsyncOperation.Step8:
            return archive.ExtractItemToStream((string)arguments[0], (Stream)arguments[1]);
        case AsyncOperation.Step9:
            return archive.RunOperation((ArchiveRequest)arguments[0], (string)arguments[1], (DataType)arguments[2], (ListingFormat)arguments[3]);
        case AsyncOperation.Step10:
            return archive.QueryItems((ArchiveRequest)arguments[0], (ItemTypeFilter)arguments[1]);
        }
        // Reached only for an AsyncOperation value not handled by the switch.
        throw new InvalidOperationException("Invalid asynchronous method.");
    }

    /// <summary>
    /// Sets up the state that links BeginOperation's callback to the returned task. userState is
    /// given to the TaskCompletionSource, so it shows up as the task's AsyncState. ObserveException
    /// is computed from HasCompletionHandler before the operation starts. Transform is stored
    /// unchanged, and StartAsync passes null for it.
    /// </summary>
    private static Task<T> StartAsyncOperation<T, TResult>(ZipArchive archive, AsyncOperation operation, AsyncOperationHandler<T, TResult> transform, object userState, params object[] arguments) {
        var state = new AsyncState2<T, TResult>();
        state.Archive = archive;
        state.Step = operation;
        state.Transform = transform;
        state.Completion = new TaskCompletionSource<T>(userState);
        state.ObserveException = HasCompletionHandler(state.Archive, state.Step);
        AsyncCallback callback = new AsyncCallback(state.HandleAsyncCompletion);
        // The state's fields are all set before BeginOperation is called, so HandleAsyncCompletion
        // never sees them unset, even if the callback runs at once.
        BeginOperation(true, state.Archive, state.Step, callback, userState, arguments);
        return state.Completion.Task;
    }

    /// <summary>
    /// Common entry point when no result conversion is needed: T and TResult are the same type and
    /// the transform is null.
    /// </summary>
    private static Task<T> StartAsync<T>(ZipArchive archive, AsyncOperation operation, object userState, params object[] arguments) => StartAsyncOperation<T, T>(archive, operation, null, userState, arguments);

    /// <summary>
    /// Returns the Task&lt;bool&gt; from SaveCoreAsync typed as a plain Task, with the flag set to
    /// true.
    /// </summary>
    public Task SaveAsync(AccessMode3 saveAction, object userState = null) => SaveCoreAsync(ArchiveOperation.Save, saveAction, true, userState);

    /// <summary>
    /// EnsureWritable runs on the calling thread before the task is created, so a bad save action
    /// or read-only state throws directly from the call instead of faulting the task. The array
    /// order (operation, save action, flag) matches the Step0 casts in InvokeOperation.
    /// </summary>
    private Task<bool> SaveCoreAsync(ArchiveOperation operation, AccessMode3 saveAction, bool flag, object userState = null) {
        EnsureWritable(saveAction);
        return StartAsync<bool>(this, AsyncOperation.Step0, userState, new object[] { operation, saveAction, flag });
    }

    /// <summary>
    /// The target path is validated with SubDirectories as the traversal mode. Step1 is routed by
    /// InvokeOperation to DeleteFile with the path and save action.
    /// </summary>
    public Task<ArchiveOperationResult> SaveToAsync(string archivePath, AccessMode3 saveAction, object userState = null) {
        ValidateArchivePathAction(archivePath, TransferMode.SubDirectories, saveAction);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step1, userState, new object[] { archivePath, saveAction });
    }

    [Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public Task<ArchiveOperationResult> DeleteAsync(string archiveMask, LegacyTraversalMode enumerationMode, AccessMode3 saveAction, object userState = null) => DeleteCoreAsync(archiveMask, EnumValidator.MapOperationMode(enumerationMode), saveAction, true, userState);
    public Task<ArchiveOperationResult> DeleteAsync(string archivePathOrMask, TransferMode traversalMode, AccessMode3 saveAction, object userState = null) => DeleteCoreAsync(archivePathOrMask, traversalMode, saveAction, false, userState);

    /// <summary>
    /// The item request is built synchronously by CreateItemCollection before the operation starts,
    /// so mask problems surface from the call itself; Step2 then hands the request and save action
    /// to FinishOperation.
    /// </summary>
    private Task<ArchiveOperationResult> DeleteCoreAsync(string archivePathOrMask, TransferMode traversalMode, AccessMode3 saveAction, bool legacyFileEnumerationBehavior, object userState = null) {
        ValidateArchivePathAction(archivePathOrMask, traversalMode, saveAction);
        ArchiveRequest request = CreateItemCollection(archivePathOrMask, traversalMode, ArchiveOperation.Delete, legacyFileEnumerationBehavior);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step2, userState, new object[] { request, saveAction });
    }

    [Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.FileSet, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public Task<ArchiveOperationResult> DeleteAsync(PathCollection paths, AccessMode3 saveAction, object userState = null) {
        // Builds the request from an explicit path collection through CollectItems, marked as a
        // Delete operation, and uses the same Step2 route as the mask-based overload.
        ValidatePathCollectionAction(paths, saveAction);
        ArchiveRequest request = CollectItems(paths, ArchiveOperation.Delete);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step2, userState, new object[] { request, saveAction });
    }

    /// <summary>
    /// A FileSet is wrapped as the request by WrapItemSource; no traversal mode or legacy flag is
    /// involved on this path.
    /// </summary>
    public Task<ArchiveOperationResult> DeleteAsync(FileSet set, AccessMode3 saveAction, object userState = null) {
        ValidateSetAction(set, saveAction);
        ArchiveRequest request = WrapItemSource(set);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step2, userState, new object[] { request, saveAction });
    }

    /// <summary>
    /// Validates the two paths with ValidateMove and runs Step3, which InvokeOperation routes to
    /// RenameItem; the task has no meaningful result.
    /// </summary>
    public Task AddAsync(string fromPath, string toPath, object userState = null) {
        ValidateMove(fromPath, toPath);
        return StartAsync<object>(this, AsyncOperation.Step3, userState, new object[] { fromPath, toPath });
    }

    /// <summary>
    /// Defaults the action on an existing item to OverwriteAll.
    /// </summary>
    public Task<ArchiveOperationResult> ExtractAsync(string sourcePath, string archivePath, object userState = null) => ExtractAsync(sourcePath, archivePath, ListingFormat.OverwriteAll, userState);

    /// <summary>
    /// Validation is done by ValidateAddFile, and Step4 is routed to AddFileCore with the two paths
    /// and the action in that order.
    /// </summary>
    public Task<ArchiveOperationResult> ExtractAsync(string sourcePath, string archivePath, ListingFormat actionOnExistingFile, object userState = null) {
        ValidateAddFile(sourcePath, archivePath, actionOnExistingFile);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step4, userState, new object[] { sourcePath, archivePath, actionOnExistingFile });
    }

    /// <summary>
    /// Defaults the action on an existing item to OverwriteAll.
    /// </summary>
    public Task<ArchiveOperationResult> AddAsync(Stream sourceStream, string archivePath, object userState = null) => AddAsync(sourceStream, archivePath, ListingFormat.OverwriteAll, userState);

    /// <summary>
    /// Step5 is routed to AddStreamCore, which receives the stream as given; the stream itself is
    /// passed through without being opened or disposed here.
    /// </summary>
    public Task<ArchiveOperationResult> AddAsync(Stream sourceStream, string archivePath, ListingFormat actionOnExistingFile, object userState = null) {
        ValidateAddStream(sourceStream, archivePath, actionOnExistingFile);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step5, userState, new object[] { sourceStream, archivePath, actionOnExistingFile });
    }

    [Obsolete("This method overload has been deprecated and will be removed. Use Add(Rebex.IO.FileSet, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public Task<ArchiveOperationResult> AddAsync(PathCollection paths, string archiveDirectoryPath, LegacyActionOnExisting defaultActionOnExistingFiles, object userState = null) {
        // Validation gets default(DataType), while the operation itself runs with
        // ArchiveBestTransferMethod; both use the legacy action cast to ListingFormat.
        ValidateAddFileSetRequest(paths, archiveDirectoryPath, default(DataType), (ListingFormat)defaultActionOnExistingFiles);
        ArchiveRequest request = CollectItems(paths, ArchiveOperation.Add);
        // Step6 expects four values in this order: request, archive directory path, transfer
        // method and action on existing files.
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step6, userState, new object[] { request, archiveDirectoryPath, DataType.ArchiveBestTransferMethod, (ListingFormat)defaultActionOnExistingFiles });
    }

    [Obsolete("This method overload has been deprecated and will be removed. Use Add(string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public Task<ArchiveOperationResult> AddAsync(string sourcePathOrMask, string archiveDirectoryPath, LegacyTraversalMode enumerationMode, LegacyActionOnExisting defaultActionOnExistingFiles, object userState = null) => AddCoreAsync(sourcePathOrMask, archiveDirectoryPath, EnumValidator.MapOperationMode(enumerationMode), DataType.ArchiveBestTransferMethod, (ListingFormat)defaultActionOnExistingFiles, true, userState);
    /// <summary>
    /// Current overload: passes the caller's transfer method and action through AddCoreAsync with
    /// the legacy flag false.
    /// </summary>
    public Task<ArchiveOperationResult> AddAsync(string sourcePathOrMask, string archiveDirectoryPath, TransferMode traversalMode, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles, object userState = null) => AddCoreAsync(sourcePathOrMask, archiveDirectoryPath, traversalMode, defaultTransferMethod, defaultActionOnExistingFiles, false, userState);

    /// <summary>
    /// Validates, then builds the request from the mask with ArchiveOperation.Add, then starts
    /// Step6, which InvokeOperation routes to CompleteOperation.
    /// </summary>
    private Task<ArchiveOperationResult> AddCoreAsync(string sourcePathOrMask, string archiveDirectoryPath, TransferMode traversalMode, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles, bool legacyFileEnumerationBehavior, object userState = null) {
        ValidateAddFilesRequest(sourcePathOrMask, archiveDirectoryPath, traversalMode, defaultTransferMethod, defaultActionOnExistingFiles);
        ArchiveRequest request = CreateItemCollection(sourcePathOrMask, traversalMode, ArchiveOperation.Add, legacyFileEnumerationBehavior);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step6, userState, new object[] { request, archiveDirectoryPath, defaultTransferMethod, defaultActionOnExistingFiles });
    }

    /// <summary>
    /// The FileSet overload shares the Step6 route and argument layout with the mask overloads,
    /// using WrapItemSource instead of CreateItemCollection.
    /// </summary>
    public Task<ArchiveOperationResult> AddAsync(FileSet set, string archiveDirectoryPath, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles, object userState = null) {
        ValidateAddSetRequest(set, archiveDirectoryPath, defaultTransferMethod, defaultActionOnExistingFiles);
        ArchiveRequest request = WrapItemSource(set);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step6, userState, new object[] { request, archiveDirectoryPath, defaultTransferMethod, defaultActionOnExistingFiles });
    }

    /// <summary>
    /// Defaults the action on an existing file to OverwriteAll.
    /// </summary>
    public Task<ArchiveOperationResult> ExtractAsync2(string archivePath, string targetPath, object userState = null) => ExtractAsync2(archivePath, targetPath, ListingFormat.OverwriteAll, userState);

    /// <summary>
    /// Step7 is routed to ExtractItemToFile with the archive path, target path and action, in that
    /// order.
    /// </summary>
    public Task<ArchiveOperationResult> ExtractAsync2(string archivePath, string targetPath, ListingFormat actionOnExistingFile, object userState = null) {
        ValidateExtractFileArguments(archivePath, targetPath, actionOnExistingFile);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step7, userState, new object[] { archivePath, targetPath, actionOnExistingFile });
    }

    /// <summary>
    /// Step8 is routed to ExtractItemToStream; it takes no action on existing files because the
    /// output is the caller's stream.
    /// </summary>
    public Task<ArchiveOperationResult> ExtractAsync(string archivePath, Stream targetStream, object userState = null) {
        ValidateExtractStreamArguments(archivePath, targetStream);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step8, userState, new object[] { archivePath, targetStream });
    }

    [Obsolete("This method overload has been deprecated and will be removed. Use Extract(Rebex.IO.FileSet, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public Task<ArchiveOperationResult> ExtractAsync(PathCollection paths, string targetDirectoryPath, LegacyActionOnExisting defaultActionOnExistingFiles, object userState = null) {
        // As with the legacy Add overload, validation gets default(DataType) while the operation
        // runs with ArchiveBestTransferMethod.
        ValidateExtractFileSet(paths, targetDirectoryPath, default(DataType), (ListingFormat)defaultActionOnExistingFiles);
        ArchiveRequest request = CollectItems(paths, ArchiveOperation.Extract);
        // Step9 expects request, target directory, transfer method and action; InvokeOperation
        // routes it to RunOperation.
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step9, userState, new object[] { request, targetDirectoryPath, DataType.ArchiveBestTransferMethod, (ListingFormat)defaultActionOnExistingFiles });
    }

    [Obsolete("This method overload has been deprecated and will be removed. Use Extract(string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public Task<ArchiveOperationResult> ExtractAsync(string sourcePathOrMask, string targetDirectoryPath, LegacyTraversalMode enumerationMode, LegacyActionOnExisting defaultActionOnExistingFiles, object userState = null) => ExtractCoreAsync(sourcePathOrMask, targetDirectoryPath, EnumValidator.MapOperationMode(enumerationMode), DataType.ArchiveBestTransferMethod, (ListingFormat)defaultActionOnExistingFiles, true, userState);
    /// <summary>
    /// Current overload: forwards to ExtractCoreAsync with the legacy flag false.
    /// </summary>
    public Task<ArchiveOperationResult> ExtractAsync(string sourcePathOrMask, string targetDirectoryPath, TransferMode traversalMode, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles, object userState = null) => ExtractCoreAsync(sourcePathOrMask, targetDirectoryPath, traversalMode, defaultTransferMethod, defaultActionOnExistingFiles, false, userState);

    /// <summary>
    /// Validates, builds the request with ArchiveOperation.Extract, then starts Step9; the target
    /// directory is carried in the argument array, not in the request.
    /// </summary>
    private Task<ArchiveOperationResult> ExtractCoreAsync(string sourcePathOrMask, string targetDirectoryPath, TransferMode traversalMode, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles, bool legacyFileEnumerationBehavior, object userState = null) {
        ValidateExtractRequest(sourcePathOrMask, targetDirectoryPath, traversalMode, defaultTransferMethod, defaultActionOnExistingFiles);
        ArchiveRequest request = CreateItemCollection(sourcePathOrMask, traversalMode, ArchiveOperation.Extract, legacyFileEnumerationBehavior);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step9, userState, new object[] { request, targetDirectoryPath, defaultTransferMethod, defaultActionOnExistingFiles });
    }

    /// <summary>
    /// The FileSet overload shares the Step9 route, using WrapItemSource to build the request.
    /// </summary>
    public Task<ArchiveOperationResult> ExtractAsync(FileSet set, string targetDirectoryPath, DataType defaultTransferMethod, ListingFormat defaultActionOnExistingFiles, object userState = null) {
        ValidateExtractSet(set, targetDirectoryPath, defaultTransferMethod, defaultActionOnExistingFiles);
        ArchiveRequest request = WrapItemSource(set);
        return StartAsync<ArchiveOperationResult>(this, AsyncOperation.Step9, userState, new object[] { request, targetDirectoryPath, defaultTransferMethod, defaultActionOnExistingFiles });
    }

    /// <summary>
    /// Lists every item type from the archive root: the null mask is replaced with
    /// settings.RootPath by the overload it calls.
    /// </summary>
    public Task<ZipItemCollection> GetItemsAsync(object userState = null) => GetItemsAsync(null, TransferMode.FileEnumeration, ItemTypeFilter.All, userState);

    [Obsolete("This method overload has been deprecated and will be removed. Use GetItems(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveItemTypes) method instead.", true), EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
    public Task<ZipItemCollection> GetItemsAsync(string archivePathOrMask, LegacyTraversalMode enumerationMode, ItemTypeFilter itemTypes, object userState = null) {
        // Validation runs on the original argument, so it has to accept a null mask, which is only
        // replaced with the root path afterwards. The legacy traversal mode is mapped twice, once
        // for validation and once for the request.
        ValidateTypedPathRequest(archivePathOrMask, EnumValidator.MapOperationMode(enumerationMode), itemTypes);
        if (archivePathOrMask == null) {
            archivePathOrMask = settings.RootPath;
        }
        // The request is built with the legacy enumeration flag set to true; Step10 hands it and
        // the item type filter to QueryItems.
        return StartAsync<ZipItemCollection>(this, AsyncOperation.Step10, userState, new object[] { CreateItemCollection(archivePathOrMask, EnumValidator.MapOperationMode(enumerationMode), ArchiveOperation.GetItems, true), itemTypes });
    }

    /// <summary>
    /// Same flow as the legacy overload, but with the caller's TransferMode used directly and the
    /// legacy flag false.
    /// </summary>
    public Task<ZipItemCollection> GetItemsAsync(string archivePathOrMask, TransferMode traversalMode, ItemTypeFilter itemTypes, object userState = null) {
        ValidateTypedPathRequest(archivePathOrMask, traversalMode, itemTypes);
        if (archivePathOrMask == null) {
            archivePathOrMask = settings.RootPath;
        }
        return StartAsync<ZipItemCollection>(this, AsyncOperation.Step10, userState, new object[] { CreateItemCollection(archivePathOrMask, traversalMode, ArchiveOperation.GetItems, false), itemTypes });
    }

    /// <summary>
    /// The FileSet is wrapped as the request directly, so no root path default applies here.
    /// </summary>
    public Task<ZipItemCollection> GetItemsAsync(FileSet set, ItemTypeFilter itemTypes, object userState = null) {
        ValidateTypedSet(set, itemTypes);
        return StartAsync<ZipItemCollection>(this, AsyncOperation.Step10, userState, new object[] { WrapItemSource(set), itemTypes });
    }

    private sealed partial class AsyncState2<T, TResult> {
        /// <summary>
        /// Per-call state set by StartAsyncOperation. Archive and Step record the target and
        /// operation; Transform is null when the call comes through StartAsync; Completion produces
        /// the task given back to the caller; ObserveException keeps the HasCompletionHandler
        /// result worked out before the operation begins.
        /// </summary>
        public ZipArchive Archive;
        public AsyncOperation Step;
        public AsyncOperationHandler<T, TResult> Transform;
        public TaskCompletionSource<T> Completion;
        public bool ObserveException;
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Rebex.IO.Compression;

#pragma warning disable RCS1141, RCS1229

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>, System.Collections.IEnumerable
{
	/// <summary>
	/// Kinds are boxed as Enum when passed around and cast back in InvokeOperation and
	/// EndOperation, so each member needs its own distinct value.
	/// </summary>
	private enum OperationKind
	{
		Save = 0,
		Load = 1,
		Delete23 = 2,
		Rename = 3,
		CopyFile = 4,
		ImportStream = 5,
		Add9 = 6,
		MoveFile = 7,
		ExportStream = 8,
		Extract12 = 9,
		GetItems6 = 10,
	}

	/// <summary>
	/// Converts the raw operation result into the task's result type. InvokeAsync passes null here,
	/// and then OnCompleted casts the raw value directly.
	/// </summary>
	private delegate TResult ResultFactory<out TResult, TRaw>(TRaw value);

	private static object InvokeOperation(object target, Enum kind, object[] args)
	{
		// Each case casts args by position, so every object[] built by the public methods must use
		// the same order. For example, Add9 expects [mask, destinationPath, transferMethod,
		// actionOnExistingFiles]. A wrong order or type throws InvalidCastException here, before
		// the core method runs.
		ZipArchive archive = (ZipArchive)target;
		switch ((OperationKind)kind)
		{
			case OperationKind.Save:
				return archive.SaveCore((ArchiveOperation)args[0], (ArchiveAction)args[1], (bool)args[2]);
			case OperationKind.Load:
				return archive.DeleteCore((string)args[0], (ArchiveAction)args[1]);
			case OperationKind.Delete23:
				return archive.FinishOperation((ItemList)args[0], (ArchiveAction)args[1]);
			case OperationKind.Rename:
				archive.RenameItem((string)args[0], (string)args[1]);
				// RenameItem returns nothing, so null is the raw result. Rename requests
				// Task<object>, so casting that null always succeeds.
				return null;
			case OperationKind.CopyFile:
				return archive.AddFileInternal((string)args[0], (string)args[1], (ActionOnExistingFiles)args[2]);
			case OperationKind.ImportStream:
				return archive.AddStreamInternal((Stream)args[0], (string)args[1], (ActionOnExistingFiles)args[2]);
			case OperationKind.Add9:
				return archive.AddFile((ItemList)args[0], (string)args[1], (TransferMethod)args[2], (ActionOnExistingFiles)args[3]);
			case OperationKind.MoveFile:
				return archive.ExtractFileCore((string)args[0], (string)args[1], (ActionOnExistingFiles)args[2]);
			case OperationKind.ExportStream:
				return archive.ExtractStreamCore((string)args[0], (Stream)args[1]);
			case OperationKind.Extract12:
				return archive.FinishOperation((ItemList)args[0], (string)args[1], (TransferMethod)args[2], (ActionOnExistingFiles)args[3]);
			case OperationKind.GetItems6:
				return archive.BuildItemCollection((ItemList)args[0], (ItemTypeFilter)args[1]);
		}

		// Reached only for a kind with no case above. Every member of OperationKind currently has
		// one.
		throw new InvalidOperationException("Invalid asynchronous method.");
	}

	private static Task<TResult> InvokeAsyncCore<TResult, TRaw>(ZipArchive archive, OperationKind operation, ResultFactory<TResult, TRaw> factory, object userToken, params object[] args)
	{
		OperationState<TResult, TRaw> state = new OperationState<TResult, TRaw>();
		state.archive = archive;
		state.operation = operation;
		state.factory = factory;
		// userToken is stored as the task's AsyncState, so callers can read it back from the
		// returned task.
		state.completion = new TaskCompletionSource<TResult>(userToken);
		state.observeFault = HasCompletionHandler(state.archive, state.operation);
		// The callback is bound to this call's own state object, so concurrent calls never share a
		// completion source.
		AsyncCallback callback = new AsyncCallback(state.OnCompleted);
		BeginOperation(true, state.archive, state.operation, callback, userToken, args);
		// Returned before the operation finishes. The task completes only through OnCompleted.
		return state.completion.Task;
	}

	/// <summary>
	/// For operations whose raw result already has the task's result type, so no conversion is
	/// needed.
	/// </summary>
	private static Task<TResult> InvokeAsync<TResult>(ZipArchive archive, OperationKind operation, object userToken, params object[] args)
	{
		return InvokeAsyncCore<TResult, TResult>(archive, operation, null, userToken, args);
	}

	/// <summary>
	/// Starts asynchronous saving of archive changes.
	/// </summary>
	public Task Save(ArchiveAction action, object userToken = null)
	{
		// commit is always true from this entry point. The Task<bool> is returned as a plain Task,
		// so callers do not see the bool.
		return SaveInternal(ArchiveOperation.Save, action, true, userToken);
	}

	private Task<bool> SaveInternal(ArchiveOperation operation, ArchiveAction action, bool commit, object userToken = null)
	{
		// Any exception from this check reaches the caller synchronously instead of through the
		// returned task.
		ValidateSaveAction(action);

		return InvokeAsync<bool>(this, OperationKind.Save, userToken, new object[] { operation, action, commit });
	}

	/// <summary>
	/// Starts asynchronous deletion of one file from the archive.
	/// </summary>
	/// <param name="path">Path to the file to be deleted.</param>
	/// <param name="action">Specifies how archive changes are saved.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> Load(string path, ArchiveAction action, object userToken = null)
	{
		// As in every entry point here, the argument check runs on the caller's thread before
		// anything starts. Its exceptions throw directly from this call rather than faulting the
		// task.
		DeleteFile(path, ArchiveMode.MatchFilesShallow, action);

		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Load, userToken, new object[] { path, action });
	}

	/// <summary>
	/// Starts asynchronous deletion of files from the archive, defined by specified traversal mode.
	/// </summary>
	/// <param name="path">Path to the base directory for deletion or path to the directory which should be deleted itself.</param>
	/// <param name="traversalMode">Specifies which subdirectories should be traversed during deletion.</param>
	/// <param name="action">Specifies how archive changes are saved.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	public Task<ArchiveOperationResult> Delete22(string path, LegacyTraversalMode traversalMode, ArchiveAction action, object userToken = null)
	{
		// The LegacyTraversalMode value is converted to ArchiveMode first. obsoleteApiUsed is passed
		// as true so the entry list is built the way the legacy overload expects.
		return DeleteInternal(path, ArgumentValidator2.ConvertFileMode(traversalMode), action, true, userToken);
	}

	/// <summary>
	/// Starts asynchronous deletion of files from the archive, defined by specified traversal mode.
	/// </summary>
	/// <param name="path">Path to the base directory for deletion or path to the file which should be deleted itself.</param>
	/// <param name="mode">Specifies which subdirectories should be traversed during deletion.</param>
	/// <param name="action">Specifies how archive changes are saved.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> Delete21(string path, ArchiveMode mode, ArchiveAction action, object userToken = null)
	{
		// Same path as the legacy overload, but with obsoleteApiUsed false.
		return DeleteInternal(path, mode, action, false, userToken);
	}

	private Task<ArchiveOperationResult> DeleteInternal(string path, ArchiveMode mode, ArchiveAction action, bool obsoleteApiUsed, object userToken = null)
	{
		// Checked before the entry list is built, so invalid input throws here and no list is
		// created.
		DeleteFile(path, mode, action);

		// obsoleteApiUsed is only forwarded to CreateEntryList and has no other effect in this
		// method.
		ItemList mask = CreateEntryList(path, mode, ArchiveOperation.Delete, obsoleteApiUsed);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Delete23, userToken, new object[] { mask, action });
	}

	/// <summary>
	/// Starts asynchronous deletion of the files in file list from the archive.
	/// </summary>
	/// <param name="fileList">Files to be deleted.</param>
	/// <param name="action">Specifies how archive changes are saved.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Delete(Rebex.IO.FileSet, Rebex.IO.Compression.ArchiveSaveAction) method instead.", true)]
	public Task<ArchiveOperationResult> Delete20(ArchiveFileList fileList, ArchiveAction action, object userToken = null)
	{
		DeleteFiles(fileList, action);

		// Legacy file lists are turned into entries by CreateEntriesFromPaths. File sets are
		// wrapped directly instead.
		ItemList mask = CreateEntriesFromPaths(fileList, ArchiveOperation.Delete);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Delete23, userToken, new object[] { mask, action });
	}

	/// <summary>
	/// Starts asynchronous deletion of the files in file set from the archive.
	/// </summary>
	/// <param name="fileSet">Files to be deleted.</param>
	/// <param name="action">Specifies how archive changes are saved.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> Delete19(FileSet fileSet, ArchiveAction action, object userToken = null)
	{
		DeleteSet(fileSet, action);

		// The file set is wrapped as given, with no path or traversal mode applied.
		ItemList mask = WrapSet(fileSet);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Delete23, userToken, new object[] { mask, action });
	}

	/// <summary>
	/// Starts asynchronous renaming of an item in the archive.
	/// </summary>
	/// <param name="path">Path to the item to be renamed.</param>
	/// <param name="newPath">New path of the item.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task Rename(string path, string newPath, object userToken = null)
	{
		// Both paths are checked before the operation starts. RenameItem's null result is why this
		// returns a plain Task.
		ValidateMove(path, newPath);
		return InvokeAsync<object>(this, OperationKind.Rename, userToken, new object[] { path, newPath });
	}

	/// <summary>
	/// Starts asynchronous compression of one file into the archive at the specified path.
	/// </summary>
	/// <param name="sourcePath">Path to the file that should be compressed.</param>
	/// <param name="destinationPath">Path of the destination file inside the archive.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> CopyFile(string sourcePath, string destinationPath, object userToken = null)
	{
		// Existing entries are overwritten by default.
		return CopyFile(sourcePath, destinationPath, ActionOnExistingFiles.OverwriteAll, userToken);
	}

	/// <summary>
	/// Starts asynchronous compression of one file into the archive at the specified path.
	/// </summary>
	/// <param name="sourcePath">Path to the file that should be compressed.</param>
	/// <param name="destinationPath">Path of the destination file inside the archive.</param>
	/// <param name="actionOnExistingFiles">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> CopyFile(string sourcePath, string destinationPath, ActionOnExistingFiles actionOnExistingFiles, object userToken = null)
	{
		ValidateAddFile(sourcePath, destinationPath, actionOnExistingFiles);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.CopyFile, userToken, new object[] { sourcePath, destinationPath, actionOnExistingFiles });
	}

	/// <summary>
	/// Starts asynchronous compression of stream content into the archive at the specified path.
	/// </summary>
	/// <param name="sourceStream">Stream whose content should be compressed.</param>
	/// <param name="destinationPath">Path of the destination file inside the archive.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> ImportStream(Stream sourceStream, string destinationPath, object userToken = null)
	{
		// Existing entries are overwritten by default.
		return ImportStream(sourceStream, destinationPath, ActionOnExistingFiles.OverwriteAll, userToken);
	}

	/// <summary>
	/// Starts asynchronous compression of stream content into the archive at the specified path.
	/// </summary>
	/// <param name="sourceStream">Stream whose content should be compressed.</param>
	/// <param name="destinationPath">Path of the destination file inside the archive.</param>
	/// <param name="actionOnExistingFiles">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> ImportStream(Stream sourceStream, string destinationPath, ActionOnExistingFiles actionOnExistingFiles, object userToken = null)
	{
		// The stream is only checked here. It is read later by the background operation, so it
		// must stay open until the task completes.
		ValidateAddStream(sourceStream, destinationPath, actionOnExistingFiles);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.ImportStream, userToken, new object[] { sourceStream, destinationPath, actionOnExistingFiles });
	}

	/// <summary>
	/// Starts asynchronous compression of the files in file list.
	/// </summary>
	/// <param name="fileList">Set of files which should be compressed.</param>
	/// <param name="destinationPath">Path of the destination file inside the archive.</param>
	/// <param name="copyMode">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	[Obsolete("This method overload has been deprecated and will be removed. Use Add(Rebex.IO.FileSet, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public Task<ArchiveOperationResult> Add8(ArchiveFileList fileList, string destinationPath, LegacyActionOnExisting copyMode, object userToken = null)
	{
		// LegacyActionOnExisting is cast numerically to ActionOnExistingFiles, so the two enums must keep
		// matching values member for member. The transfer method is always Copy in this overload.
		AddFiles(fileList, destinationPath, TransferMethod.Copy, (ActionOnExistingFiles)copyMode);

		ItemList mask = CreateEntriesFromPaths(fileList, ArchiveOperation.Add);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Add9, userToken, new object[] { mask, destinationPath, TransferMethod.Copy, (ActionOnExistingFiles)copyMode });
	}

	/// <summary>
	/// Starts asynchronous compression of the files in the directory and its subdirectories defined by specified traversal mode.
	/// </summary>
	/// <param name="sourcePath">Path to the base directory for compression.</param>
	/// <param name="destinationPath">Path of the destination file inside the archive.</param>
	/// <param name="traversalMode">Specifies which subdirectories should be traversed during compression.</param>
	/// <param name="copyMode">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	[Browsable(false)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Add(string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public Task<ArchiveOperationResult> Add7(string sourcePath, string destinationPath, LegacyTraversalMode traversalMode, LegacyActionOnExisting copyMode, object userToken = null)
	{
		// The same numeric LegacyActionOnExisting cast applies, and the transfer method is fixed to Copy.
		return AddInternal(sourcePath, destinationPath, ArgumentValidator2.ConvertFileMode(traversalMode), TransferMethod.Copy, (ActionOnExistingFiles)copyMode, true, userToken);
	}

	/// <summary>
	/// Starts asynchronous compression of the files in the directory and its subdirectories defined by specified traversal mode.
	/// </summary>
	/// <param name="sourcePath">Path to the base directory for compression.</param>
	/// <param name="destinationPath">Path of the destination file inside the archive.</param>
	/// <param name="mode">Specifies which subdirectories should be traversed during compression.</param>
	/// <param name="transferMethod">How the source files should be handled.</param>
	/// <param name="actionOnExistingFiles">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> Add6(string sourcePath, string destinationPath, ArchiveMode mode, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles, object userToken = null)
	{
		return AddInternal(sourcePath, destinationPath, mode, transferMethod, actionOnExistingFiles, false, userToken);
	}

	private Task<ArchiveOperationResult> AddInternal(string sourcePath, string destinationPath, ArchiveMode mode, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles, bool obsoleteApiUsed, object userToken = null)
	{
		AddFile(sourcePath, destinationPath, mode, transferMethod, actionOnExistingFiles);

		// Built from the source path and mode. The destination path and options travel separately
		// in args.
		ItemList mask = CreateEntryList(sourcePath, mode, ArchiveOperation.Add, obsoleteApiUsed);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Add9, userToken, new object[] { mask, destinationPath, transferMethod, actionOnExistingFiles });
	}

	/// <summary>
	/// Starts asynchronous compression of the files in file set.
	/// </summary>
	/// <param name="fileSet">Set of files which should be compressed.</param>
	/// <param name="destinationPath">Path of the destination file inside the archive.</param>
	/// <param name="transferMethod">How the source files should be handled.</param>
	/// <param name="actionOnExistingFiles">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> Add5(FileSet fileSet, string destinationPath, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles, object userToken = null)
	{
		AddSet(fileSet, destinationPath, transferMethod, actionOnExistingFiles);

		ItemList mask = WrapSet(fileSet);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Add9, userToken, new object[] { mask, destinationPath, transferMethod, actionOnExistingFiles });
	}

	/// <summary>
	/// Starts asynchronous extraction of one file from the archive into a local file.
	/// </summary>
	/// <param name="sourcePath">Path to the item that should be moved.</param>
	/// <param name="destinationPath">Path of the local file the item is extracted to.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> MoveFile(string sourcePath, string destinationPath, object userToken = null)
	{
		// Existing entries are overwritten by default.
		return MoveFile(sourcePath, destinationPath, ActionOnExistingFiles.OverwriteAll, userToken);
	}

	/// <summary>
	/// Starts asynchronous extraction of one file from the archive into a local file.
	/// </summary>
	/// <param name="sourcePath">Path to the item that should be moved.</param>
	/// <param name="destinationPath">Path of the local file the item is extracted to.</param>
	/// <param name="actionOnExistingFiles">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> MoveFile(string sourcePath, string destinationPath, ActionOnExistingFiles actionOnExistingFiles, object userToken = null)
	{
		ValidateExtractParameters(sourcePath, destinationPath, actionOnExistingFiles);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.MoveFile, userToken, new object[] { sourcePath, destinationPath, actionOnExistingFiles });
	}

	/// <summary>
	/// Starts asynchronous extraction of one file from the archive into a stream.
	/// </summary>
	/// <param name="sourcePath">Path to the file that should be extracted.</param>
	/// <param name="destinationStream">Stream the file content is written to.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> ExportStream(string sourcePath, Stream destinationStream, object userToken = null)
	{
		// The destination stream is written by the background operation, so it must stay open
		// until the task completes.
		ValidateExtractParameters(sourcePath, destinationStream);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.ExportStream, userToken, new object[] { sourcePath, destinationStream });
	}

	/// <summary>
	/// Starts asynchronous extraction of the files in file list.
	/// </summary>
	/// <param name="fileList">Set of files which should be extracted.</param>
	/// <param name="destinationPath">Destination path where the files should be extracted.</param>
	/// <param name="copyMode">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use Extract(Rebex.IO.FileSet, string, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	[Browsable(false)]
	public Task<ArchiveOperationResult> Extract11(ArchiveFileList fileList, string destinationPath, LegacyActionOnExisting copyMode, object userToken = null)
	{
		// The same numeric LegacyActionOnExisting cast applies, and the transfer method is fixed to Copy.
		ExtractFiles(fileList, destinationPath, TransferMethod.Copy, (ActionOnExistingFiles)copyMode);

		ItemList mask = CreateEntriesFromPaths(fileList, ArchiveOperation.Extract);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Extract12, userToken, new object[] { mask, destinationPath, TransferMethod.Copy, (ActionOnExistingFiles)copyMode });
	}

	/// <summary>
	/// Starts asynchronous extraction of the directory content defined by specified traversal mode.
	/// </summary>
	/// <param name="sourcePath">Path to the directory that should be extracted.</param>
	/// <param name="destinationPath">Destination path where the files should be extracted.</param>
	/// <param name="traversalMode">Specifies which subdirectories should be traversed during extraction.</param>
	/// <param name="copyMode">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	[Obsolete("This method overload has been deprecated and will be removed. Use Extract(string, string, Rebex.IO.TraversalMode, Rebex.IO.TransferMethod, Rebex.IO.ActionOnExistingFiles) method instead.", true)]
	[Browsable(false)]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public Task<ArchiveOperationResult> Extract10(string sourcePath, string destinationPath, LegacyTraversalMode traversalMode, LegacyActionOnExisting copyMode, object userToken = null)
	{
		// The same numeric LegacyActionOnExisting cast applies, and the transfer method is fixed to Copy.
		return ExtractInternal(sourcePath, destinationPath, ArgumentValidator2.ConvertFileMode(traversalMode), TransferMethod.Copy, (ActionOnExistingFiles)copyMode, true, userToken);
	}

	/// <summary>
	/// Starts asynchronous extraction of the directory content defined by specified traversal mode.
	/// </summary>
	/// <param name="sourcePath">Path to the directory that should be extracted.</param>
	/// <param name="destinationPath">Destination path where the files should be extracted.</param>
	/// <param name="mode">Specifies which subdirectories should be traversed during extraction.</param>
	/// <param name="transferMethod">How the source files should be handled.</param>
	/// <param name="actionOnExistingFiles">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> Extract9(string sourcePath, string destinationPath, ArchiveMode mode, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles, object userToken = null)
	{
		return ExtractInternal(sourcePath, destinationPath, mode, transferMethod, actionOnExistingFiles, false, userToken);
	}

	private Task<ArchiveOperationResult> ExtractInternal(string sourcePath, string destinationPath, ArchiveMode mode, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles, bool obsoleteApiUsed, object userToken = null)
	{
		ExtractFile(sourcePath, destinationPath, mode, transferMethod, actionOnExistingFiles);

		ItemList mask = CreateEntryList(sourcePath, mode, ArchiveOperation.Extract, obsoleteApiUsed);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Extract12, userToken, new object[] { mask, destinationPath, transferMethod, actionOnExistingFiles });
	}

	/// <summary>
	/// Starts asynchronous extraction of the files in file set.
	/// </summary>
	/// <param name="fileSet">Set of files which should be extracted.</param>
	/// <param name="destinationPath">Destination path where the files should be extracted.</param>
	/// <param name="transferMethod">How the source files should be handled.</param>
	/// <param name="actionOnExistingFiles">Action to be performed when source file and destination file are competing.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ArchiveOperationResult> Extract8(FileSet fileSet, string destinationPath, TransferMethod transferMethod, ActionOnExistingFiles actionOnExistingFiles, object userToken = null)
	{
		ExtractSet(fileSet, destinationPath, transferMethod, actionOnExistingFiles);

		ItemList mask = WrapSet(fileSet);
		return InvokeAsync<ArchiveOperationResult>(this, OperationKind.Extract12, userToken, new object[] { mask, destinationPath, transferMethod, actionOnExistingFiles });
	}

	/// <summary>
	/// Starts asynchronous enumeration of items in the archive.
	/// </summary>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ZipItemCollection> GetItems5(object userToken = null)
	{
		// With no path, the listing covers all depths and both files and directories.
		return GetItemsInternal(null, ArchiveMode.Recursive, ItemTypeFilter.FilesAndDirectories, userToken);
	}

	/// <summary>
	/// Starts asynchronous enumeration of items with specified criteria in the archive.
	/// </summary>
	/// <param name="sourcePath">Path to the target folder for enumeration.</param>
	/// <param name="traversalMode">Specifies which subfolders should be traversed during enumeration.</param>
	/// <param name="itemTypes">Type of the items (folders or files) that should be enumerated.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("This method overload has been deprecated and will be removed. Use GetItems(string, Rebex.IO.TraversalMode, Rebex.IO.Compression.ArchiveItemTypes) method instead.", true)]
	[Browsable(false)]
	public Task<ZipItemCollection> GetItems4(string sourcePath, LegacyTraversalMode traversalMode, ItemTypeFilter itemTypes, object userToken = null)
	{
		// The check sees the caller's sourcePath, including null.
		RemoveFile(sourcePath, ArgumentValidator2.ConvertFileMode(traversalMode), itemTypes);

		if (sourcePath == null)
		{
			// Only after the check is a null path replaced with options.PrimarySeparator, and that
			// separator is what the entry list is built from.
			sourcePath = options.PrimarySeparator;
		}
		// ConvertFileMode is applied again here to build the list, with obsoleteApiUsed set to
		// true.
		return InvokeAsync<ZipItemCollection>(this, OperationKind.GetItems6, userToken, new object[] { CreateEntryList(sourcePath, ArgumentValidator2.ConvertFileMode(traversalMode), ArchiveOperation.GetItems, true), itemTypes });
	}

	/// <summary>
	/// Starts asynchronous enumeration of items with specified criteria in the archive.
	/// </summary>
	/// <param name="sourcePath">Path to the target folder for enumeration.</param>
	/// <param name="mode">Specifies which subfolders should be traversed during enumeration.</param>
	/// <param name="itemTypes">Type of the items (folders or files) that should be enumerated.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ZipItemCollection> GetItemsInternal(string sourcePath, ArchiveMode mode, ItemTypeFilter itemTypes, object userToken = null)
	{
		// The check sees the caller's sourcePath, including null.
		RemoveFile(sourcePath, mode, itemTypes);

		if (sourcePath == null)
		{
			// Only after the check is a null path replaced with options.PrimarySeparator, and that
			// separator is what the entry list is built from.
			sourcePath = options.PrimarySeparator;
		}
		return InvokeAsync<ZipItemCollection>(this, OperationKind.GetItems6, userToken, new object[] { CreateEntryList(sourcePath, mode, ArchiveOperation.GetItems, false), itemTypes });
	}

	/// <summary>
	/// Starts asynchronous enumeration of items in the file set.
	/// </summary>
	/// <param name="fileSet">Set of files for which enumeration will be returned.</param>
	/// <param name="itemTypes">Type of the items (folders or files) that should be enumerated.</param>
	/// <param name="userToken">
	/// General user context to be passed to the operation-complete event.
	/// This can be any user-defined object.
	/// </param>
	public Task<ZipItemCollection> GetItems3(FileSet fileSet, ItemTypeFilter itemTypes, object userToken = null)
	{
		// File-set listings skip the path-to-list step. The set is wrapped exactly as given.
		RemoveSet(fileSet, itemTypes);
		return InvokeAsync<ZipItemCollection>(this, OperationKind.GetItems6, userToken, new object[] { WrapSet(fileSet), itemTypes });
	}

	/// <summary>
	/// Holds one call's state from start to completion. Each call creates a fresh instance.
	/// </summary>
	private sealed class OperationState<TResult, TRaw>
	{
		public ZipArchive archive;
		public OperationKind operation;
		public ResultFactory<TResult, TRaw> factory;
		public TaskCompletionSource<TResult> completion;
		public bool observeFault;

		internal void OnCompleted(IAsyncResult result)
		{
			try
			{
				Exception error;
				// A failure of the operation itself comes back in error. Exceptions that
				// EndOperation throws on its own are handled by the catch clauses.
				object value = ZipArchive.EndOperation(result, archive, null, out error, new Enum[] { operation });
				if (error == null)
				{
					TResult converted;
					if (factory != null)
					{
						converted = factory((TRaw)value);
					}
					else
					{
						// With no factory, the raw value is cast or unboxed straight to TResult,
						// so the core method's return type must match the type the public method
						// asks for. A null raw value with a value-type TResult throws here and is
						// handled by the catch below.
						converted = (TResult)value;
					}
					// The TrySet variants ignore a second completion attempt instead of throwing
					// InvalidOperationException. This matters if a handler below runs after the
					// task has already been completed.
					completion.TrySetResult(converted);
				}
				else if (error is OperationCanceledException)
				{
					// Cancellation leaves the task Canceled rather than Faulted, so awaiting it
					// throws TaskCanceledException and not the original
					// OperationCanceledException.
					completion.TrySetCanceled();
				}
				else
				{
					completion.TrySetException(error);
				}
			}
			catch (OperationCanceledException)
			{
				// Exceptions thrown by EndOperation, by the factory or by the cast end up in these
				// handlers, so the task is always completed one way or another. A thrown
				// OperationCanceledException still ends as Canceled, matching the error path
				// above.
				completion.TrySetCanceled();
			}
			catch (Exception ex)
			{
				completion.TrySetException(ex);
			}

			// observeFault was fixed when the call started, from HasCompletionHandler for this
			// archive and operation. It is not re-read here.
			if (observeFault)
			{
				// Reading Exception marks a fault as observed. Without this, a faulted task the
				// caller never awaits raises TaskScheduler.UnobservedTaskException when it is
				// finalized. On a task that completed normally or was canceled, the property just
				// returns null.
				_ = completion.Task.Exception;
			}
		}
	}
}

/// <summary>
/// Entry filter for a single archive operation, built either from a file set or from a path, a
/// traversal mode and archive options.
/// </summary>
internal class ArchiveOperationContext : Folder
{
	/// <summary>
	/// Assigned only by the path constructor. The file-set constructor leaves it null.
	/// </summary>
	private ArchiveOptions options;

	public ArchiveOperationContext(FileSet fileSet)
		: base(fileSet)
	{
	}

	public ArchiveOperationContext(ArchiveOptions options, string sourcePath, ArchiveMode mode, ArchiveOperation operation, bool exactMask)
		: base(exactMask)
	{
		this.options = options;
		// Each supported operation maps to the transfer action passed to the base. Any other
		// operation, such as Save, throws ZipException with InternalError.
		switch (operation)
		{
			case ArchiveOperation.GetItems:
				setOperationParams(sourcePath, mode, Rebex.IO.TransferAction.Listing);
				break;
			case ArchiveOperation.Add:
				setOperationParams(sourcePath, mode, Rebex.IO.TransferAction.Uploading);
				break;
			case ArchiveOperation.Extract:
				setOperationParams(sourcePath, mode, Rebex.IO.TransferAction.Downloading);
				break;
			case ArchiveOperation.Delete:
				setOperationParams(sourcePath, mode, Rebex.IO.TransferAction.Deleting);
				break;
			default:
				throw new ZipException("Invalid operation ID.", ArchiveProblemType.InternalError);
		}
		// Applied after the operation parameters are set. options must be non-null here, or this
		// line throws NullReferenceException.
		settings.TrimLeadingSeparators = options.TrimLeadingSeparators;
	}

	/// <summary>
	/// Separators come from the options given to the path constructor.
	/// </summary>
	protected override char[] PathSeparators { get { return this.options.Separators; } }

	/// <summary>
	/// A path that is not given defaults to the options' primary separator.
	/// </summary>
	protected override string DefaultPath { get { return this.options.PrimarySeparator; } }
}

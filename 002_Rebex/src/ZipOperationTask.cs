using Rebex.IO;
using Rebex.IO.Compression;

#region ZipOperationTask

/// <summary>
/// Handles archive operations
/// (e.g. adding or extracting).
/// </summary>
internal class ZipOperationTask : IItemSource
{
    private ArchiveSettings archiveSettings;

    /// <summary>
    /// Initializes a new instance of the <see cref="ZipOperationTask"/> class.
    /// </summary>
    /// <param name="fileSet">Set of files to process.</param>
    public ZipOperationTask(FileSet fileSet) : base(fileSet) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ZipOperationTask"/> class.
    /// </summary>
    /// <param name="settings">Settings of the archive.</param>
    /// <param name="rootPath">Current folder for this instance.</param>
    /// <param name="mode">Transfer mode.</param>
    /// <param name="operation">Archive operation to perform.</param>
    /// <param name="calledFromSyncMethod">True if this instance is constructed
    /// from SYNCHRONOUS method of its parent object.</param>
    public ZipOperationTask(ArchiveSettings settings, string rootPath, TransferMode mode, ArchiveOperation operation,
        bool calledFromSyncMethod)
        : base(calledFromSyncMethod)
    {
        archiveSettings = settings;
        // Each archive operation maps to one transfer action; an unknown operation fails here with
        // an internal error instead of starting an undefined run.
        switch (operation)
        {
            case ArchiveOperation.Add:
                Initialize(rootPath, mode, TransferAction.Uploading);
                break;
            case ArchiveOperation.Extract:
                Initialize(rootPath, mode, TransferAction.Downloading);
                break;
            case ArchiveOperation.Delete:
                Initialize(rootPath, mode, TransferAction.Deleting);
                break;
            case ArchiveOperation.GetItems:
                Initialize(rootPath, mode, TransferAction.Listing);
                break;
            default:
                throw new ZipException("Invalid operation ID.", ArchiveProblemType.InternalError);
        }
        // Copies the archive's options into the context after Initialize, so they apply to the
        // operation being prepared.
        Context.Options = settings.Options;
    }

    #region IItemSource overriden members

    /// <summary>
    /// Paths in this archive are split on the archive's own directory separator characters rather
    /// than the platform ones.
    /// </summary>
    protected override char[] Separators
    {
        get
        {
            return archiveSettings.DirectorySeparatorChars;
        }
    }

    /// <summary>
    /// Paths are joined with the archive's separator string, so built paths use the same separator
    /// the archive reads back.
    /// </summary>
    protected override string Separator
    {
        get
        {
            return archiveSettings.DirectorySeparatorString;
        }
    }
    #endregion      // IItemSource overriden members
}
#endregion      // ZipOperationTask

/// <summary>
/// Steps of a transfer reported to ReportProgress; the values are those of ArchiveOperationStep,
/// which the archive's progress events take them as.
/// </summary>
internal enum TransferProgress : int
{
	HierarchyRetrieving = 1,
	HierarchyRetrieved = 2,
	FileProcessing = 5,
	FileProcessed = 6,
	FileSkipped = 7,
	DirectoryCreated = 10,
	FileDeleted = 14,
	DirectoryDeleted = 15,
}

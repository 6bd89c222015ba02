/*
 * Defines the public archive enums: item types, operations and their progress steps, password and
 * problem reasons with the actions a handler can choose, compression methods and encryption
 * algorithms. ArchivePasswordActions and ArchiveProblemActions are flag sets whose actions combine
 * with OR. The others carry no Flags attribute.
 */
using System;

namespace Rebex.IO.Compression
{
	/// <summary>
	/// The values are powers of two, but the enum has no Flags attribute, so a combined value
	/// prints as a number rather than a list of names.
	/// </summary>
	public enum ArchiveItemType : int
	{
		File = 1,
		Directory = 2,
		Unknown = 4,
		Link = 8,
	}

	public enum ArchiveOperation : int
	{
		None = 0,
		Add = 1,
		Extract = 2,
		Delete = 3,
		Save = 4,
		Close = 5,
		GetItems = 6,
		Validate = 7,
	}

	public enum ArchiveOperationStep : int
	{
		HierarchyRetrieving = 1,
		HierarchyRetrieved = 2,
		HierarchyRetrievalFailed = 3,
		FileChecking = 4,
		FileProcessing = 5,
		FileProcessed = 6,
		FileSkipped = 7,
		FileProcessingFailed = 8,
		DirectoryChecking = 9,
		DirectoryCreated = 10,
		DirectorySkipped = 11,
		DirectoryCreationFailed = 12,
		FileDataBlockProcessed = 13,
		FileDeleted = 14,
		DirectoryDeleted = 15,
		DirectoryRetrievalStarted = 16,
		DirectoryRetrieved = 17,
		DirectoryRetrievalSkipped = 18,
		DirectoryRetrievalFailed = 19,
		// Saving the archive at its close, reported as one step range by ZipProgressChangedEventArgs.
		ArchiveSaving = 20,
		ArchiveSaved = 21,
	}

	[Flags]
	public enum ArchivePasswordActions : int
	{
		UsePassword = 1,
		SkipFile = 2,
		Cancel = 4,
	}

	public enum ArchivePasswordReason : int
	{
		PasswordRequired = 0,
		IncorrectPasswordOrCorruptedData = 1,
	}

	/// <summary>
	/// No action uses 2 or 512. ThrowException sits alone at 32768, so OR-ing it with any other
	/// action keeps both bits.
	/// </summary>
	[Flags]
	public enum ArchiveProblemActions : int
	{
		Skip = 1,
		Overwrite = 4,
		OverwriteIfOlder = 8,
		OverwriteIfDifferentSize = 16,
		OverwriteIfDifferentChecksum = 1024,
		Rename = 32,
		Retry = 64,
		FollowLink = 128,
		Cancel = 256,
		ThrowException = 32768,
	}

	/// <summary>
	/// Codes run from 1 to 17, then from 100 to 109, then 999 and 1000. The numbers in the gaps
	/// have no name.
	/// </summary>
	public enum ArchiveProblemType : int
	{
		FileExists = 1,
		LinkDetected = 2,
		InfiniteLoopDetected = 3,
		CannotCreateDirectory = 4,
		CannotProcessFile = 5,
		CannotReadFromDirectory = 6,
		CannotFindFile = 7,
		FileNameIsInvalid = 8,
		DirectoryNameIsInvalid = 9,
		CannotFindDirectory = 10,
		CannotFindLink = 11,
		CannotResolveLink = 12,
		NotFileOrDirectory = 13,
		OperationCanceled = 14,
		UnsupportedFeature = 15,
		CannotDeleteFile = 16,
		CannotDeleteDirectory = 17,
		OperationFailure = 100,
		AnotherOperationPending = 101,
		CorruptedArchive = 102,
		CrcCheckFailed = 103,
		ItemNotFound = 104,
		InvalidPath = 105,
		CannotDeleteNotEmptyDirectory = 106,
		CannotOpenArchiveForWriting = 107,
		IncorrectPasswordOrCorruptedData = 108,
		PasswordInconsistence = 109,
		InternalError = 999,
		DemoExpired = 1000,
	}

	public enum CompressionMethod : int
	{
		NoCompression = 0,
		Deflate = 8,
		EnhancedDeflate = 9,

		// The names under which the server's ZIP streams use these methods.
		Store = NoCompression,
		Stored = NoCompression,
		Deflate64 = EnhancedDeflate,
	}

	public enum EncryptionAlgorithm : int
	{
		None = 0,
		Unknown = 1,
		Aes128 = 2,
		Aes192 = 3,
		Aes256 = 4,
		Zip20 = 5,
	}
}

using System;

/// <summary>
/// Failure is 0, so an error without a code reads as a plain failure. The not-found names are
/// one code, and so are the already-exists names, so callers that test one of them match all.
/// </summary>
internal enum FileSystemErrorCode : int
{
	Failure = 0,
	NotFound = 1,
	FileNotFound = NotFound,
	DirectoryNotFound = NotFound,
	PathNotFound = NotFound,
	AlreadyExists = 2,
	FileExists = AlreadyExists,
	TargetExists = 3,
	AccessDenied = 4,
	Unauthorized = 5,
	ReadOnly = 6,
	InvalidPath = 7,
	InvalidHandle = 8,
	DirectoryNotEmpty = 9,
	NotSupported = 10,
	ReadFailed = 11,
	WriteFailed = 12,
	SeekFailed = 13,
	IOError = 14,
	ProviderError = 15,
	OperationCanceled = 16,
}

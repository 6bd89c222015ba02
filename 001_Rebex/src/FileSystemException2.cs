using System;

/// <summary>
/// Error of a file system operation, with its code and the native error code of the platform
/// (0 when none).
/// </summary>
internal class FileSystemException2 : Exception
{
	private readonly FileSystemErrorCode errorCode;
	private readonly int nativeErrorCode;

	/// <summary>
	/// A native error code of 0 means none.
	/// </summary>
	public FileSystemException2(FileSystemErrorCode errorCode)
		: this(errorCode, 0, GetMessage(errorCode), null)
	{
	}

	public FileSystemException2(FileSystemErrorCode errorCode, string message)
		: this(errorCode, 0, message, null)
	{
	}

	/// <summary>
	/// A null message falls back to the code's default text, so Message is never null here.
	/// </summary>
	public FileSystemException2(FileSystemErrorCode errorCode, int nativeErrorCode, string message, Exception innerException)
		: base(message ?? GetMessage(errorCode), innerException)
	{
		this.errorCode = errorCode;
		this.nativeErrorCode = nativeErrorCode;
	}

	public FileSystemErrorCode ErrorCode => errorCode;

	public int NativeErrorCode => nativeErrorCode;

	/// <summary>
	/// Every code gets text; codes not listed, including ones added later to the enum, get the
	/// generic "Failure.".
	/// </summary>
	internal static string GetMessage(FileSystemErrorCode errorCode)
	{
		switch (errorCode)
		{
			case FileSystemErrorCode.NotFound: return "No such file or directory.";
			case FileSystemErrorCode.AlreadyExists: return "File already exists.";
			case FileSystemErrorCode.TargetExists: return "Target already exists.";
			case FileSystemErrorCode.AccessDenied: return "Access denied.";
			case FileSystemErrorCode.Unauthorized: return "Not authorized.";
			case FileSystemErrorCode.ReadOnly: return "The file system is read-only.";
			case FileSystemErrorCode.InvalidPath: return "Invalid path.";
			case FileSystemErrorCode.InvalidHandle: return "Invalid handle.";
			case FileSystemErrorCode.DirectoryNotEmpty: return "Directory not empty.";
			case FileSystemErrorCode.NotSupported: return "Operation not supported.";
			case FileSystemErrorCode.ReadFailed: return "Read failed.";
			case FileSystemErrorCode.WriteFailed: return "Write failed.";
			case FileSystemErrorCode.SeekFailed: return "Seek failed.";
			case FileSystemErrorCode.IOError: return "I/O error.";
			case FileSystemErrorCode.ProviderError: return "File system provider error.";
			case FileSystemErrorCode.OperationCanceled: return "Operation canceled.";
			// Catches codes without specific text.
			default: return "Failure.";
		}
	}
}

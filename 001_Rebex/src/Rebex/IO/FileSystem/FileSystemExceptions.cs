/*
 * Declares three serializable exceptions derived from FileSystemException, for a read-only file
 * system, a canceled operation and an unbounded recursive call. Each adds no members and offers
 * four constructors that pass their arguments to the base, so it carries only the base's message
 * and inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace Rebex.IO.FileSystem
{
	[Serializable]
	public class FileSystemIsReadOnlyException : FileSystemException
	{
		public FileSystemIsReadOnlyException()
		{
		}

		public FileSystemIsReadOnlyException(string message) : base(message)
		{
		}

		public FileSystemIsReadOnlyException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Used when a serialized instance is read back; the base restores all its state from the
		/// given info.
		/// </summary>
		protected FileSystemIsReadOnlyException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class FileSystemOperationCanceledException : FileSystemException
	{
		public FileSystemOperationCanceledException()
		{
		}

		public FileSystemOperationCanceledException(string message) : base(message)
		{
		}

		public FileSystemOperationCanceledException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected FileSystemOperationCanceledException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class FileSystemUnboundedRecursiveCallException : FileSystemException
	{
		public FileSystemUnboundedRecursiveCallException()
		{
		}

		public FileSystemUnboundedRecursiveCallException(string message) : base(message)
		{
		}

		public FileSystemUnboundedRecursiveCallException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected FileSystemUnboundedRecursiveCallException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}

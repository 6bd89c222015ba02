/*
 * Exception type derived from FileSystemException and named for a file system operation that was
 * canceled. Each constructor only forwards its arguments to the matching base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Rebex.IO.FileSystem
{
    [Serializable]
    public class FileSystemOperationCanceledException : FileSystemException
    {
        public FileSystemOperationCanceledException()
        {
        }

        public FileSystemOperationCanceledException(string message) :
            base(message)
        {
        }

        public FileSystemOperationCanceledException(string message, Exception innerException) :
            base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that the Serializable attribute relies on; it restores state
        /// through the base class.
        /// </summary>
        protected FileSystemOperationCanceledException(
            SerializationInfo info, StreamingContext context) :
                base(info, context)
        {
        }
    }
}

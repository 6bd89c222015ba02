/*
 * Exception type derived from FileSystemException and named for recursion without a bound inside a
 * file system operation. Each constructor only forwards its arguments to the matching base
 * constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Rebex.IO.FileSystem
{
    [Serializable]
    public class FileSystemUnboundedRecursiveCallException : FileSystemException
    {
        public FileSystemUnboundedRecursiveCallException()
        {
        }

        public FileSystemUnboundedRecursiveCallException(string message) :
            base(message)
        {
        }

        public FileSystemUnboundedRecursiveCallException(string message, Exception innerException) :
            base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that the Serializable attribute relies on; it restores state
        /// through the base class.
        /// </summary>
        protected FileSystemUnboundedRecursiveCallException(
            SerializationInfo info, StreamingContext context) :
                base(info, context)
        {
        }
    }
}

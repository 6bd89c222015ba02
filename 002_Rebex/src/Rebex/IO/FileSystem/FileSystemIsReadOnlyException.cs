/*
 * Exception type derived from FileSystemException and named for a change attempted on a read-only
 * file system. Each constructor only forwards its arguments to the matching base constructor.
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

        public FileSystemIsReadOnlyException(string message) :
            base(message)
        {
        }

        public FileSystemIsReadOnlyException(string message, Exception innerException) :
            base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor that the Serializable attribute relies on; it restores state
        /// through the base class.
        /// </summary>
        protected FileSystemIsReadOnlyException(
            SerializationInfo info, StreamingContext context) :
                base(info, context)
        {
        }
    }
}

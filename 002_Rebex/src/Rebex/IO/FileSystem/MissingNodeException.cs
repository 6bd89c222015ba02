using System;
using System.Runtime.Serialization;

namespace Rebex.IO.FileSystem
{
    /// <summary>
    /// The exception that is thrown when a missing node is accessed within a virtual file system.
    /// </summary>
    [Serializable]
    public class MissingNodeException : FileSystemException
    {
        /// <summary>
        /// Construct.
        /// </summary>
        public MissingNodeException()
        {
        }

        /// <summary>
        /// Construct.
        /// </summary>
        public MissingNodeException(string message) : base(message)
        {
        }

        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="inner">An exception that goes to the inner exception member of this exception.</param>
        public MissingNodeException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Construct
        /// </summary>
        protected MissingNodeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

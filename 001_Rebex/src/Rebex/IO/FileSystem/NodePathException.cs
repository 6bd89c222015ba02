using System;
using System.Runtime.Serialization;

namespace Rebex.IO.FileSystem
{
    /// <summary>Thrown when a path to virtual file or directory cannot be resolved.</summary>
    [Serializable]
    public class NodePathException : FileSystemException
    {
        /// <summary>Default ctor</summary>
        public NodePathException() { }

        /// <summary>Constructs the exception object with the specified message.</summary>
        /// <param name="message">The exception message.</param>
        public NodePathException(string message)
            :
            base(message)
        { }

        /// <summary>Constructs the exception object with the specified message and an inner exception.</summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public NodePathException(string message, Exception innerException)
            :
            base(message, innerException)
        { }

        /// <summary>Special constructor for serialization.</summary>
        protected NodePathException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        { }
    }
}

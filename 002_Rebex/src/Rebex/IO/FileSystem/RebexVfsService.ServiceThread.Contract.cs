/*
 * Exception type for malformed node paths; NodePath throws it when validation fails or when
 * building the underlying path fails.
 */
using System;
using System.Runtime.Serialization;

namespace Rebex.IO.FileSystem
{
    [Serializable]
    public class NodePathException : FileSystemException
    {
        public NodePathException() { }

        public NodePathException(string message) : base(message) { }

        public NodePathException(string message, Exception inner) : base(message, inner) { }

        protected NodePathException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

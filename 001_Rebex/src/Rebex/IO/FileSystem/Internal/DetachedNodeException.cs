using System;
using System.Runtime.Serialization;

namespace Rebex.IO.FileSystem.Internal
{
	/// <summary>Thrown by an operation on a detached (lazy) node or its placeholder provider.</summary>
	[Serializable]
	internal class DetachedNodeException : FileSystemException
	{
		public DetachedNodeException() { }

		public DetachedNodeException(string message) : base(message) { }

		public DetachedNodeException(string message, Exception innerException) : base(message, innerException) { }

		protected DetachedNodeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}

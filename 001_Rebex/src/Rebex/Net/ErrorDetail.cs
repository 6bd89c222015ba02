using System;
using System.Runtime.Serialization;

namespace Rebex.Net
{
	/// <summary>
	/// A failed network operation, with the kind of the failure (a timeout...).
	/// </summary>
	[Serializable]
	internal class ErrorDetail : Exception
	{
		public ErrorDetail(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected ErrorDetail(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public ErrorKind Kind { get; protected set; }
	}
}

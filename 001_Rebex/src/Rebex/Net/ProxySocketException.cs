using System;

namespace Rebex.Net
{
	/// <summary>
	/// A connection through the socket factory failed (the host name could not be resolved...).
	/// </summary>
	[Serializable]
	public class ProxySocketException : Exception
	{
		public ProxySocketException(string message, ProxySocketExceptionStatus status, Exception innerException)
			: base(message, innerException)
		{
			Status = status;
		}

		public ProxySocketExceptionStatus Status { get; }
	}
}

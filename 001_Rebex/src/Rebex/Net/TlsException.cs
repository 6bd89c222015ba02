using System;

namespace Rebex.Net
{
	/// <summary>
	/// The exception a TLS connection fails with.
	/// </summary>
	public class TlsException : Exception
	{
		public TlsException(string message)
			: base(message)
		{
		}

		public TlsException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}

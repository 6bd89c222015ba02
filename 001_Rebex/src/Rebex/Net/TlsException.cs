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

		internal TlsException(AlertDescription alert)
			: this(alert, null, null)
		{
		}

		internal TlsException(AlertDescription alert, string message)
			: this(alert, message, null)
		{
		}

		internal TlsException(AlertDescription alert, Exception innerException)
			: this(alert, null, innerException)
		{
		}

		internal TlsException(AlertDescription alert, string message, Exception innerException)
			: base(message ?? StringFormatter.Invariant("TLS alert {0}.", new object[] { alert }), innerException)
		{
			Alert = alert;
		}

		/// <summary>
		/// The alert the connection fails with, or null when none was given.
		/// </summary>
		internal AlertDescription? Alert { get; }
	}
}

using System;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// The exception that is thrown when an error occurs processing <see cref="Certificate"/> related information.
	/// </summary>
	[Serializable]
	public class CertificateException : CryptographicException
	{
		/// <summary>Initializes a new instance of the <see cref="CertificateException"/> class.</summary>
		/// <param name="info">Serialization information.</param>
		/// <param name="context">Stream context.</param>
		public CertificateException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>Initializes a new instance of the <see cref="CertificateException"/> class.</summary>
		/// <param name="message">The error message.</param>
		public CertificateException(string message)
			: base(message)
		{
		}

		/// <summary>Initializes a new instance of the <see cref="CertificateException"/> class.</summary>
		/// <param name="message">The error message.</param>
		/// <param name="innerException">The inner exception.</param>
		public CertificateException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}

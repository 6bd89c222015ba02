using System;

namespace Rebex.Net
{
	/// <summary>
	/// The exception an SSH client message fails with.
	/// </summary>
	public class SshException : Exception
	{
		internal SshException(SshErrors status, string message)
			: base(message)
		{
			Status = status;
		}

		/// <summary>
		/// The error code the failure is reported with.
		/// </summary>
		internal SshErrors Status { get; }
	}
}

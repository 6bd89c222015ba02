using System.Collections.Generic;

namespace Rebex.SftpServer.AdminWeb.Models
{
	/// <summary>
	/// The private keys found at a path, with the errors and warnings of loading them.
	/// </summary>
	public class PrivateKeyGroup
	{
		public IList<string> Errors { get; set; }

		public IList<string> Warnings { get; set; }

		public string Path { get; set; }

		public KeyInfo[] AssociatedKeys { get; set; }
	}
}

using System.Collections.Generic;

namespace Rebex.SftpServer.AdminWeb.Models {
	/// <summary>
	/// The keys loaded from one path, with the errors and warnings logged while loading them.
	/// </summary>
	public class PrivateKeyGroup {
		public string Path { get; set; }
		public KeyInfo[] AssociatedKeys { get; set; }
		public IEnumerable<string> Errors { get; set; }
		public IEnumerable<string> Warnings { get; set; }
	}
}

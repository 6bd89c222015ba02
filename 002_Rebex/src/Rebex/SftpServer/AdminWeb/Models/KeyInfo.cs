using System;
using Rebex.SftpServer.KeyManagement;

namespace Rebex.SftpServer.AdminWeb.Models
{
	/// <summary>
	/// Description of a loaded private key and the file it came from.
	/// </summary>
	public class KeyInfo
	{
		public KeyInfo(SshPrivateKeyWithLocation key)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));

			Description = key.ToString();
			Location = key.Location;
			KeyAlgorithm = key.Key?.KeyAlgorithm.ToString();
			KeySize = key.Key?.KeySize ?? 0;
		}

		public string Description { get; }

		public string Location { get; }

		public string KeyAlgorithm { get; }

		public int KeySize { get; }
	}
}

using System;
using Rebex.SftpServer.KeyManagement;

namespace Rebex.SftpServer.AdminWeb.Models {
	/// <summary>
	/// What the web administration shows of a loaded private key: its algorithm, size, fingerprint
	/// and file.
	/// </summary>
	public class KeyInfo {
		public KeyInfo(SshPrivateKeyWithLocation key) {
			if (key == null)
				throw new ArgumentNullException(nameof(key));

			Algorithm = key.Key.KeyAlgorithm.ToString();
			Size = key.Key.KeySize;
			Fingerprint = key.Key.Fingerprint.ToString();
			Location = key.Location;
		}

		public string Algorithm { get; }
		public int Size { get; }
		public string Fingerprint { get; }
		public string Location { get; }
	}
}

using System;
using Rebex.Security.Certificates;
using Rebex.SftpServer.Security;

namespace Rebex.SftpServer.AdminWeb.Configuration {
	public class CertificateFileConfiguration : ICertificateProvider {
		public string FilePath { get; set; }
		public string Password { get; set; }

		/// <summary>
		/// Logs the failure message and returns null so the caller can try another source.
		/// </summary>
		public Certificate TryLoadCertificate() {
			try {
				return LoadCertificate();
			}
			catch (Exception e) {
				Serilog.Log.Warning(e.Message);
				return null;
			}
		}

		/// <summary>Loads certificate from file.
		/// Supported certificate file format is .pfx.
		/// </summary>
		/// <exception cref="InvalidOperationException">Throws InvalidOperationException when the certificate cannot be loaded from file.</exception>
		public Certificate LoadCertificate() {
			if (!string.IsNullOrEmpty(FilePath)) {
				// .pfx
				if (FilePath.EndsWith(".pfx")) {
					return Certificate.LoadPfx(FilePath, Password);
				}
			}

			throw new InvalidOperationException("Certificate could not be loaded from file '" + FilePath + "'.");
		}
	}
}

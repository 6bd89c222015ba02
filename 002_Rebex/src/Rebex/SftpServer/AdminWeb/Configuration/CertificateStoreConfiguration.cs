/*
 * Finds a certificate by thumbprint in a named store. LoadCertificate checks both settings,
 * normalizes the thumbprint and requires a match. TryLoadCertificate wraps it, logging any
 * exception as a warning and returning null instead.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.SftpServer.Security;

namespace Rebex.SftpServer.AdminWeb.Configuration {
	public class CertificateStoreConfiguration : ICertificateProvider {
		public string StoreName { get; set; }
		public string Thumbprint { get; set; }

		public Certificate TryLoadCertificate() {
			try {
				return LoadCertificate();
			}
			catch (Exception e) {
				Serilog.Log.Warning(e.Message);
				return null;
			}
		}

		public Certificate LoadCertificate() {
			if (string.IsNullOrEmpty(StoreName)) throw new InvalidOperationException("StoreName cannot be empty.");
			if (string.IsNullOrEmpty(Thumbprint)) throw new InvalidOperationException("Thumbprint cannot be empty.");

			var normalizedThumbprint = NormalizeThumbprint(Thumbprint);

			var store = new CertificateStoreHandle(StoreName, BufferSizeMode.Size128K);
			// SingleOrDefault throws if two certificates share the thumbprint, and
			// TryLoadCertificate turns that exception into null.
			var result = store.GetCertificates(FeatureFlags2.Logging).SingleOrDefault(c => c.Thumbprint == normalizedThumbprint);

			if (result == null) throw new InvalidOperationException("Certificate with thumbprint '" + normalizedThumbprint + "' was not found in store '" + StoreName + "'.");

			return result;
		}

		static string NormalizeThumbprint(string thumbprint) {
			if (string.IsNullOrEmpty(thumbprint)) throw new InvalidOperationException("Thumbprint cannot be empty.");

			return thumbprint.Trim(new[] { '\x200E', '\x200F' }).ToUpperInvariant();
		}
	}
}

/*
 * Describes one listening host and port for the admin web, resolving it to IP end points and
 * choosing its certificate. GetEndpointCertificatePairs joins the two: it resolves the end points,
 * loads one certificate (null when none is configured) and pairs that same certificate with every
 * end point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Rebex.Security.Certificates;
using static Serilog.Log;

namespace Rebex.SftpServer.AdminWeb.Configuration {
	public class Binding {
		public string Hostname { get; set; }
		public int Port { get; set; }

		public CertificateFileConfiguration CertificateFromFile { get; set; }
		public CertificateStoreConfiguration CertificateFromStore { get; set; }

		public IEnumerable<(IPEndPoint endpoint, Certificate certificate)> GetEndpointCertificatePairs() {
			var endpoints = GetEndpoints();
			var hasEndpoints = endpoints.Count != 0;
			// Loaded before the empty-list check, so a certificate that cannot be loaded is
			// reported ahead of an empty address list.
			var cert = GetCertificate();

			if (!hasEndpoints) throw new InvalidOperationException($"Hostname '{Hostname}' and port '{Port}' could not be resolved to IP end point. Please make sure that it is configured proprely.");

			return endpoints.Select(ep => (ep, cert)).ToList();
		}

		/// <summary>
		/// The store is tried before the file, and a failed store lookup falls through to the file.
		/// If neither source is configured, the result is null; if either is configured but nothing
		/// loads, it throws instead.
		/// </summary>
		public Certificate GetCertificate() {
			if (CertificateFromStore == null && CertificateFromFile == null) return null;

			if (CertificateFromStore != null) {
				var storeCertificate = CertificateFromStore?.TryLoadCertificate();
				if (storeCertificate != null) return storeCertificate;
			}

			var fileCertificate = CertificateFromFile?.TryLoadCertificate();
			if (fileCertificate != null) return fileCertificate;

			throw new InvalidOperationException($"Certificate for host '{Hostname}:{Port}' could not be loaded. Please make sure that it is configured proprely.");
		}

		public IList<IPEndPoint> GetEndpoints() {
			if (Hostname == null) throw new InvalidOperationException("Hostname cannot be empty");

			if (IPAddress.TryParse(Hostname, out var addr)) {
				if (addr.AddressFamily == AddressFamily.InterNetwork || addr.AddressFamily == AddressFamily.InterNetworkV6) {
					return new[] { new IPEndPoint(addr, Port) };
				}
			}

			try {
				var hostEntry = Dns.GetHostEntry(Hostname);
				Information("Hostname {hostname:l} was resolved to IP address(es): {ips:l}", Hostname, string.Join(", ", hostEntry.AddressList.Select(a => a.ToString())));

				// Each resolved address becomes an end point on the same Port.
				return hostEntry.AddressList.Select(addr => new IPEndPoint(addr, Port)).ToList();
			}
			catch (SocketException e) {
				Error(e, "Could not resolve hostname {Hostname} - {Message:l}.", Hostname, e.Message);
				throw;
			}
		}
	}
}

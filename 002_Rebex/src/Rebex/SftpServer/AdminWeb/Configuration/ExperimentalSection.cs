/*
 * Holds experimental settings, with the session timeout defaulting to 30 minutes.
 */
using System;

namespace Rebex.SftpServer.AdminWeb.Configuration {
	public class ExperimentalSection {
		public TimeSpan SessionTimeout { get; set; } = TimeSpan.FromMinutes(30);
	}
}

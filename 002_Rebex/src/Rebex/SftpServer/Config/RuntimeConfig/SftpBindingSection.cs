/*
 * Describes one listening endpoint, immutably, and whether SCP and SFTP are enabled on it; a null
 * endpoint is rejected by the constructor.
 */
using System;
using System.Net;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	public class SftpBindingSection
	{
		private readonly EndPoint _interface;
		private readonly bool _scp;
		private readonly bool _sftp;

		public SftpBindingSection(EndPoint endpoint, bool scp, bool sftp)
		{
			_interface = endpoint ?? throw new ArgumentNullException(nameof(endpoint));

			_scp = scp;
			_sftp = sftp;
		}

		public EndPoint Endpoint => _interface;

		public bool Scp => _scp;

		public bool Sftp => _sftp;
	}
}

/*
 * Holds one listening binding for the SSH server: its address, its port and whether SCP and SFTP
 * are enabled. It converts to and from YAML and to a network endpoint.
 */
using Rebex.SftpServer.Config.ConfigFile;
using Rebex.SftpServer.Config.YamlConfig;
using System;
using System.Net;

namespace Rebex.SftpServer.AdminWeb.Models.Configuration {
	public class SftpBindingSectionModel {
		private string address;
		private int? port;
		private bool scp;
		private bool sftp;

		public string Address { get => address; set => address = value; }

		public int? Port { get => port; set => port = value; }

		public bool Scp { get => scp; set => scp = value; }

		public bool Sftp { get => sftp; set => sftp = value; }

		/// <summary>
		/// An empty or whitespace Address falls back to the configured default IP, and a missing
		/// Port falls back to 22.
		/// </summary>
		public EndPoint ToEndPoint() =>
			NetworkEndPoints.ParseEndPoint(string.IsNullOrWhiteSpace(Address)
				? ConfigConstants.DefaultSshIPAddress.ToString()
				: Address, Port ?? 22);

		public static SftpBindingSectionModel FromYaml(SftpBindingSectionYaml yaml) {
			if (yaml == null)
				throw new ArgumentNullException(nameof(yaml));
			return new SftpBindingSectionModel {
				Address = yaml.Address,
				Port = yaml.Port,
				Scp = yaml.Scp ?? true,
				Sftp = yaml.Sftp ?? true
			};
		}

		public SftpBindingSectionYaml ToYaml() =>
			new SftpBindingSectionYaml {
				Address = StringExtensions.NullIfWhiteSpace(Address),
				Port = Port,
				Scp = Scp,
				Sftp = Sftp
			};
	}
}

/*
 * Maps the YAML IP allow and deny lists to the admin model and back; both arrays start empty
 * rather than null.
 */
using System;
using Rebex.SftpServer.Config.YamlConfig;

namespace Rebex.SftpServer.AdminWeb.Models.Configuration {
	public class IPFilterModel {
		private string[] allow = Array.Empty<string>();
		private string[] deny = Array.Empty<string>();

		public static IPFilterModel FromYaml(IPFilterYaml yaml) {
			if (yaml == null)
				throw new ArgumentNullException(nameof(yaml));

			return new IPFilterModel {
				Allow = ArrayExtensions.EmptyIfNull(yaml.Allow),
				Deny = ArrayExtensions.EmptyIfNull(yaml.Deny)
			};
		}

		/// <summary>
		/// Both arrays are handed over by reference, so later edits to the model's arrays also show
		/// in the returned YAML object.
		/// </summary>
		public IPFilterYaml ToYaml() =>
			new IPFilterYaml {
				Allow = Allow,
				Deny = Deny
			};

		public string[] Allow { get => allow; set => allow = value; }
		public string[] Deny { get => deny; set => deny = value; }
	}
}

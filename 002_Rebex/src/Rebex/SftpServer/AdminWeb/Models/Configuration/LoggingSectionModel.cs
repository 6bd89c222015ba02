/*
 * Converts the access and server log settings between YAML and the admin model. FromYaml replaces
 * a missing subsection with an empty one before converting, so Access and Server are both set
 * afterwards. ToYaml turns a subsection with nothing set back into null.
 */
using Rebex.SftpServer.Config.YamlConfig;
using Serilog.Events;
using System;
using Rebex.SftpServer.Config.ConfigFile;

namespace Rebex.SftpServer.AdminWeb.Models.Configuration {
	public class LoggingSectionModel {
		private LogSection access = new LogSection();
		private LogSection server = new LogSection();

		public static LoggingSectionModel FromYaml(LoggingSectionYaml yamlLogging) {
			if (yamlLogging == null)
				throw new ArgumentNullException(nameof(yamlLogging));

			var result = new LoggingSectionModel();
			result.Access = LogSection.FromYaml(yamlLogging.Access ?? new LoggingSectionYaml.LogSection());
			result.Server = LogSection.FromYaml(yamlLogging.Server ?? new LoggingSectionYaml.LogSection());

			return result;
		}

		public LoggingSectionYaml ToYaml() =>
			new LoggingSectionYaml {
				Access = Access.ToYaml(),
				Server = Server.ToYaml()
			};

		public LogSection Access { get => access; set => access = value; }

		public LogSection Server { get => server; set => server = value; }

		public class LogSection {
			public static LogSection FromYaml(LoggingSectionYaml.LogSection yaml) {
				if (yaml == null)
					throw new ArgumentNullException(nameof(yaml));

				return new LogSection() {
					Location = yaml.Location,
					MinLevel = yaml.MinLevel,
					MaxFileCount = yaml.MaxFileCount
				};
			}

			public string Location { get; set; }

			public LogEventLevel? MinLevel { get; set; }

			public int? MaxFileCount { get; set; }

			/// <summary>
			/// Falls back to 0 when the configured default count is null.
			/// </summary>
			public int MaxFileCountDefault => ConfigConstants.DefaultLogMaxFileCount ?? 0;

			/// <summary>
			/// Any non-null Location counts as set, so a whitespace-only Location still produces a
			/// section, but with Location null; "  logs/ " is written as "logs/".
			/// </summary>
			public LoggingSectionYaml.LogSection ToYaml() =>
				Location != null || MinLevel.HasValue || MaxFileCount.HasValue
					? new LoggingSectionYaml.LogSection {
							Location = string.IsNullOrWhiteSpace(Location) ? null : Location.Trim(),
							MinLevel = MinLevel,
							MaxFileCount = MaxFileCount
						}
					: null;
		}
	}
}

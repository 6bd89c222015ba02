/*
 * Turns the deserialized logging section into runtime log settings and fills any gaps for each
 * log. An absent section becomes an empty one, an absent level takes a default that depends on the
 * log (Information for access, Warning for server), and an absent file count takes a shared
 * default.
 */
using Serilog.Events;
using YamlDotNet.Serialization;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.Config.YamlConfig
{
	public class LoggingSectionYaml
	{
		public LogSection Access { get; set; }

		public LogSection Server { get; set; }

		public LoggingSection ToConfig()
		{
			var access = (Access ?? new LogSection()).ToRuntime(LogEventLevel.Information);
			var server = (Server ?? new LogSection()).ToRuntime(LogEventLevel.Warning);
			return new LoggingSection(access, server);
		}

		public class LogSection
		{
			public string Location { get; set; }

			public LogEventLevel? MinLevel { get; set; }

			public int? MaxFileCount { get; set; }

			public LoggingSection.LogSection ToRuntime(LogEventLevel defaultLogLevel)
			{
				// Zero maps to null rather than to the default: 0 gives null, an unset value gives
				// DefaultLogMaxFileCount, and 5 gives 5.
				int? maxFileCount = (MaxFileCount == 0) ? null : (MaxFileCount ?? ConfigFile.ConfigConstants.DefaultLogMaxFileCount);
				return new LoggingSection.LogSection(Location, MinLevel ?? defaultLogLevel, maxFileCount);
			}
		}
	}
}

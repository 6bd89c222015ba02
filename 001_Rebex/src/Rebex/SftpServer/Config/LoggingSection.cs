/*
 * Configures access logging and server logging, each with an optional location and minimum level.
 * The computed level properties are not serialized and fall back to Information when a section or
 * its level is null.
 */
using Serilog.Events;
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config
{
	public class LoggingSection
	{
		public LoggingSection()
		{
			Access = new LogSection();
			Server = new LogSection();
		}

		public LogSection Access { get; set; }

		public LogSection Server { get; set; }

		[JsonIgnore]
		[YamlIgnore]
		public LogEventLevel AccessMinLogLevel => Access?.MinLevel ?? LogEventLevel.Information;

		[JsonIgnore]
		[YamlIgnore]
		public LogEventLevel ServerMinLogLevel => Server?.MinLevel ?? LogEventLevel.Information;


		public class LogSection
		{
			public string Location { get; set; }

			[YamlIgnore]
			public string NormalizedLocation => string.IsNullOrWhiteSpace(Location) ? null : Utils.ResolveFolder(Location);

			public LogEventLevel? MinLevel { get; set; }
		}
	}
}

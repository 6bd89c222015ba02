/*
 * Converts the optional access and server log settings from YAML into runtime logging sections,
 * filling any gaps with defaults. Each section is converted through ToRuntime, and the caller
 * supplies the default minimum level.
 */
using Serilog.Events;

namespace Rebex.SftpServer.Config.YamlConfig
{
    public class LoggingSectionYaml
    {
        public LogSection Access { get; set; }
        public LogSection Server { get; set; }

        public RuntimeConfig.LoggingSection ToConfig()
        {
            // An absent section is replaced by an empty one, so the access log defaults to
            // Information and the server log defaults to Warning.
            return new RuntimeConfig.LoggingSection(
                (Access ?? new LogSection()).ToRuntime(LogEventLevel.Information),
                (Server ?? new LogSection()).ToRuntime(LogEventLevel.Warning)
            );
        }

        public class LogSection
        {
            private string _location;
            public string Location {
                get => _location;
                set => _location = value;
            }

            public LogEventLevel? MinLevel { get; set; }

            public int? MaxFileCount { get; set; }

            public RuntimeConfig.LoggingSection.LogSection ToRuntime(LogEventLevel defaultLogLevel)
            {
                // A file count of zero maps to null, and an absent count takes the configured
                // default. For example, 0 gives null and 5 stays 5.
                int? maxFileCount = MaxFileCount == 0
                    ? null as int?
                    : (MaxFileCount ?? ConfigFile.ConfigConstants.DefaultLogMaxFileCount);
                var location = Location;
                return new RuntimeConfig.LoggingSection.LogSection(location, MinLevel ?? defaultLogLevel, maxFileCount);
            }
        }
    }
}

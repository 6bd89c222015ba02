/*
 * Holds the logging configuration for two separate logs, access and server, each described by a
 * nested LogSection with a location, a minimum Serilog level and an optional file retention limit.
 */
using Serilog.Events;
using System;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class LoggingSection
    {
        public LoggingSection(LogSection access, LogSection server)
        {
            Access = access;
            Server = server;
        }

        public LogSection Access { get; }

        public LogSection Server { get; }

        public class LogSection
        {
            public LogSection(string location, LogEventLevel minLevel, int? maxFileCount)
            {
                // Null means no retention limit; zero or a negative count throws.
                if (maxFileCount is <= 0)
                    throw new ArgumentOutOfRangeException(nameof(maxFileCount), "Retain count limit must be a positive number or null");
                Location = location;
                MinLevel = minLevel;
                MaxFileCount = maxFileCount;
            }

            public string Location { get; }

            /// <summary>
            /// A blank or whitespace location yields null; otherwise the path is resolved against
            /// the application directory.
            /// </summary>
            public string NormalizedLocation => string.IsNullOrWhiteSpace(Location) ? null : ConfigPaths.ResolveInAppDirectory(Location);

            public LogEventLevel MinLevel { get; set; }

            public int? MaxFileCount { get; }

        }
    }
}

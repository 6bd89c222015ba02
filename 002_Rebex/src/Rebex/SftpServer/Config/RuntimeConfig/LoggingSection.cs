/*
 * Groups two log settings, one for access and one for the server. Each gives a file location, a
 * minimum Serilog level and an optional number of files to retain. LogSection checks the count in
 * its constructor, and only MinLevel can be changed afterwards.
 */
using System;
using Serilog.Events;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    public class LoggingSection
    {
        public class LogSection
        {
            public LogSection(string location, LogEventLevel minLevel, int? maxFileCount)
            {
                // Null is allowed, while any value below 1 throws; for example, 0 is rejected and
                // 1 passes.
                if (maxFileCount.HasValue && maxFileCount <= 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(maxFileCount),
                        "Retain count limit must be a positive number or null"
                    );
                }

                Location = location;
                MinLevel = minLevel;
                MaxFileCount = maxFileCount;
            }

            public string Location { get; }

            /// <summary>
            /// A null, empty or whitespace location yields null instead of a path; otherwise
            /// AppPaths resolves it against the data directory.
            /// </summary>
            public string NormalizedLocation => string.IsNullOrWhiteSpace(Location)
                ? null
                : AppPaths.ResolveInDataDirectory(Location);

            public LogEventLevel MinLevel { get; set; }
            public int? MaxFileCount { get; }
        }

        private readonly LogSection _access;
        private readonly LogSection _server;

        public LoggingSection(LogSection access, LogSection server)
        {
            _access = access;
            _server = server;
        }

        public LogSection Access => _access;
        public LogSection Server => _server;
    }
}

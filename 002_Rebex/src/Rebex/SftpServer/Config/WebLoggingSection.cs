using System;
using Serilog.Events;

namespace Rebex.SftpServer.Config
{
    /// <summary>
    /// Represents YAML configuration for Web UI logging (audit logging for Web UI).
    /// </summary>
    public class WebLoggingSection
    {
        /// <summary>
        /// Gets or sets the minimum level of ASP.NET logging.
        /// This level does not apply to logging from the application, but rather to ASP.NET middleware events,
        /// such as log-ins and requests from users.
        /// </summary>
        public LogEventLevel? AspNetMinLevel { get; set; }

        /// <summary>
        /// Gets or sets the file path to the file where Web UI log is stored.
        /// </summary>
        public String? Location { get; set; }

        /// <summary>
        /// Returns the minimum level that defines whether a message will be logged. Each message that has determined
        /// level higher then the minimum, should be logged, otherwise discarded.
        /// </summary>
        public LogEventLevel? MinLevel { get; set; }

        /// <summary>
        /// Gets <see cref="Location"/> resolved against the data directory, or <see langword="null"/>
        /// if <see cref="Location"/> is not specified.
        /// </summary>
        public string? NormalizedLocation => !String.IsNullOrWhiteSpace( Location ) ? ConfigPaths.ResolveInAppDirectory( Location ) : null;
    }
}

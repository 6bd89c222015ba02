/*
 * Serves the server's and the web admin's log files to users in the webadmin role: one endpoint
 * lists the days that have a log file and another returns one day's file as text. Both resolve the
 * folder through GetLogLocation, which reads the logging sections captured by the constructor, and
 * build file names from the LogFileTemplates entry for the log type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    /// <summary>
    /// Controller of server and web app's log.
    /// </summary>
    [Authorize(Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public partial class LogController : Controller
    {
        /// <summary>
        /// Mapping of <see cref="LogType"/> to log file name template.
        /// </summary>
        public static readonly IReadOnlyDictionary<LogType, string> LogFileTemplates = new Dictionary<LogType, string>
        {
            { LogType.WebAdmin, "pritemex-wa-{Date}.log" },
            { LogType.Access, "pritemex-audit-{Date}.log" },
            { LogType.Server, "pritemex-server-{Date}.log" },
        };

        /// <summary>
        /// Keeps only the logging sections, so later config changes reach the controller only
        /// through those section objects; a null serverConfiguration throws at once.
        /// </summary>
        public LogController(ServerConfiguration serverConfiguration, IOptions<WebConfiguration> wcOpts)
        {
            WebConfiguration wc = default;

            // dependency validation
            if (serverConfiguration == null)
            {
                throw new ArgumentNullException(nameof(serverConfiguration));
            }

            _serverLoggingSection = serverConfiguration.Logging;

            wc = wcOpts.Value;

            _waLoggingSection = wc.Logging;
        }

        /// <summary>
        /// Gets all dates*, on which log files are available.
        /// </summary>
        [HttpGet]
        public DateTime[] GetDates(LogType logType)
        {
            // A null location means that log type has no configured folder, so there are no dates
            // to report rather than an error.
            string logLocation = GetLogLocation(logType);
            if (logLocation == null) return new DateTime[0];

            if (!LogFileTemplates.TryGetValue(logType, out string logFileNameTemplate)) throw new NotSupportedException($"Log type {logType} is not supported.");

            // For example "pritemex-audit-{Date}.log" becomes the search pattern "pritemex-audit-*.log".
            string logFilesSearchPattern = logFileNameTemplate.Replace("{Date}", "*");
            // The date is cut at the same offset as {Date} in the template and is eight characters
            // long; for "pritemex-audit-{Date}.log" the offset is 15, so characters 15 to 22 of
            // each matched file name are taken.
            IEnumerable<string> logDateStrings = Directory.EnumerateFiles(logLocation, logFilesSearchPattern)
                .Select(Path.GetFileName)
                .Select(lf => lf.Substring(logFileNameTemplate.IndexOf("{Date}", StringComparison.InvariantCulture), "yyyyMMdd".Length));
            // A name part that is not a valid yyyyMMdd date leaves TryParseExact's output at
            // default(DateTime), which the next step uses as the marker to drop it.
            IEnumerable<DateTime> logDates = logDateStrings
                .Select(dateString => { DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date); return date; });

            DateTime[] result = logDates
                .Where(date => date != default(DateTime))
                .ToArray();

            return result;
        }

        /// <summary>
        /// Gets content of given log and date.
        /// </summary>
        [HttpGet]
        public string GetLog(DateTime date, LogType logType)
        {
            string logLocation = GetLogLocation(logType);
            string logFile = LogFileTemplates[logType].ReplaceDate(date);
            string logFilePath = Path.Combine(logLocation, logFile);
            // FileShare.ReadWrite lets the file open even while another handle still holds it for
            // writing.
            using (var logStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var logReader = new StreamReader(logStream))
            {
                string result = logReader.ReadToEnd();
                return result;
            }
        }

        /// <summary>
        /// Access and Server come from the server configuration, WebAdmin from the web
        /// configuration; a missing section or location yields null, and any other enum value
        /// throws.
        /// </summary>
        private string GetLogLocation(LogType logType)
        {
            switch (logType)
            {
                case LogType.Access:
                {
                    LoggingSection.LogSection section = _serverLoggingSection?.Access;
                    return section?.NormalizedLocation;
                }
                case LogType.Server:
                {
                    LoggingSection.LogSection section = _serverLoggingSection?.Server;
                    return section?.NormalizedLocation;
                }
                case LogType.WebAdmin:
                {
                    WebLoggingSection section = _waLoggingSection;
                    return section?.NormalizedLocation;
                }
            }

            throw new NotSupportedException($"Log type {logType} is not supported.");
        }
    }
}

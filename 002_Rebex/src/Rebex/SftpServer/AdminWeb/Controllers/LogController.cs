/*
 * Lists and serves the daily log files of the web admin, the access audit and the server. Each
 * LogType maps to a folder from configuration and to a file name template whose {Date} part is the
 * day. GetDates scans the folder for names that match the template and turns them into dates.
 * GetLog rebuilds one file name from a date and returns that file as plain text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Config.RuntimeConfig;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Route("[controller]/[action]")]
    [ValidateAntiForgeryToken]
    public class LogController : Controller
    {
        private readonly LoggingSection _serverLoggingSection;
        private readonly WebLoggingSection _waLoggingSection;

        /// <summary>
        /// GetDates reads {Date} as eight characters in yyyyMMdd form, and GetLog fills it through
        /// LoggingSetup.ExpandDatePattern.
        /// </summary>
        private static readonly IDictionary<LogType, string> LogFileTemplates = new Dictionary<LogType, string>
        {
            [LogType.WebAdmin] = "pritemex-wa-{Date}.log",
            [LogType.Access] = "pritemex-audit-{Date}.log",
            [LogType.Server] = "pritemex-server-{Date}.log",
        };

        public LogController(ServerConfiguration serverConfiguration, AdminWeb.Configuration.WebConfiguration wc)
        {
            // Both configurations are required, but their Logging sections may still be null,
            // which GetLogLocation treats as having no location.
            _serverLoggingSection = (serverConfiguration
                                    ?? throw new ArgumentNullException(nameof(serverConfiguration)))
                                        .Logging;
            _waLoggingSection = (wc ?? throw new ArgumentNullException(nameof(wc))).Logging;
        }

        [HttpGet]
        public DateTime[] GetDates(LogType logType)
        {
            var logFilesLocation = GetLogLocation(logType);

            // A log type with no configured location, or a folder that is missing (checked below),
            // gives an empty list rather than an error.
            if (logFilesLocation is null)
                return Array.Empty<DateTime>();

            if (!LogFileTemplates.TryGetValue(logType, out string logFileNameTemplate))
                throw new NotSupportedException($"Log type {logType} is not supported.");

            if (!Directory.Exists(logFilesLocation))
                return Array.Empty<DateTime>();

            // The wildcard replaces {Date}, so "pritemex-server-{Date}.log" becomes the search
            // "pritemex-server-*.log", which also matches names whose middle is not a date.
            var logsFiles = Directory.EnumerateFiles(logFilesLocation, logFileNameTemplate.Replace("{Date}", "*"));
            var names = logsFiles.Select(Path.GetFileName);
            // The date is cut at the offset of {Date} in the template, eight characters long; for
            // "pritemex-wa-{Date}.log" that is offset 8, so "pritemex-wa-20240115.log" gives "20240115". A
            // shorter matching name makes Substring throw.
            var dateStrings = names.Select(lf => lf.Substring(logFileNameTemplate.IndexOf("{Date}", StringComparison.InvariantCulture), "yyyyMMdd".Length));

            return dateStrings
                .Select(dateString =>
                    {
                        // A failed parse leaves value as default(DateTime), which the filter below
                        // drops; "pritemex-server-notadate.log" is cut at offset 16 to "notadate"
                        // and discarded.
                        DateTime.TryParseExact(dateString, "yyyyMMdd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var value);
                        return value;
                    })
                .Where(date => date != default)
                .ToArray();
        }

        [HttpGet]
        public PhysicalFileResult GetLog(DateTime date, LogType logType)
        {
            string location = GetLogLocation(logType);
            // GetLogLocation runs first, so an unsupported type throws NotSupportedException
            // before the template lookup.
            string fileName = LoggingSetup.ExpandDatePattern(LogFileTemplates[logType], date);
            string fullPath = Path.Combine(location, fileName);

            return PhysicalFile(fullPath, "text/plain");
        }

        /// <summary>
        /// The ?. chains return null when the logging section or its Access or Server subsection is
        /// absent.
        /// </summary>
        private string GetLogLocation(LogType logType)
        {
            switch (logType)
            {
                case LogType.WebAdmin:
                    return _waLoggingSection?.NormalizedLocation;

                case LogType.Access:
                    return _serverLoggingSection?.Access?.NormalizedLocation;

                case LogType.Server:
                    return _serverLoggingSection?.Server?.NormalizedLocation;

                default:
                    throw new NotSupportedException($"Log type {logType} is not supported.");
            }
        }
    }
}

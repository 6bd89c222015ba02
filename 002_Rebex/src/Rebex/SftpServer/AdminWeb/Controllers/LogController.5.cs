/*
 * Serves log files to users in the webadmin role. A static table gives each log type a file name
 * pattern with a {Date} placeholder, and GetLogLocation picks that type's directory from the
 * server or web logging sections taken in the constructor. GetDates lists the files in that
 * directory that match the pattern and turns the date part of each name into a DateTime. GetLog
 * fills the pattern with one date and returns that whole file as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;

namespace Rebex.SftpServer.AdminWeb.Controllers 
{
    [Authorize(Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public partial class LogController : Controller
    {
        static LogController()
        {
            // GetDates and GetLog both rely on the literal "{Date}" placeholder in these patterns.
            LogFileTemplates = new Dictionary<LogType, string>
            {
                { LogType.WebAdmin, "pritemex-wa-{Date}.log" },
                { LogType.Access, "pritemex-audit-{Date}.log" },
                { LogType.Server, "pritemex-server-{Date}.log" }
            };
        }

        public LogController(ServerConfiguration serverConfiguration, WebConfiguration wc)
        {
            // Only the configuration objects are null-checked; their Logging sections may still be
            // null, which GetLogLocation allows for with null-conditional access.
            _serverLoggingSection =
                (serverConfiguration ?? throw new ArgumentNullException(nameof(serverConfiguration))).Logging;
            _waLoggingSection = (wc ?? throw new ArgumentNullException(nameof(wc))).Logging;
        }

        [HttpGet]
        public DateTime[] GetDates(LogType logType)
        {
            var logLocation = GetLogLocation(logType);
            // An unconfigured section or location gives an empty list, not an error.
            if (logLocation == null)
            {
                return Array.Empty<DateTime>();
            }

            // GetLogLocation already throws for unknown types, so this is reached only for a type
            // that has a location but no pattern.
            if (!LogFileTemplates.TryGetValue(logType, out var logFileNameTemplate))
            {
                throw new NotSupportedException($"Log type {logType} is not supported.");
            }

            // With "{Date}" replaced by "*", "pritemex-audit-{Date}.log" becomes
            // "pritemex-audit-*.log", which also matches names whose middle part is not a date.
            var logFiles = Directory.EnumerateFiles(
                logLocation,
                logFileNameTemplate.Replace("{Date}", "*"));

            // The file name is cut at the position where {Date} sits in the template and eight
            // characters are taken, so "pritemex-audit-{Date}.log" matching "pritemex-audit-20240131.log"
            // yields "20240131".
            IEnumerable<string> dateStrings = logFiles.Select(Path.GetFileName).Select(lf =>
                lf.Substring(logFileNameTemplate.IndexOf("{Date}", StringComparison.InvariantCulture),
                    "yyyyMMdd".Length));

            return dateStrings
                .Select(dateString =>
                {
                    // A failed parse leaves date as default(DateTime), and the Where below drops
                    // it, so "pritemex-audit-backup01.log" gives no date.
                    DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out var date);
                    return date;
                })
                .Where(date => date != default)
                .ToArray();
        }

        [HttpGet]
        public string GetLog(DateTime date, LogType logType)
        {
            var logLocation = GetLogLocation(logType);
            // The indexer throws KeyNotFoundException for a type that is missing from the table.
            var logFileName = DateTemplate.Format(LogFileTemplates[logType], date);
            var logFilePath = Path.Combine(logLocation, logFileName);
            // FileShare.ReadWrite lets the file open while a logger still holds it for writing,
            // and the whole file is read into one string.
            using (var logFileStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var streamReader = new StreamReader(logFileStream))
            {
                var logFile = streamReader.ReadToEnd();
                return logFile;
            }
        }

        private string GetLogLocation(LogType logType)
        {
            // Access and Server paths come from the server configuration, and WebAdmin from the
            // web configuration.
            switch (logType)
            {
                case LogType.Access:
                    return _serverLoggingSection?.Access?.NormalizedLocation;
                case LogType.Server:
                    return _serverLoggingSection?.Server?.NormalizedLocation;
                case LogType.WebAdmin:
                    return _waLoggingSection?.NormalizedLocation;
                default:
                    throw new NotSupportedException($"Log type {logType} is not supported.");
            }
        }
    }
}

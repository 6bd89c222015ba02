/*
 * Serves log files to web admin users in the webadmin role. GetDates lists the days that have a
 * log file of a given type, and GetLog returns one day's file as text. Both find the folder
 * through GetLogLocation, which reads the logging sections kept by the constructor. Both build
 * file names from the static per-type template table, whose "{Date}" placeholder holds an
 * eight-character yyyyMMdd date.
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
        /// <summary>
        /// Only the logging sections are kept. Either section may itself be null, and
        /// GetLogLocation allows for that.
        /// </summary>
        public LogController(ServerConfiguration serverConfiguration, WebConfiguration wc)
        {
            if (serverConfiguration is null) throw new ArgumentNullException(nameof(serverConfiguration));
            _serverLoggingSection = serverConfiguration.Logging;

            if (wc is null) throw new ArgumentNullException(nameof(wc));
            _waLoggingSection = wc.Logging;
        }

        [HttpGet]
        public DateTime[] GetDates(LogType logType)
        {
            string logLocation = GetLogLocation(logType);
            // If no folder is configured for this type, the result is an empty list rather than an
            // error.
            if (logLocation is null)
                return new DateTime[0];

            // GetLogLocation has already thrown for any type other than the three known ones, and
            // all three have templates, so this throw is not reached with the current table.
            if (!LogFileTemplates.TryGetValue(logType, out string? logFileNameTemplate))
                throw new NotSupportedException($"Log type {logType} is not supported.");

            // The search pattern swaps "{Date}" for "*". The date is then cut from each file name
            // at the placeholder's index in the template, which works because the text before it
            // is literal. For the web admin template that index is 12, so characters 12 to 19 of
            // each name are parsed.
            return
                Directory.EnumerateFiles(logLocation, logFileNameTemplate.Replace("{Date}", "*"))
                        .Select(Path.GetFileName)
                        .Select(lf => lf.Substring(logFileNameTemplate.IndexOf("{Date}", StringComparison.InvariantCulture), "yyyyMMdd".Length))
                        .Select(dateString =>
                        {
                            // A failed parse leaves the default DateTime, which the next filter
                            // removes.
                            DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date);
                            return date;
                        })
                        .Where(date => date != default)
                        .ToArray();
        }

        [HttpGet]
        public string GetLog(DateTime date, LogType logType)
        {
            string s = GetLogLocation(logType);

            var fileName = LogFileTemplates[logType].FormatWith(date);
            var filePath = Path.Combine(s, fileName);

            // Sharing ReadWrite lets a file be read while the logger still has it open for
            // writing.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Maps each log type to its file name template.
        /// </summary>
        static LogController() => LogFileTemplates = new Dictionary<LogType, string>
        {
            { LogType.WebAdmin, "pritemex-wa-{Date}.log" },
            { LogType.Access, "pritemex-audit-{Date}.log" },
            { LogType.Server, "pritemex-server-{Date}.log" }
        };

        /// <summary>
        /// Access and Server locations come from the server configuration, and WebAdmin comes from
        /// the web configuration. A missing section gives null.
        /// </summary>
        private string? GetLogLocation(LogType logType)
        {
            switch (logType)
            {
                case LogType.Access:
                    var access = _serverLoggingSection?.Access;
                    return access?.NormalizedLocation;

                case LogType.Server:
                    var server = _serverLoggingSection?.Server;
                    return server?.NormalizedLocation;

                case LogType.WebAdmin:
                    return _waLoggingSection?.NormalizedLocation;
            }

            throw new NotSupportedException($"Log type {logType} is not supported.");
        }
    }
}

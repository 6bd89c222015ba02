/*
 * Serves the admin web's log viewer: GetDates lists the days for which a log file of a given type
 * exists, and GetLog returns the whole text of one such file. Both find the folder through
 * GetLogLocation, which reads the server and web admin logging sections kept by the constructor.
 * Both build or match file names from the per-type templates in LogFileTemplates, where {Date}
 * marks a yyyyMMdd day.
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
    [Authorize(Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public partial class LogController : Controller
    {
        public LogController(ServerConfiguration serverConfiguration,
            IOptions<WebConfiguration> wcOpts)
        {
            if (serverConfiguration is null)
            {
                throw new ArgumentNullException(nameof(serverConfiguration));
            }

            _serverLoggingSection = serverConfiguration.Logging;

            WebConfiguration wc = wcOpts.Value;
            _waLoggingSection = wc.Logging;
        }

        [HttpGet]
        public DateTime[] GetDates(
            LogType logType)
        {
            var logLocation = GetLogLocation(logType);
            if (logLocation is null)
            {
                // When no folder is configured for this type, the caller gets an empty list rather
                // than an error.
                return new DateTime[0];
            }

            if (!LogFileTemplates.TryGetValue(logType, out var logFileNameTemplate))
            {
                throw new NotSupportedException($"Log type {logType} is not supported.");
            }

            // The template with {Date} replaced by * becomes the search pattern. The eight
            // characters at the {Date} offset are then cut from each name: for a template
            // x-{Date}.log, {Date} sits at index 2, so characters 2 to 9 of each file name are
            // taken.
            return Directory.EnumerateFiles(logLocation,
                    logFileNameTemplate.Replace(oldValue: "{Date}", "*"))
                .Select(Path.GetFileName)
                .Select(lf =>
                    lf.Substring(
                        logFileNameTemplate.IndexOf("{Date}", StringComparison.InvariantCulture),
                        "yyyyMMdd".Length))
                .Select(dateString =>
                {
                    if (!DateTime.TryParseExact(
                        dateString,
                        "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var date))
                    {
                        // A name whose eight characters are not a valid day maps to default, and
                        // the Where below drops it, so a stray file that matches the pattern adds
                        // no date.
                        return default;
                    }

                    return date;
                })
                .Where(date => date != default(DateTime))
                .ToArray();
        }

        [HttpGet]
        public string GetLog(DateTime date, LogType logType)
        {
            var logLocation = GetLogLocation(logType);

            var fileName = LogFileNameFormatter.Format(LogFileTemplates[logType], date);
            var path = Path.Combine(logLocation, fileName);

            // FileShare.ReadWrite lets the file be read while the server still holds it open for
            // writing.
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var streamReader = new StreamReader(fileStream))
            {
                return streamReader.ReadToEnd();
            }
        }

        private string GetLogLocation(LogType logType)
        {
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

        /// <summary>
        /// Each LogType that GetLogLocation accepts has a template here. In GetDates the {Date}
        /// slot becomes the wildcard position, and in GetLog LogFileNameFormatter fills it with the
        /// requested day.
        /// </summary>
        private static readonly Dictionary<LogType, string> LogFileTemplates =
            new Dictionary<LogType, string>
            {
                [LogType.WebAdmin] = "pritemex-wa-{Date}.log",
                [LogType.Access] = "pritemex-audit-{Date}.log",
                [LogType.Server] = "pritemex-server-{Date}.log"
            };
    }
}

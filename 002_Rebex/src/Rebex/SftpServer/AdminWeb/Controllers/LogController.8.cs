/*
 * Serves log data to web administrators. One action lists the days that have a log file of a given
 * type, and another returns one day's log as text. Both find the directory through GetLogLocation,
 * which reads the logging sections kept by the constructor, and both use the per-type file-name
 * templates.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
    [Authorize(Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public partial class LogController : Controller
    {
        /// <summary>
        /// {Date} stands for an eight-character yyyyMMdd stamp. GetDates turns it into a wildcard
        /// and reads the stamp back from the same position.
        /// </summary>
        private static readonly Dictionary<LogType, string> LogFileTemplates = new Dictionary<LogType, string>
        {
            { LogType.WebAdmin, "pritemex-wa-{Date}.log" },
            { LogType.Access, "pritemex-audit-{Date}.log" },
            { LogType.Server, "pritemex-server-{Date}.log" }
        };
        public LogController(ServerConfiguration serverConfiguration, IOptions<WebConfiguration> wcOpts)
        {
            if (serverConfiguration == null)
                throw new ArgumentNullException(nameof(serverConfiguration));
            _serverLoggingSection = serverConfiguration.Logging;
            WebConfiguration webConfiguration = wcOpts.Value;
            _waLoggingSection = webConfiguration.Logging;
        }

        [HttpGet]
        public DateTime[] GetDates(LogType logType)
        {
            string loc = GetLogLocation(logType);
            bool hasLoc = loc != null;

            // A missing logging section or location means no logs, so an empty list is returned
            // instead of an error.
            if (!hasLoc)
                return new DateTime[0];
            if (!LogFileTemplates.TryGetValue(logType, out var logFileNameTemplate))
                throw new NotSupportedException($"Log type {logType} is not supported.");

            // For the web admin template, the pattern becomes pritemex-wa-*.log and {Date} sits at
            // index 12, so characters 12 to 19 of each name are parsed as the date.
            var dates = Directory
                .EnumerateFiles(loc, logFileNameTemplate.Replace("{Date}", "*"))
                .Select(Path.GetFileName)
                .Select(lf => lf.Substring(logFileNameTemplate.IndexOf("{Date}", StringComparison.InvariantCulture),
                                          "yyyyMMdd".Length))
                .Select(dateString =>
                {
                    // The parse result is ignored. On a failed parse, date stays at
                    // default(DateTime), which the filter below removes.
                    DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
                    return date;
                })
                .Where(date => date != default(DateTime))
                .ToArray();
            return dates;
        }

        [HttpGet]
        public string GetLog(DateTime date, LogType logType)
        {
            string loc = GetLogLocation(logType);
            string log = LogFileName.Create(LogFileTemplates[logType], date);
            string logPath = Path.Combine(loc, log);
            // FileShare.ReadWrite allows the open while the logger still writes to the file, so
            // the current day's log can be read too.
            using (FileStream fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr =  new StreamReader(fs))
                return sr.ReadToEnd();
        }

        private string GetLogLocation(LogType logType)
        {
            // The null-conditional chains return null when a section is absent, and GetDates
            // treats null as no logs.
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

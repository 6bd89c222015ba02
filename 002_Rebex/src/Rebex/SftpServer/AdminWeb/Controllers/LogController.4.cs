/*
 * Serves stored log files to users in the webadmin role. It can list the dates that have a log
 * file for a log type, and it can return the full text of one day's log. Both actions find the
 * folder through GetLogLocation. That method maps the log type to a location from either the
 * server logging section or the web admin logging section. File names come from a per-type
 * template whose date macro is filled with a yyyyMMdd date. GetDates turns the macro into a
 * wildcard to list files, while GetLog puts a concrete date in its place to open one file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FileMode = System.IO.FileMode;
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
        /// Both configuration objects are required, but only their logging sections are kept, read
        /// once when the controller is built.
        /// </summary>
        public LogController(ServerConfiguration serverConfiguration, WebConfiguration wc)
        {
            if (serverConfiguration == null)
            {
                throw new ArgumentNullException(nameof(serverConfiguration));
            }
            this._serverLoggingSection = serverConfiguration.Logging;

            if (wc == null)
            {
                throw new ArgumentNullException(nameof(wc));
            }

            this._waLoggingSection = wc.Logging;
        }

        private const string LognameTemplateMacro = "{Date}";
        private const string DateFormatString = "yyyyMMdd";

        private readonly LoggingSection _serverLoggingSection;
        private readonly WebLoggingSection _waLoggingSection;

        private static readonly Dictionary<LogType, string> LogFileTemplates = new Dictionary<LogType, string>
        {
            {LogType.WebAdmin, "pritemex-wa-" + LognameTemplateMacro + ".log"},
            {LogType.Access, "pritemex-audit-" + LognameTemplateMacro + ".log"},
            {LogType.Server, "pritemex-server-" + LognameTemplateMacro + ".log"}
        };

        [HttpGet]
        public DateTime[] GetDates(LogType logType)
        {
            var logFileFolder = this.GetLogLocation(logType);
            if (logFileFolder == null)
            {
                // A log type with no configured location has nothing to search, so the result is
                // an empty list rather than an error.
                return new DateTime[0];
            }

            if (!LogFileTemplates.TryGetValue(logType, out var logFileNameTemplate))
            {
                throw new NotSupportedException($"Log type {logType} is not supported.");
            }

            // Matches names from the template with the date macro replaced by a wildcard, then
            // cuts the date out at the macro's offset. For "pritemex-server-{Date}.log" the offset is
            // 12, so "pritemex-server-20240105.log" yields "20240105" (8 chars, the length of
            // "yyyyMMdd").
            var logfiles = Directory.EnumerateFiles(logFileFolder, logFileNameTemplate.Replace(LognameTemplateMacro, "*"))
                .Select(Path.GetFileName)
                .Select(lf => lf.Substring(logFileNameTemplate.IndexOf(LognameTemplateMacro, StringComparison.InvariantCulture), DateFormatString.Length));

            var dates = logfiles.Select(dateString =>
            {
                // A matched name whose cut-out part is not a valid date leaves dt at
                // default(DateTime), and the Where below drops it. A name whose date segment reads
                // "backup01", for example, is skipped.
                DateTime.TryParseExact(dateString, DateFormatString, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt);

                return dt;
            })
                .Where(date => date != default(DateTime))
                .ToArray();

            return dates;
        }

        [HttpGet]
        public string GetLog(DateTime date, LogType logType)
        {
            var logFileFolder = this.GetLogLocation(logType);

            // Only the calendar date is formatted, so any time-of-day in the request is ignored.
            // Indexing the dictionary throws for a type that has no template.
            var logFileName = LogFileTemplates[logType].Replace(LognameTemplateMacro, date.ToString(DateFormatString, CultureInfo.InvariantCulture));

            var fullFileName = Path.Combine(logFileFolder, logFileName);

            // FileShare.ReadWrite allows the file to be opened while a logger still holds it open
            // for writing. The whole file is returned as one string.
            using (var fs = new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// The null-conditional chain returns null when a logging section or its sub-section is
        /// missing, instead of throwing. Only types without a case here throw
        /// NotSupportedException.
        /// </summary>
        private string GetLogLocation(LogType logType)
        {
            switch (logType)
            {
                case LogType.Access:
                    return this._serverLoggingSection?.Access?.NormalizedLocation;
                case LogType.Server:
                    return this._serverLoggingSection?.Server?.NormalizedLocation;
                case LogType.WebAdmin:
                    return this._waLoggingSection?.NormalizedLocation;
                default:
                    throw new NotSupportedException($"Log type {logType} is not supported.");
            }
        }
    }
}

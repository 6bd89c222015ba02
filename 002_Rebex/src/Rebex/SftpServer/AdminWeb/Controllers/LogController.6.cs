using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;                       // [Authorize]
using Microsoft.AspNetCore.Http;                                // HttpRequest
using Microsoft.AspNetCore.Mvc;                                 // Controller
using Microsoft.Extensions.Options;                             // IOptions<>
using Rebex.SftpServer.AdminWeb.Configuration;                  // WebConfiguration
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.AdminWeb.Services;
using Rebex.SftpServer.Config;                                  // ServerConfiguration


namespace Rebex.SftpServer.AdminWeb.Controllers
{
    /// <summary>
    /// MVC controller for <i>Log</i> pages. Available to web administrators only.
    /// </summary>
    [Authorize (Roles = "webadmin")]
    [ValidateAntiForgeryToken]
    public class LogController : Controller
    {
        
        /// <summary>
        /// Each template must contain "{Date}" exactly once; GetDates locates the date by its first
        /// occurrence.
        /// </summary>
        private static readonly Dictionary<LogType, string> LogFileTemplates = new Dictionary<LogType, string>
        {
            { LogType. WebAdmin, "pritemex-wa-{Date}.log" },
            { LogType.   Access, "pritemex-audit-{Date}.log" },
            { LogType.   Server, "pritemex-server-{Date}.log" },
        };

        private readonly LoggingSection _serverLoggingSection;
        private readonly WebLoggingSection _waLoggingSection;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serverConfiguration">Server configuration.</param>
        /// <param name="wcOpts">The web/gui configuration.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="serverConfiguration"/> is null.
        /// </exception>
        public LogController (ServerConfiguration serverConfiguration, IOptions<WebConfiguration> wcOpts)
        {
            if (serverConfiguration is null)
                throw new ArgumentNullException (nameof (serverConfiguration));
            var webAdminOpts = wcOpts.Value;
            _serverLoggingSection = serverConfiguration.Logging;
            _waLoggingSection = webAdminOpts.Logging;
        }


        // MVC actions


        [HttpGet]
        public DateTime[] GetDates (LogType logType)
        {
            string location = GetLogLocation (logType);
            // A log type with no configured location yields an empty list rather than an error.
            if (location is null)
                return new DateTime[0];
            if (!LogFileTemplates.TryGetValue (logType, out string logFileNameTemplate))
                throw new NotSupportedException ($"Log type {logType} is not supported.");
            // Cuts the template beginning at the *first* position where 'Date' manifests.
            var logFileNameTemplateForDate = logFileNameTemplate.Replace ("{Date}", "*");
            // The search pattern replaces "{Date}" with "*", so any file with the fixed prefix and
            // suffix matches, dated or not.
            var logFileNames = Directory.EnumerateFiles (location, logFileNameTemplateForDate)
                .Select (Path.GetFileName);
            // The date is cut from the file name at the offset where "{Date}" sits in the
            // template, since the prefix before it is fixed; for "pritemex-wa-{Date}.log" that is
            // offset 8, taking 8 characters.
            var dateStrings = logFileNames.Select (
                lf => lf.Substring (logFileNameTemplate.IndexOf ("{Date}", StringComparison.InvariantCulture), "yyyyMMdd".Length));
            // Names whose cut text is not a valid yyyyMMdd date parse to default(DateTime) and are
            // dropped on the next line.
            var dates = dateStrings.Select (GetDate);
            var dateNonDefault = dates.Where (date => date != default);
            DateTime[] logDates = dateNonDefault.ToArray();
            return logDates;
        }


        [HttpGet]
        public string GetLog (DateTime date, LogType logType)
        {
            var location = GetLogLocation (logType);
            // The file name is built from the same template that GetDates parses, so the two must
            // stay in step.
            var fileName = LogFileTemplates[logType]. Fmt (date);
            var filePath = Path.Combine (location, fileName);
            // FileShare.ReadWrite lets the file be opened while the logger still holds it for
            // writing.
            using (var fs = new FileStream (filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite /* we read from the same file that the app writes to */))
            using (var sr = new StreamReader (fs)) {
                var fileText = sr.ReadToEnd();
                return fileText;
            }
        }


        // Helpers


        private static DateTime GetDate (string dateString)
        {
            // On a parse failure the out value is default(DateTime), which callers treat as "no
            // date".
            DateTime.TryParseExact (dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date);
            return date;
        }


        /// <summary>
        /// Returns null when the relevant logging section or its location is not configured.
        /// </summary>
        private string GetLogLocation (LogType logType)
        {
            switch (logType) {
                case LogType.WebAdmin:
                    return _waLoggingSection?.NormalizedLocation;
                case LogType.Access:
                    return _serverLoggingSection?.Access?.NormalizedLocation;
                case LogType.Server:
                    return _serverLoggingSection?.Server?.NormalizedLocation;
                default:
                    throw new NotSupportedException ($"Log type {logType} is not supported.");
            }
        }
    }

}

/*
 * Lists and returns log files for three log kinds: web admin, access (audit) and server.
 * GetLogLocation maps a log type to a directory taken from the server or web configuration
 * sections captured in the constructor. GetDates matches files in that directory against the
 * type's name template and parses the date embedded in each name. GetLog fills the template with a
 * requested date and returns the whole file as text.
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
	[Authorize(Roles = "webadmin")] // allow only administrators to make requests
	[ValidateAntiForgeryToken] // For AJAX
	public partial class LogController : Controller
	{
		/// <summary>
		/// Each template holds one {Date} placeholder; GetDates swaps it for a wildcard and uses
		/// its position to cut dates out of file names, while GetLog fills it through
		/// LogFileNameFormatter.
		/// </summary>
		private static readonly IReadOnlyDictionary<LogType, string> LogFileTemplates = new Dictionary<LogType, string>
		{
			{LogType.WebAdmin, "pritemex-wa-{Date}.log"},
			{LogType.Access, "pritemex-audit-{Date}.log"},
			{LogType.Server, "pritemex-server-{Date}.log"},
		};

		private readonly LoggingSection _serverLoggingSection;
		private readonly WebLoggingSection _waLoggingSection;

		public LogController(ServerConfiguration serverConfiguration, IOptions<WebConfiguration> wcOpts)
		{
			if (serverConfiguration == null) throw new ArgumentNullException(nameof(serverConfiguration));

			// Either section may be null; GetLogLocation absorbs that with null-conditional
			// access.
			_serverLoggingSection = serverConfiguration.Logging;
			_waLoggingSection = wcOpts.Value.Logging;
		}

		[HttpGet]
		public DateTime[] GetDates(LogType logType)
		{
			var logDir = GetLogLocation(logType);
			if (logDir == null)
				return new DateTime[0]; // not configured to log -> no log files

			// GetLogLocation already throws for unknown types, so this fires only for a type that
			// has a location but no template.
			if (!LogFileTemplates.TryGetValue(logType, out var logFileNameTemplate))
				throw new NotSupportedException($"Log type {logType} is not supported.");

			// get all log files
			return Directory.EnumerateFiles(
					logDir,
					logFileNameTemplate.Replace("{Date}", "*")
				)
				.Select(Path.GetFileName)
				// extract DateTimes out of file name
				.Select((lf) => lf.Substring(
					logFileNameTemplate.IndexOf("{Date}", StringComparison.InvariantCulture),
					"yyyyMMdd".Length
					))
				.Select((dateString) =>
				{
					// The substring before this starts at the placeholder index, 15 for the audit
					// template, and spans eight characters; names that fail to parse leave
					// default(DateTime), which the Where below drops.
					DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture,
						DateTimeStyles.None, out var date);
					return date;
				})
				.Where((date) => date != default(DateTime))
				.ToArray();
		}

		[HttpGet]
		public string GetLog(DateTime date, LogType logType)
		{
			// get log file path
			var logDir = GetLogLocation(logType);
			var fileName = LogFileNameFormatter.FillDate(LogFileTemplates[logType], date);
			var logPath = Path.Combine(logDir, fileName);

			// open & read the file
			using (var logFilestream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var logStreamReader = new StreamReader(logFilestream))
			{
				// FileShare.ReadWrite lets the file open while a logger still has it open for
				// writing.
				return logStreamReader.ReadToEnd();
			}
		}

		private string GetLogLocation(LogType logType)
		{
			// Returns null when a section or subsection is missing, which GetDates reports as no
			// log files.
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

/*
 * Serves daily log files to admin web users: one action lists the dates for which a log of a given
 * type exists, the other returns one day's log as text. Both actions find the directory through
 * GetLogLocation, which reads the logging sections stored by the constructor. File names come from
 * the static template table, keyed by log type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Rebex.SftpServer.AdminWeb.Configuration;
using Rebex.SftpServer.AdminWeb.Models;
using Rebex.SftpServer.Config;
using LoggingSection = Rebex.SftpServer.Config.LoggingSection;
using WebLoggingSection = Rebex.SftpServer.Config.WebLoggingSection;

namespace Rebex.SftpServer.AdminWeb.Controllers
{
	[Authorize(Roles = "webadmin")]
	[ValidateAntiForgeryToken]
	public partial class LogController : Controller
	{
		[HttpGet]
		public DateTime[] GetDates(LogType logType)
		{
			string logLocation = GetLogLocation(logType);
			// No configured location means no logs, so an empty list is returned instead of an
			// error.
			if (logLocation == null)
				return new DateTime[0];

			if (!LogFileTemplates.TryGetValue(logType, out var logFileNameTemplate))
				throw new NotSupportedException($"Log type {logType} is not supported.");

			// Each template becomes a wildcard pattern, and the eight date characters are cut from
			// where "{Date}" starts. For "pritemex-audit-{Date}.log" that is offset 11, so
			// "pritemex-audit-20240105.log" gives "20240105".
			IEnumerable<string> logfiles = Directory.EnumerateFiles(logLocation, logFileNameTemplate.Replace("{Date}", "*"))
				.Select(Path.GetFileName)
				.Select(lf => lf.Substring(logFileNameTemplate.IndexOf("{Date}", StringComparison.InvariantCulture), "yyyyMMdd".Length));
			// Names whose date part fails to parse, such as month 13 in "20241301", become
			// default(DateTime) and are filtered out.
			var dates = logfiles
				.Select(dateString => DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) 
					? date 
					: default(DateTime))
				.Where(date => date != default(DateTime))
				.ToArray();

			return dates;
		}

		[HttpGet]
		public string GetLog(DateTime date, LogType logType)
		{
			string logLocation = GetLogLocation(logType);
			string logFilename = LogFileTemplates[logType].FormatWith(date);
			string path = Path.Combine(logLocation, logFilename);
			// FileShare.ReadWrite lets the file open even while a logger still holds it open for
			// writing.
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var sr = new StreamReader(fs))
				return sr.ReadToEnd();
		}

		private string GetLogLocation(LogType logType)
		{
			switch (logType)
			{
				case LogType.Access:
					// The null-conditional chain yields null when either section is absent, which
					// GetDates treats as having no logs.
					return _serverLoggingSection?.Access?.NormalizedLocation;
				case LogType.Server:
					var serverSection = _serverLoggingSection?.Server;
					return serverSection == null ? null : serverSection.NormalizedLocation;
				case LogType.WebAdmin:
					var waLog = _waLoggingSection;
					return waLog == null ? null : waLog.NormalizedLocation;
				default: throw new NotSupportedException($"Log type {logType} is not supported.");
			}
		}

		/// <summary>
		/// Null arguments throw, but the logging sections taken from them may themselves be null,
		/// and GetLogLocation allows for that.
		/// </summary>
		public LogController(ServerConfiguration serverConfiguration, WebConfiguration wc)
		{
			if (serverConfiguration == null) throw new ArgumentNullException(nameof(serverConfiguration));
			_serverLoggingSection = serverConfiguration.Logging;

			if (wc == null) throw new ArgumentNullException(nameof(wc));
			_waLoggingSection = wc.Logging;
		}

		/// <summary>
		/// Each template holds exactly one "{Date}" placeholder, which GetDates relies on to locate
		/// the date in file names.
		/// </summary>
		static LogController() => LogFileTemplates = new Dictionary<LogType, string>
		{
			{LogType.WebAdmin, "pritemex-wa-{Date}.log"},
			{LogType.Access, "pritemex-audit-{Date}.log"},
			{LogType.Server, "pritemex-server-{Date}.log"}
		};
	}
}

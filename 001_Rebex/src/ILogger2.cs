using System;
using System.Text;
using Rebex;

/// <summary>
/// The session context a protocol module gets when it creates a subsystem: settings, the user's
/// file system, command hooks, encoding, error reporting and logging.
/// </summary>
internal interface ILogger2
{
	T GetSetting<T>(ConfigKeys key, T defaultValue);

	IFileSystem GetFileSystem();

	string GetApplicationPath();

	// Name of the user.
	string Name2 { get; }

	object Identity { get; }

	bool TryRunCommand(IAuthRequest request, ConsoleWriter console, string command, IExtensionFilter filter, out int exitCode, out IRedirectTarget target);

	Encoding GetEncoding();

	void ReportError(IChannel channel, Exception ex);

	void Log(LogLevel level, string format, params object[] arguments);
}

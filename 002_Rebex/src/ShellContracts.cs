/*
 * Declares the shell contracts. IChannelFactory creates an IProcess for a command from an
 * AuthenticationRequest, which exposes the host, logger, target session, headers, and read, write
 * and secure streams. ILogger2 reads environment settings by EnvironmentKeys and can try to open a
 * process. ConsoleOutput formats and appends text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Rebex;

internal interface IProcess
{
	int State { get; }

	bool IsRunning { get; }

	void Open();

	bool Close(int exitCode);

	void Flush();

	void Reset();

	event EventHandler Closed;
}

internal interface AuthenticationRequest
{
	string Host { get; }

	ILogger2 Logger { get; }

	ChannelSession Target { get; }

	ISessionClient Options { get; }

	string Path { get; set; }

	Dictionary<string, string> Headers { get; }

	bool IsSecure { get; }

	TerminalWriter Credentials { get; }

	int Register(IProcess process);

	bool Unregister(string name);

	Stream OpenRead();

	Stream OpenWrite();

	Stream OpenSecure();
}

internal interface IChannelFactory
{
	IProcess Create(AuthenticationRequest request, string command, CommandLineParser parser);
}

/// <summary>
/// Keys start at 1, so a default EnvironmentKeys value of 0 names no setting.
/// </summary>
internal enum EnvironmentKeys : int
{
	Banner = 1,
	Welcome = 2,
	Goodbye = 3,
	ServerName2 = 4,
	RootPath = 5,
	Prompt = 6,
	RootPathEnabled = 7,
	ResolveSymlinks = 8,
}

internal interface ILogger2
{
	/// <summary>
	/// Takes a key and a value of the same type T that it returns.
	/// </summary>
	T Log<T>(EnvironmentKeys key, T defaultValue);

	ISessionClient GetContext();

	string GetName();

	object Tag { get; }

	string Prefix { get; }

	/// <summary>
	/// Returns bool and hands back the exit code and process through out parameters. The language
	/// requires both to be set on every return.
	/// </summary>
	bool TryOpen(AuthenticationRequest request, ConsoleOutput output, string command, CommandLineParser parser, out int exitCode, out IProcess process);

	Encoding GetEncoding();

	void LogError(ChannelSession session, Exception error);

	void LogMessage(LogLevel level, string format, params object[] args);
}

internal interface ConsoleOutput
{
	void Format(string format, params object[] args);

	void Append(string format, params object[] args);

	void Format(object value);

	void Append(object value);

	void Append();
}

using System;

/// <summary>
/// A command that a shell channel runs on its own thread, with the channel's streams as its
/// input and output.
/// </summary>
internal interface IRedirectTarget
{
	int ExitCode { get; }

	void Start();

	void Stop();

	void Kill();

	/// <summary>
	/// Returns false when the command is still running after the given number of milliseconds
	/// (-1 waits without limit).
	/// </summary>
	bool WaitForExit(int milliseconds);

	event EventHandler Finished;
}

/// <summary>
/// Text output of a shell command.
/// </summary>
internal interface ConsoleWriter
{
	void Write(object value);

	void WriteLine(object value);

	void Write(string format, params object[] args);

	void WriteLine(string format, params object[] args);

	void WriteLine();
}

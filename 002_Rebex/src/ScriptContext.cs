/*
 * Gives a script console input and output by forwarding every read, write and stream request to
 * the ScriptCommand passed to the constructor, and exposes the owner, interactive flag and title
 * fixed at construction. It holds no state of its own beyond those four values.
 */
using System.IO;

internal class ScriptContext
{
    private readonly ScriptCommand command;
    private readonly ILogger2 logger;
    private readonly bool isInteractive;
    private readonly string title;

    internal ScriptContext(ScriptCommand command, ILogger2 logger, bool isInteractive, string title)
    {
        this.command = command;
        this.logger = logger;
        this.isInteractive = isInteractive;
        this.title = title;
    }

    /// <summary>
    /// Owner is null whenever the logger's Context is not a ServerUser, because of the 'as' cast.
    /// </summary>
    public ServerUser Owner => this.logger.Context as ServerUser;

    public bool IsInteractive => this.isInteractive;

    public string Title => this.title;

    public void Flush() => this.command.Refresh();

    public void WriteFormat(string value, params object[] args) => this.command.Write(value, args);

    public void WriteLineFormat(string value, params object[] args) => this.command.WriteLine(value, args);

    public void Write(object value) => this.command.Write(value);

    public void WriteLine(object value) => this.command.WriteLine(value);

    public void WriteNewLine() => this.command.WriteLine();

    public char? ReadChar() => this.command.ReadChar();

    /// <summary>
    /// ReadLine always passes false to ReadInput, while ReadLineEcho lets the caller choose that
    /// flag.
    /// </summary>
    public string ReadLine() => this.command.ReadInput(false);

    public string ReadLineEcho(bool echo) => this.command.ReadInput(echo);

    public Stream GetInputStream() => this.command.StandardInput;

    public Stream GetOutputStream() => this.command.StandardOutput;

    public Stream GetErrorStream() => this.command.StandardError;
}

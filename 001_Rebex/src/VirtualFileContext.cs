using System.IO;

/// <summary>
/// Gives a shell session access to a process's streams and console through the runner it was
/// created with.
/// </summary>
public class VirtualFileContext
{
    internal VirtualFileContext(ProcessRunner globalShellExecuter, ILogger2 ourChannelStd, bool sshExit, string earlyOutputHdr)
    {
        runner = globalShellExecuter;
        logger = ourChannelStd;
        isTransient = sshExit;
        displayName = earlyOutputHdr;
    }

    /// <summary>
    /// Gets the corresponding <see cref="ServerUser" />.
    /// </summary>
    public ServerUser Host => logger.Identity as ServerUser;

    public bool IsTransient => isTransient;

    public string DisplayName => displayName;
    private readonly ProcessRunner runner;
    private readonly ILogger2 logger;
    private readonly bool isTransient;
    private readonly string displayName;

    public void Close() => runner.CloseOutput();

    public void WriteLineFormat(string format, params object[] args) => runner.WriteLine(format, args);

    public void WriteFormat(string format, params object[] args) => runner.Write(format, args);

    public void WriteLine(object value) => runner.WriteLine(value);

    public void Write(object value) => runner.Write(value);

    public void Flush() => runner.Flush();

    public char? PeekChar() => runner.PeekChar();

    public string ReadLine() => runner.ReadLine(false);

    /// <param name="noEcho">Determines whether the typed characters are echoed (<see langword="false" />) or not (<see langword="true" />).</param>
    public string ReadText(bool noEcho) => runner.ReadLine(noEcho);

    /// <summary>
    /// Returns the runner's standard input: what the client sends.
    /// </summary>
    public Stream InputStream() => runner.StandardInput;

    /// <summary>
    /// Returns the runner's standard output: what the client receives.
    /// </summary>
    public Stream OutputStream() => runner.StandardOutput;

    /// <summary>
    /// Returns the runner's standard error: what the client receives as its error stream.
    /// </summary>
    public Stream ErrorStream() => runner.StandardError;
}

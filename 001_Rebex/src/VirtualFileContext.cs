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

    public void Close() => runner.lsr();

    public void WriteLineFormat(string p0, params object[] p1) => runner.xzb(p0, p1);

    public void WriteFormat(string p0, params object[] p1) => runner.xyy(p0, p1);

    public void WriteLine(object value) => runner.xzb(value);

    public void Write(object value) => runner.xyy(value);

    public void Flush() => runner.xzb();

    public char? PeekChar() => runner.lsx();

    public string ReadLine() => runner.lsz(false);

    /// <param name="errChannel">Determines whether to read from the standard output (<see langword="false" />) or standard error (<see langword="true" />).</param>
    public string ReadText(bool errChannel) => runner.lsz(errChannel);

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

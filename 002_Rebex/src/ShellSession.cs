/*
 * Runs a shell or exec session over an SSH channel. Client bytes go into a bounded input pipe that
 * the shell process reads. Stdout and stderr each get their own pipe, and a background thread
 * drains each pipe onto the channel. The constructor builds environment variables from service
 * settings; ReceiveData records terminal size; Initialize creates the input pipe and VirtualShell,
 * and Start2 launches it. The writeCount and eofCount fields, guarded by syncRoot, make sure the
 * channel is closed with the exit code only once the process has finished and every opened output
 * sender has drained. Close stops the child and the shell, and kills them if they are still
 * running after one second.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rebex.IO;

internal class ShellChannel : Subsystem, IAuthRequest
{
    /// <summary>
    /// Capacity of the input pipe; MaxPacketSize reports this pipe's remaining free space.
    /// </summary>
    private const int InputWindowSize = 131072;
    private const int ChannelWindowSize = 16384;
    /// <summary>
    /// Milliseconds a sender may keep retrying one partially sent buffer before it closes the
    /// source and the channel.
    /// </summary>
    private const int SendTimeout = 180000;

    private readonly object syncRoot;
    private readonly string id;
    private readonly ILogger2 service;
    private readonly AccessLevel2 mode;

    private ShellPipe inputWindow;
    private System.IO.Stream stdin, stdinReader;
    private ShellPipe stdout, stderr;
    /// <summary>
    /// Number of output sender threads still running: incremented when stdout or stderr is first
    /// opened, decremented when its sender ends.
    /// </summary>
    private int writeCount;
    /// <summary>
    /// Process exit code, null until Process_Finished runs; a sender that finishes last uses it to
    /// close the channel.
    /// </summary>
    private int? eofCount;
    private IChannel channel;
    private AnsiTerminal terminal;
    private IRedirectTarget process;
    private IRedirectTarget childProcess;
    private Thread stderrThread;
    private Thread stdoutThread;
    private bool stdoutClosed;
    private bool stdinClosed;
    private string term;
    private int cols;
    private int rows;
    private readonly IFileSystem fileSystem;
    private string home;
    private readonly Dictionary<string, string> env;

    public ShellChannel(ILogger2 service, AccessLevel2 mode, string id)
    {
        this.syncRoot = new object();
        this.env = new Dictionary<string, string>();

        this.service = service;
        this.id = id;
        this.mode = mode;

        this.fileSystem = service.GetFileSystem();
        if (fileSystem == null)
            fileSystem = new UnsupportedFileSystem();

        home = service.GetApplicationPath();
        env["HOME"] = home;
        var entry = fileSystem.GetItemInfo(home);
        // HOME keeps the configured path, but when it is not an existing directory the working
        // directory (and PWD below) falls back to "/".
        if (entry == null || entry.Type != ItemType.Directory)
            home = "/";

        env["USER"] = this.service.Name2;
        env["OSVERSION"] = this.service.GetSetting<string>(ConfigKeys.Greeting, "1.0");
        env["SHELL"] = this.service.GetSetting<string>(ConfigKeys.ShellPath, "bash");
        env["PWD"] = home;
        env["OSTYPE"] = this.service.GetSetting<string>(ConfigKeys.ServerBanner, "Rebex Virtual Shell");
        env["HOSTNAME"] = this.service.GetSetting<string>(ConfigKeys.Realm, "localhost");
    }

    public ILogger2 Context => service;

    string IAuthRequest.ContextId => home;

    bool IAuthRequest.Settings => id != null;

    ILogger2 IAuthRequest.Logger => service;

    string Subsystem.ChannelType => "shell";

    int Subsystem.MaxPacketSize => inputWindow.FreeSpace;

    IChannel IAuthRequest.SshChannel => channel;

    /// <summary>
    /// Terminal values can arrive before Initialize; in that case SetEnvConsole returns early and
    /// Initialize applies them once it creates the terminal.
    /// </summary>
    void Subsystem.ReceiveData(string term, int cols, int rows)
    {
        this.term = term;
        this.cols = cols;
        this.rows = rows;

        SetEnvConsole();
    }

    private void SetEnvConsole()
    {
        var writer = this.terminal;
        if (writer == null)
            return;

        terminal.Configure(term, cols, rows);
        env["TERM"] = term;
        env["COLUMNS"] = cols.ToString();
        env["ROWS"] = rows.ToString();
    }

    void Subsystem.Initialize(IChannel channel, string subsystem)
    {
        this.channel = channel;
        this.env["SSH_CLIENT"] = channel.ChannelName;
        this.inputWindow = new ShellPipe(InputWindowSize);
        // Each read by the shell frees pipe space, so the channel is asked to update its window.
        this.inputWindow.DataRead += InputWindow_DataReceived;
        this.stdin = inputWindow.WriteStream;
        this.stdinReader = inputWindow.ReadStream;

        if (this.process == null)
        {
            // A null subsystem means an interactive shell; otherwise it is the command text for
            // exec.
            if (subsystem == null)
                this.service.Log(Rebex.LogLevel.Debug, "Starting 'shell' subsystem.");
            else
                this.service.Log(Rebex.LogLevel.Debug, "Starting 'exec' subsystem for: {0}.", subsystem);

            process = new VirtualShell(this, subsystem);
        }

        // A terminal is only created when ReceiveData supplied a terminal type before this call.
        if (term != null)
        {
            terminal = new AnsiTerminal(this);
            SetEnvConsole();
        }
    }

    /// <summary>
    /// Must run after Initialize, which creates the process.
    /// </summary>
    void Subsystem.Start2()
    {
        this.process.Finished += Process_Finished;
        this.process.Start();
    }

    System.IO.Stream IAuthRequest.OpenStdin() => stdinReader;

    System.IO.Stream IAuthRequest.CreateStream() => ((IAuthRequest)this).OpenStdout();

    /// <summary>
    /// Created lazily: the first call makes the pipe and its sender thread and counts them once in
    /// writeCount; later calls return the same write stream.
    /// </summary>
    System.IO.Stream IAuthRequest.OpenStdout()
    {
        lock (syncRoot)
        {
            if (stdout != null)
                return stdout.WriteStream;

            ++writeCount;

            stdout = new ShellPipe(ChannelWindowSize);
            stdoutThread = new Thread(DoSendStdOut);
            stdoutThread.IsBackground = true;
            stdoutThread.Name = Thread.CurrentThread.Name + ".OutputSender";
            stdoutThread.Start();

            return stdout.WriteStream;
        }
    }

    System.IO.Stream IAuthRequest.OpenStderr()
    {
        lock (syncRoot)
        {
            if (stderr != null)
                return stderr.WriteStream;

            ++writeCount;

            stderr = new ShellPipe(ChannelWindowSize);
            stderrThread = new Thread(DoSendStdErr);
            stderrThread.IsBackground = true;
            stderrThread.Name = Thread.CurrentThread.Name + ".ErrorSender";
            stderrThread.Start();

            return stderr.WriteStream;
        }
    }

    private void InputWindow_DataReceived(object sender, EventArgs e)
    {
        this.channel.UpdateWindow();
    }

    /// <summary>
    /// A null stream sends normal channel data, otherwise extended data on that stream number. Each
    /// read of up to 16384 bytes is retried until RequestData has accepted all of it.
    /// </summary>
    private void SendStream(int? stream, System.IO.Stream source)
    {
        var sent = false;
        var isLast = false;
        var sentEOF = default(int?);
        var buffer = new byte[ChannelWindowSize];
        try
        {
            while (true)
            {
                int length;
                try
                {
                    length = source.Read(buffer, 0, buffer.Length);

                }
                catch (ObjectDisposedException)
                {
                    // object disposed = disconnected, gracefully exit
                    sent = true;
                    break;
                }

                // Zero bytes means the pipe's write end was closed, for example by
                // Process_Finished or Close.
                if (length == 0)
                {
                    sent = true;
                    break;
                }

                var startTick = Environment.TickCount;
                var sum = 0;
                while (true)
                {
                    int r;
                    if (stream == null)
                        r = channel.RequestData(buffer, sum, length);
                    else
                        r = channel.RequestData(stream.Value, buffer, sum, length);

                    // Example: with length 16384, a call accepting 10000 leaves sum 10000 and
                    // length 6384, so the next call sends the remainder from offset 10000.
                    if (r == length)
                        break;

                    sum += r;
                    length -= r;

                    if (this.stdoutClosed)
                    {
                        // local end was closed while waiting, skip packet
                        sent = true;
                        break;
                    }

                    var diff = Environment.TickCount - startTick;
                    if (diff > SendTimeout)
                    {
                        this.service.Log(Rebex.LogLevel.Info, "Timed out while sending data, closing channel.");
                        source.Close();
                        channel.Close(this.eofCount);
                        return;
                    }

                    // Nothing accepted: sleep 1 ms so the retry loop does not spin at full speed
                    // while the remote window is full.
                    if (r == 0)
                    {
                        // no more space to send, remote window is probably full

                        if (diff > 5000 && this.channel.IsClosed)
                        {
                            // when sending fails for more than 5 seconds and remote stream is half-closed,
                            //  there's no point to continue (nobody listens)
                            this.service.Log(Rebex.LogLevel.Info, "Timed out while sending data through half-closed channel.");
                            sent = true;
                            if (sent)
                                break;
                        }

                        Thread.Sleep(1);
                    }
                }
            }

            // The last sender to finish signals end of data and, if the process has already
            // exited, closes with its exit code; otherwise Process_Finished closes later because
            // writeCount is then zero.
            if (sent)
            {
                var g1 = this.syncRoot;
                lock (g1)
                {
                    --writeCount;
                    isLast = writeCount == 0;
                    sentEOF = this.eofCount;
                }

                if (isLast)
                {
                    channel.EndOfTransmission();
                    if (sentEOF != null)
                        channel.Close(sentEOF);
                }
            }
        }
        catch (Exception ex)
        {
            service.ReportError(this.channel, ex);
        }
    }

    /// <summary>
    /// Client data is dropped once ShutdownSend or Close has set stdinClosed.
    /// </summary>
    void Subsystem.ForwardData(byte[] buffer, int offset, int count)
    {
        ArgumentValidator.CheckBuffer(buffer, offset, count);

        var g = stdin;

        lock (g)
        {
            if (stdinClosed == false)
                stdin.Write(buffer, offset, count);
        }
    }

    void Subsystem.ShutdownSend()
    {
        var g = stdin;
        lock (g)
        {
            stdinClosed = true;
        }
        stdin.Close();
    }

    /// <summary>
    /// Closing stdin gives the shell end of input. Child and shell are stopped, then given one
    /// second to exit. Closing the output pipes ends the senders, and processes still running are
    /// killed.
    /// </summary>
    void Subsystem.Close()
    {
        var g = stdin;
        lock (g)
        {
            stdinClosed = true;
            stdoutClosed = true;
        }
        stdin.Close();

        var child = childProcess;
        if (child != null)
            child.Stop();
        process.Stop();

        var exited = process.WaitForExit(1000);
        inputWindow.Close();

        lock (syncRoot)
        {
            if (stdout != null)
                stdout.Close();
            if (stderr != null)
                stderr.Close();
        }

        if (exited)
            return;

        if (child != null)
            child.Kill();
        process.Kill();
    }

    /// <summary>
    /// Closing the write ends makes each sender read zero bytes and finish. The exit code is stored
    /// under the lock so a sender finishing afterwards can see it. With no open output streams, the
    /// channel is closed here directly.
    /// </summary>
    private void Process_Finished(object sender, EventArgs e)
    {
        bool isLast;
        lock (syncRoot)
        {
            if (stdout != null)
                stdout.WriteStream.Close();
            if (stderr != null)
                stderr.WriteStream.Close();

            this.eofCount = process.ExitCode;
            isLast = writeCount == 0;
        }

        if (isLast)
            channel.Close(process.ExitCode);
    }

    string IAuthRequest.CurrentDirectory
    {
        get => home;
        set
        {
            home = value;
            env["PWD"] = value;
        }
    }

    IFileSystem IAuthRequest.FileSystem => fileSystem;

    Dictionary<string, string> IAuthRequest.Environment => env;

    AnsiTerminal IAuthRequest.Terminal => terminal;

    bool IAuthRequest.IsFullShell => mode == AccessLevel2.FullShell;

    /// <summary>
    /// Outside full-shell mode only "scp" and "rcp" pass.
    /// </summary>
    bool IAuthRequest.IsCommandAllowed(string command)
    {
        // Without the full shell only copying files with scp is allowed.
        if (mode != AccessLevel2.FullShell)
            return command == "scp" || command == "rcp";

        return true;
    }

    /// <summary>
    /// Stored in childProcess so Close can stop or kill it; the call waits indefinitely (-1) for
    /// the child to exit.
    /// </summary>
    int IAuthRequest.RunCommand(IRedirectTarget child)
    {
        try
        {
            childProcess = child;
            child.Start();
            child.WaitForExit(-1);
            return child.ExitCode;
        }
        finally
        {
            childProcess = null;
        }
    }

    private void DoSendStdOut() =>
        SendStream(null, stdout.ReadStream);

    /// <summary>
    /// Stderr is sent as extended data stream 1.
    /// </summary>
    private void DoSendStdErr() =>
        SendStream(1, stderr.ReadStream);
}

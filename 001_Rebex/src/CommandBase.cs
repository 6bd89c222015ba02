using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Rebex;

/// <summary>
/// A command run by a shell or exec channel: Execute runs on a thread of its own and talks to the
/// client through the channel's streams. Text goes through the channel's terminal when the client
/// asked for one, which also echoes what the user types.
/// </summary>
internal abstract class CommandBase : IRedirectTarget, ConsoleWriter
{
	private readonly IAuthRequest request;
	private readonly Encoding encoding;
	private readonly ManualResetEvent exited;
	private Thread thread;
	private volatile bool stopping;
	private int exitCode;
	private Stream input;
	private Stream output;
	private Stream error;
	private int peeked;
	private bool skipLineFeed;

	public event EventHandler Finished;

	protected CommandBase(IAuthRequest request)
	{
		if (request == null) throw new ArgumentNullException("request");
		this.request = request;
		this.encoding = request.Logger.GetEncoding() ?? Encoding.UTF8;
		this.exited = new ManualResetEvent(false);
		this.peeked = -1;
	}

	/// <summary>
	/// The body of the command. It ends when this method returns.
	/// </summary>
	protected abstract void Execute();

	public int ExitCode
	{
		get { return this.exitCode; }
	}

	/// <summary>
	/// The terminal of the channel, or null when the client asked for none.
	/// </summary>
	protected AnsiTerminal Terminal
	{
		get { return this.request.Terminal; }
	}

	internal Stream InputStream
	{
		get { return this.input ?? (this.input = this.request.OpenStdin()); }
	}

	/// <summary>
	/// Output passes through the terminal when there is one, so line ends become CR LF.
	/// </summary>
	internal Stream OutputStream
	{
		get
		{
			if (this.output == null)
			{
				AnsiTerminal terminal = this.request.Terminal;
				this.output = terminal != null ? terminal.Output : this.request.OpenStdout();
			}
			return this.output;
		}
	}

	internal Stream ErrorStream
	{
		get { return this.error ?? (this.error = this.request.OpenStderr()); }
	}

	#region Process

	public void Start()
	{
		Thread t = new Thread(Run);
		t.IsBackground = true;
		t.Name = GetType().Name;
		this.thread = t;
		t.Start();
	}

	private void Run()
	{
		try
		{
			Execute();
		}
		catch (Exception ex)
		{
			ReportError(ex);
			if (this.exitCode == 0)
				this.exitCode = 127;
		}
		finally
		{
			try
			{
				if (this.output != null)
					this.output.Flush();
			}
			catch (Exception)
			{
			}
			this.exited.Set();
			EventHandler finished = this.Finished;
			if (finished != null)
				finished(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Asks the command to end; ThrowIfShutdown throws from then on.
	/// </summary>
	public void Stop()
	{
		this.stopping = true;
	}

	public void Kill()
	{
		this.stopping = true;
		Thread t = this.thread;
		if (t != null && t != Thread.CurrentThread)
			t.Interrupt();
	}

	public bool WaitForExit(int milliseconds)
	{
		return this.exited.WaitOne(milliseconds);
	}

	protected void SetExitCode(int code)
	{
		this.exitCode = code;
	}

	protected void Exit(int code)
	{
		this.exitCode = code;
	}

	/// <summary>
	/// Reports an error of the command to the server log.
	/// </summary>
	protected void ReportError(Exception ex)
	{
		this.request.Logger.Log(LogLevel.Debug, "Command '{0}' failed: {1}", GetType().Name, ex.Message);
	}

	/// <summary>
	/// Throws once the channel has asked the command to stop.
	/// </summary>
	protected void ThrowIfShutdown()
	{
		if (this.stopping)
			throw new OperationCanceledException("The channel was closed.");
	}

	/// <summary>
	/// Ends the command's output.
	/// </summary>
	internal void CloseOutput()
	{
		Stream stream = this.output;
		if (stream != null)
			stream.Close();
	}

	#endregion

	#region Input

	private int ReadInputByte()
	{
		if (this.peeked >= 0)
		{
			int b = this.peeked;
			this.peeked = -1;
			return b;
		}
		return this.InputStream.ReadByte();
	}

	/// <summary>
	/// Returns the next character without taking it, or null at the end of the input.
	/// </summary>
	internal char? PeekChar()
	{
		if (this.peeked < 0)
			this.peeked = this.InputStream.ReadByte();
		if (this.peeked < 0)
			return null;
		return (char)this.peeked;
	}

	protected string ReadLine()
	{
		return ReadLine(false);
	}

	/// <summary>
	/// Reads one line of input without its line end. A CR, an LF or a CR LF pair ends the line.
	/// Returns null at the end of the input when nothing was read. With a terminal the typed
	/// characters are echoed, unless noEcho is set, and backspace removes the last one.
	/// </summary>
	internal string ReadLine(bool noEcho)
	{
		AnsiTerminal terminal = this.request.Terminal;
		List<byte> line = new List<byte>();
		while (true)
		{
			int b = ReadInputByte();
			if (b < 0)
			{
				if (line.Count == 0)
					return null;
				break;
			}

			if (b == '\n' && this.skipLineFeed)
			{
				this.skipLineFeed = false;
				continue;
			}
			this.skipLineFeed = false;

			if (b == '\r' || b == '\n')
			{
				this.skipLineFeed = b == '\r';
				if (terminal != null)
					WriteText("\n");
				break;
			}

			if (terminal != null)
			{
				// Ctrl+D on an empty line ends the input.
				if (b == 4 && line.Count == 0)
					return null;
				if (b == 8 || b == 127)
				{
					if (line.Count == 0)
						continue;
					// A multi-byte character is removed as a whole.
					int last = line.Count - 1;
					while (last > 0 && (line[last] & 0xC0) == 0x80)
						last--;
					line.RemoveRange(last, line.Count - last);
					if (!noEcho)
					{
						FlushOutput();
						terminal.MoveCursorLeft();
					}
					continue;
				}
				if (b < 32)
					continue;
				if (!noEcho)
				{
					this.OutputStream.WriteByte((byte)b);
					FlushOutput();
				}
			}

			line.Add((byte)b);
		}

		return this.encoding.GetString(line.ToArray());
	}

	#endregion

	#region Output

	private static string FormatText(string format, object[] args)
	{
		if (format == null)
			return string.Empty;
		// Without arguments the text is written as it is, so braces in it need no escaping.
		if (args == null || args.Length == 0)
			return format;
		return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
	}

	private void WriteText(string text)
	{
		if (text.Length == 0)
			return;
		byte[] bytes = this.encoding.GetBytes(text);
		Stream stream = this.OutputStream;
		stream.Write(bytes, 0, bytes.Length);
		stream.Flush();
	}

	private void FlushOutput()
	{
		this.OutputStream.Flush();
	}

	public void Write(object value)
	{
		WriteText(value == null ? string.Empty : value.ToString());
	}

	public void WriteLine(object value)
	{
		WriteText((value == null ? string.Empty : value.ToString()) + "\n");
	}

	public void Write(string format, params object[] args)
	{
		WriteText(FormatText(format, args));
	}

	public void WriteLine(string format, params object[] args)
	{
		WriteText(FormatText(format, args) + "\n");
	}

	public void WriteLine()
	{
		WriteText("\n");
	}

	/// <summary>
	/// Sends what was written so far.
	/// </summary>
	internal void Flush()
	{
		FlushOutput();
	}

	#endregion
}

/*
 * Runs a shell-like command process on its own background thread and gives it line-editing console
 * I/O over streams from an AuthenticationRequest. IProcess.Process takes the terminal, starts the
 * thread and calls OnProcess. When OnProcess ends, the thread raises Finished, clears the running
 * flag and signals the wait handle. Subclasses read input with ReadChar/ReadLine and write with
 * Write/WriteLine. When a terminal is present, ReadLine decodes ESC[ sequences for history recall,
 * cursor movement, insert/overwrite and delete. Close makes every later write or refresh throw
 * ShutdownException.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Rebex;

internal abstract class
TerminalSessionBase :
	IProcess,
	ConsoleOutput
{
	private readonly Encoding		_encoding;
	/// <summary>
	/// Created once in the constructor and kept, so a multi-byte character split across ReadChar
	/// calls stays buffered between calls.
	/// </summary>
	private readonly Decoder		_decoder;
	private readonly AuthenticationRequest	_manager;
	private readonly ILogger2		_logger;
	private readonly ChannelSession		_session;
	private TerminalWriter			_terminal;
	private Thread				_thread;

	/// <summary>
	/// Volatile because the worker thread writes these flags and other threads read them without a
	/// lock.
	/// </summary>
	private volatile bool			_isActive;
	private volatile bool			_isTerminated;
	private volatile bool			_isClosed;
	/// <summary>
	/// Starts at zero and becomes 127 when OnProcess throws.
	/// </summary>
	private		     int		_exitCode;

	private Stream				_stdinStream;		// shell's stdin
	private Stream				_stdoutStream;		// shell's stdout
	private Stream				_stderrStream;		// shell's stderr
	private readonly ManualResetEvent	_manualResetEvent;

	int IProcess.State
	{
		get { return _exitCode; }
	}

	protected void SetState(int value)
	{
		_exitCode = value;
	}

	protected TerminalWriter Terminal
	{
		get { return _terminal; }
	}

	/// <summary>
	/// Resolved on first use and cached, so later reads reuse the first stream obtained.
	/// </summary>
	protected Stream InputStream
	{
		get
		{
			if (_stdinStream == null)
			{
				_stdinStream = _manager.GetInputStream();
			}
			return _stdinStream;
		}
	}

	/// <summary>
	/// With a terminal, output goes to the terminal's Output; otherwise it goes to the manager's
	/// output stream. The choice is cached on first access, and Process assigns _terminal before
	/// the worker thread starts.
	/// </summary>
	protected Stream OutputStream
	{
		get
		{
			if (_stdoutStream == null)
			{
				if (_terminal != null)
				{
					_stdoutStream = _terminal.Output;
				}
				else
				{
					_stdoutStream = _manager.GetOutputStream();
				}
			}
			return _stdoutStream;
		}
	}

	/// <summary>
	/// With a terminal, stderr shares the terminal's output stream with stdout.
	/// </summary>
	protected Stream ErrorStream
	{
		get
		{
			if (_stderrStream == null)
			{
				if (_terminal != null)
				{
					_stderrStream = _terminal.Output;
				}
				else
				{
					_stderrStream = _manager.GetErrorStream();
				}
			}
			return _stderrStream;
		}
	}

	protected		AuthenticationRequest	Context
	{
		get { return _manager; }
	}


	protected TerminalSessionBase(AuthenticationRequest manager)
	{
		_manager = manager;
		_session = manager.Session;
		_logger = manager.Logger;
		_encoding = manager.Logger.GetEncoding();
		_decoder = _encoding.GetDecoder();
		_manualResetEvent = new ManualResetEvent(false);
	}


	internal void ReportError(Exception e)
	{
		_logger.Error(_session, e);
	}


	bool IProcess.IsRunning
	{
		get { return _isActive; }
	}

	/// <summary>
	/// Sets _isActive and calls OnStarted on the caller's thread before the worker starts, so
	/// IsRunning is already true when Process returns.
	/// </summary>
	void IProcess.Process()
	{
		_terminal = _manager.Terminal;

		_isActive = true;
		OnStarted();
		_thread = new Thread(new ThreadStart(ProcessEntryPoint));
		// A background thread does not keep the host process alive.
		_thread.IsBackground = true;
		_thread.Name = Thread.CurrentThread.Name + ".Process";
		_thread.Start();
	}

	/// <summary>
	/// Only sets a flag. ProcessEntryPoint reads it to log an ObjectDisposedException at debug
	/// level instead of reporting it as an error.
	/// </summary>
	void IProcess.Terminate()
	{
		_isTerminated = true;
	}

	/// <summary>
	/// After this, ThrowIfShutdown makes Write, WriteLine and Refresh throw. OnShutdown then lets
	/// the subclass react.
	/// </summary>
	void IProcess.Close()
	{
		_isClosed = true;
		OnShutdown();
	}

	bool IProcess.WaitOne(int msecTimeout)
	{
		return _manualResetEvent.WaitOne(msecTimeout, false);
	}

	public event EventHandler Finished;

	/// <summary>
	/// ShutdownException derives from ObjectDisposedException, so the first catch handles it and
	/// logs it as expected. Any other exception is reported. Both paths set exit code 127.
	/// </summary>
	private void ProcessEntryPoint()
	{
		try
		{
			OnProcess();
		}
		catch (ObjectDisposedException e)
		{
			if (_isTerminated || e is ShutdownException)
			{
				_logger.Write(LogLevel.Debug, "Command failed due to closed channel.");
			}
			else
			{
				ReportError(e);
			}
			_exitCode = 127;
		}
		catch (Exception e)
		{
			ReportError(e);
			_exitCode = 127;
		}
		// Finished runs before _isActive is cleared and the event is set, so a WaitOne caller
		// resumes only after the handlers return.
		EventHandler finishedHandler = Finished;
		if (finishedHandler != null)
		{
			finishedHandler(this, EventArgs.Empty);
		}
		_isActive = false;
		_manualResetEvent.Set();
	}

	protected		virtual		void		OnProcess()		{}
	protected		virtual		void		OnStarted()		{}
	protected		virtual		void		OnShutdown()		{}

	protected void ThrowIfShutdown()
	{
		if (_isClosed)
		{
			throw new ShutdownException("Process was shut down.");
		}
	}



	/// <summary>
	/// Clears the screen and resets the command buffer pointer.
	/// </summary>
	public void Refresh()
	{
		ThrowIfShutdown();
		_terminal.ClearScreen();
		_cmdBufPointer = 0;
	}

	/// <summary>
	/// Each call encodes the text with the session encoding and writes the bytes directly, with
	/// "\n" appended for line writes.
	/// </summary>
	private void InternalWrite(string data, bool newLine)
	{
		ThrowIfShutdown();
		if (newLine)
		{
			data += "\n";
		}
		byte[] array = _encoding.GetBytes(data);
		OutputStream.Write(array, 0, array.Length);
	}

	/// <summary>
	/// Writes the specified text to the shell.
	/// </summary>
	public void Write(string format, params object[] args)
	{
		// Without arguments the format string is passed through unformatted, so literal braces
		// need no escaping.
		string text;
		if (args == null || args.Length == 0)
		{
			text = format;
		}
		else
		{
			text = StringFormatter.Format(format, args);
		}

		InternalWrite(text, false);
	}

	public void WriteLine(string format, params object[] args)
	{
		string text;
		if (args == null || args.Length == 0)
		{
			text = format;
		}
		else
		{
			text = StringFormatter.Format(format, args);
		}

		InternalWrite(text, true);
	}


	/// <summary>
	/// Writes the specified text to the shell.
	/// </summary>
	public void Write(object command)
	{
		InternalWrite(command.ToString(), false);
	}

	/// <summary>
	/// Writes the specified text followed by a line terminator to the shell.
	/// </summary>
	public void WriteLine(object value)
	{
		InternalWrite(value.ToString(), true);

	}
	public void WriteLine()
	{
		InternalWrite("", true);

	}


	/// <summary>
	/// Moves the terminal cursor back by the current offset into the line buffer.
	/// </summary>
	private void MoveToStart()
	{
		if (_cmdBufPointer != 0)
		{
			_terminal.MoveCursorBack(_cmdBufPointer);
			_cmdBufPointer = 0;
		}
	}

	private void MoveToEnd()
	{
		if (_cmdBufPointer != _command.Length)
		{
			_terminal.MoveCursor(_command.Length - _cmdBufPointer);
		}
		_cmdBufPointer = _command.Length;
	}

	/// <summary>
	/// Pads the new text to the old buffer length so leftover characters of a longer previous line
	/// are overwritten with spaces.
	/// </summary>
	private void ShowCommand(string command)
	{
		string coverString;
		MoveToStart();
		coverString = command.PadRight(_command.Length);
		Write(coverString);
		_command.Length = 0;
		_command.Append(command);
		_cmdBufPointer = coverString.Length;

		MoveToEnd();
	}

	/// <summary>
	/// History is newest first, and slot 0 can hold the line being edited. Example: ["ls","pwd"]
	/// plus AddCommand("ec") gives ["ec","ls","pwd"]. An empty slot 0 is replaced, or dropped if it
	/// would duplicate entry 1. A repeat of entry 0 is not inserted twice.
	/// </summary>
	private void AddCommand(string command)
	{
		if (_commands.Count >= 2 && _commands[0].Length == 0)
		{
			if (_commands[1] != command)
			{
				_commands[0] = command;
			}
			else
			{
				_commands.RemoveAt(0);
			}
		}
		else
		{
			if (!(_commands.Count > 0 && _commands[0] == command))
			{
				_commands.Insert(0, command);
			}
		}
		// At most 64 entries remain; the oldest is discarded.
		if (_commands.Count > 64)
		{
			_commands.RemoveAt(_commands.Count - 1);
		}
		_commandsPosition = -1;
	}



	private List<string>		_commands = new List<string> ();
	/// <summary>
	/// -1 means not browsing history; otherwise it indexes _commands.
	/// </summary>
	private int			_commandsPosition = -1;
	private StringBuilder		_escapeBuffer = new StringBuilder ();
	private StringBuilder		_command = new StringBuilder ();
	private int			_cmdBufPointer;
	private bool			_escapeEntered;
	private bool			_csiEntered;
	private bool			_overwrite;
	private bool			_newLine;
	/// <summary>
	/// Holds the second char when one byte completes two chars, such as a surrogate pair. The next
	/// call returns it.
	/// </summary>
	private char?			_pendingChar;


	public char? ReadChar()
	{
		byte[] readBytes = new byte[1];
		char[] readChar = new char[2];
		Stream stdinStrm = InputStream;

		if (_pendingChar.HasValue)
		{
			char pending = _pendingChar.Value;
			_pendingChar = null;
			return pending;
		}

		while (true)
		{
			int data = stdinStrm.ReadByte();

			if (data < 0)
			{
				return null;	// read failed: EOF
			}

			readBytes[0] = (byte) data;

			// The decoder keeps state, so incomplete multi-byte sequences yield zero chars until
			// their last byte arrives.
			int count = _decoder.GetChars(readBytes, 0, 1, readChar, 0);
			if (count == 0)	// non-empty input decodes to no char: this means
			{								// that it's a multi-byte char and we're missing
				continue;						// some trailing bytes so we try to read them
			}

			if (count > 1)
			{
				_pendingChar = readChar[1];
			}
			return readChar[0];
		}
	}

	private class ShutdownException : ObjectDisposedException
	{
		public ShutdownException(string message) : base(message)
		{ }
	}

	public string ReadLine ()
	{
		return ReadLine (false);
	}

	/// <summary>
	/// With hidden set, typed characters echo as '*' and history keys are ignored. Without a
	/// terminal, only CR/LF and printable characters matter.
	/// </summary>
	public string ReadLine (bool hidden)
	{
		string value;

		for (;;)
		{
			char? cc = ReadChar();

			if (!cc.HasValue)
			{
				// EOF
				if (_command.Length == 0)
					return null;
				// At end of input, unterminated text is still returned; null is returned only for
				// an empty buffer.
				value = _command.ToString();
				_command.Length = 0;
				_cmdBufPointer = 0;
				return value;
			}

			char c = cc.Value;

			// procesy bez terminalu
			if (_terminal == null)
			{
				if (c == '\n' || c == '\r')
				{
					value = _command.ToString();
					_command.Length = 0;
					return value;
				}

				if (c >= 32)
				{
					_command.Append(c);
				}
				continue;
			}

			if (_csiEntered) // sekvence je iniciovana sekvenci ESC[
			{
				// A CSI sequence ends at an ASCII letter or '~'. Characters before the end are
				// kept in _escapeBuffer as parameters, for example "3" in ESC[3~.
				if ((char.IsLetter (c) || c == '~') && c < 128)
				{
					_csiEntered = false;

					switch (c)
					{
						case 'A': // sipka nahoru
						{
							if (hidden)
							{
								continue;
							}
							if (_commands.Count <= 0)
							{
								continue;
							}
							// The first Up stores the current edit in history slot 0 and shows
							// entry 1. Example: with ["ls","pwd"] and "ec" typed, Up shows "ls",
							// Up again shows "pwd", and Down twice returns to "ec".
							if (_commandsPosition == -1)
							{
								AddCommand (_command.ToString());
								if (_commands.Count < 2)
								{
									continue;
								}
								_commandsPosition = 1;
							}
							else
							{
								// Saves edits made to the recalled draft before moving further
								// back.
								if (_commandsPosition == 0) _commands[0] = _command.ToString();
								if (_commandsPosition >= _commands.Count-1)
								{
									continue;
								}
								++_commandsPosition;
							}
							value = _commands[_commandsPosition];
							ShowCommand (value);
							continue;
						}
						case 'B': // sipka dolu
						{
							if (hidden)
							{
								continue;
							}
							if (_commandsPosition <= 0)
							{
								continue;
							}
							--_commandsPosition;
							value = _commands[_commandsPosition];
							ShowCommand (value);
							continue;
						}
						case 'C': // sipka doprava
						{
							if (_cmdBufPointer >= _command.Length)
							{
								continue;
							}
							++_cmdBufPointer;
							_terminal.MoveCursor(1);
							continue;
						}
						case 'D': // sipka doleva
						{
							if (_cmdBufPointer <= 0)
							{
								continue;
							}
							--_cmdBufPointer;
							_terminal.MoveCursorBack(1);
							continue;
						}

						case 'H':	// Home
						{
							MoveToStart ();
							continue;
						}
						case 'F':	// End
						{
							MoveToEnd ();
							continue;
						}
						case '~':
						{
							string data = _escapeBuffer.ToString ();
							if (data == "1")	// Home
							{
								MoveToStart ();
								continue;
							}

							if (data == "2")	// Insert
							{
								_overwrite = !_overwrite;
								continue;
							}

							if (data == "3")	// Delete
							{
								// Removes the char under the cursor, then redraws the tail plus a
								// space to blank the last cell, and restores the cursor.
								if (_cmdBufPointer < _command.Length)
								{
									_command.Remove (_cmdBufPointer, 1);
									value = _command.ToString ();
									_terminal.SaveCursor ();
									Write (value.Substring (_cmdBufPointer) + " ");
									_terminal.RestoreCursor ();
								}
								continue;
							}

							if (data == "4")	// End
							{
								MoveToEnd ();
							}
							continue;
						}
					}
					continue;	// prectena sekvence nenalezena nebo zpracovana ok
				}

				_escapeBuffer.Append (c);
				continue; // cteme sekvenci dale
			}

			// zpracovani terminalove sekvence na ukonceni radky <CR><LF>
			if (_newLine)
			{
				// Swallows the LF after a CR, so CRLF ends only one line.
				_newLine = false;
				if (c == '\n')
				{
					continue;
				}
			}

			if (c == '\r' || c == '\n')
			{
				if (c == '\r')
				{
					_newLine = true;
				}

				WriteLine();
				// Trailing whitespace is trimmed; only non-empty lines go into history.
				value = _command.ToString().TrimEnd();
				_command.Length = 0;
				_cmdBufPointer = 0;

				if (value.Length > 0)
					AddCommand (value);

				return value;
			}

			switch (c)
			{
				case '[':
				{
					// '[' starts a CSI only directly after ESC; otherwise it is typed as ordinary
					// text.
					if (!_escapeEntered)
					{
						break;
					}
					_escapeEntered = false;
					_csiEntered = true;
					continue;
				}

				case '\x1b':
				{
					_escapeBuffer.Length = 0;
					_escapeEntered = true;
					continue;
				}

				case '\b': // Backspace
				case '\x7f': // Ctrl+backspace
				{
					if (_cmdBufPointer <= 0)
					{
						continue;
					}
					if (_cmdBufPointer == _command.Length)
					{
						--_cmdBufPointer;
						_terminal.Backspace();
						_command.Remove (_cmdBufPointer, 1);
						continue;
					}

					// Mid-line backspace. Example: "abcd" with the cursor at 2 becomes "acd" with
					// the cursor at 1. "cd " is then redrawn from column 1.
					--_cmdBufPointer;
					_command.Remove (_cmdBufPointer, 1);
					value = _command.ToString();
					_terminal.MoveCursorBack(1);
					_terminal.SaveCursor();
					Write(value.Substring(_cmdBufPointer) + " ");
					_terminal.RestoreCursor();
					continue;
				}

				default:
					break;
			}

			// Other control characters are dropped.
			if (c < ' ')
			{
				continue;
			}

			if (_cmdBufPointer == _command.Length) // na konci
			{
				_command.Append(c);
				++_cmdBufPointer;
				if (!hidden)
					Write(c);
				else
					Write('*');
				continue;
			}

			// v opravovacim modu
			if (_overwrite)
			{
				// Overwrite mode, toggled by Insert (ESC[2~), replaces the char under the cursor
				// instead of shifting the tail.
				_command[_cmdBufPointer] = c;
				++_cmdBufPointer;
				if (!hidden)
					Write(c);
				else
					Write('*');
				continue;
			}

			// Insert mode echoes the char, redraws the shifted tail (as '*' when hidden), and puts
			// the cursor back after the new char.
			_command.Insert(_cmdBufPointer, c);

			++_cmdBufPointer;

			value = _command.ToString();
			if (!hidden)
				Write(c);
			else
				Write('*');

			_terminal.SaveCursor();

			if (!hidden)
			{
				Write(value.Substring(_cmdBufPointer));
			}
			else
			{
				Write("".PadLeft(value.Length - _cmdBufPointer, '*'));
			}
			_terminal.RestoreCursor();
		}
	}
}

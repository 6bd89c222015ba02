/*
 * Emulates a simple ANSI terminal on top of a stream that is fetched from the device on the first
 * write. Bytes written to Output pass through ProcessOutput. Once Configure has supplied non-null
 * text, ProcessOutput rewrites control bytes and tracks a 1-based column x and a row y, wrapping
 * at width; with null text it forwards bytes unchanged. Cursor helpers build ANSI escape sequences
 * into a MemoryStream and send them in one write. A row y of 0 means the row is not tracked: moves
 * are then computed relative to the current line and are not clamped to the screen.
 */
using System;
using System.IO;
using System.Text;

/// <summary>
/// Emulator of a simple terminal. Accepts multiple bytes written at once.
/// </summary>
class AnsiTerminal
{
	readonly IAuthRequest m_device;
	Stream m_stream;
	Stream m_outputStream;

	/// <summary>
	/// Null until Configure sets it; while null, ProcessOutput forwards bytes untranslated.
	/// </summary>
	string m_inputSequence;

	int width;
	int height;
	/// <summary>
	/// x is the 1-based column; y is the row, where 0 means untracked (it starts at 0, and LF only
	/// advances it when it is already positive).
	/// </summary>
	int x;
	int y;

	int x_saved;
	int y_saved;

	/// <summary>
	/// Gets the output stream.
	/// </summary>
	public Stream Output
	{
		get { return m_outputStream; }
	}

	/// <summary>
	/// Gets the text set by <see cref="Configure"/>.
	/// </summary>
	public string Text
	{
		get { return m_inputSequence; }
	}

	/// <summary>
	/// Initializes the terminal using the specified device.
	/// </summary>
	public AnsiTerminal(IAuthRequest device)
	{
		x = 1;
		y = 0;
		m_device = device;
		m_outputStream = new TerminalStream(this);
	}

	void WriteToTerminal(byte[] buffer, int offset, int count)
	{
		// The device stream is created on the first write and reused afterwards; CloseOutputStream
		// closes that same stream.
		Stream stream = m_stream;
		if (null == stream)
			m_stream = stream = m_device.CreateStream();

		stream.Write(buffer, offset, count);
	}

	void CloseOutputStream()
	{
		Stream stream = m_stream;
		if (stream != null)
			stream.Close();
	}

	void WriteStreamToTerminal(MemoryStream stream)
	{
		if (stream.Length == 0)
			return;

		// GetBuffer can be longer than the written data, so only Length bytes are sent.
		WriteToTerminal(stream.GetBuffer(), 0, (int)stream.Length);
	}

	void WriteStringToTerminal(string input)
	{
		if (input.Length == 0)
			return;

		byte[] encoded = Encoding.ASCII.GetBytes(input);
		WriteToTerminal(encoded, 0, encoded.Length);
	}

	/// <summary>
	/// Width and height must be positive before any cursor move, since MoveCursor divides by width
	/// and clamps to width times height.
	/// </summary>
	public void Configure(string text, int outputWidth, int outputHeight)
	{
		m_inputSequence = text;
		width = outputWidth;
		height = outputHeight;
	}

	/// <summary>
	/// Processes the output bytes and writes them to the terminal.
	/// </summary>
	public void ProcessOutput(byte[] buffer, int offset, int count)
	{
		if (count == 0)
			return;

		if (m_inputSequence == null)
		{
			WriteToTerminal(buffer, offset, count);
			return;
		}

		// Translated bytes are collected here and sent to the device in a single write at the end.
		MemoryStream stream = new MemoryStream();

		for (int i = 0; i < count; i++)
		{
			byte c = buffer[offset + i];

			switch (c)
			{
				case 8: // Backspace
					{
						MoveCursor(stream, -1);
						break;
					}
				// Three spaces are written here and a fourth through default, which also advances
				// or wraps the column.
				case 9: // Tab
					{
						stream.WriteByte(32);
						stream.WriteByte(32);
						stream.WriteByte(32);
						x += 3;
						c = 32;
						goto default;
					}
				case 10:
				case 11: // LF VT
					{
						x = 1;
						if (y > 0 && y < height)
							y++;

						// LF, and a wrap from default (where c still holds the printed byte), is
						// sent as CR LF; VT sends LF alone.
						if (c != 11)
							stream.WriteByte(13);
						stream.WriteByte(10);
						break;
					}
				case 12: // FF
					{
						x = 1;
						y = 0;
						stream.WriteByte(12);
						break;
					}
				case 13: // CR
					{
						x = 1;
						stream.WriteByte(13);
						break;
					}
				// ESC is printed as a space, so escape sequences in the output are not passed
				// through.
				case 27: // ESC
					{
						c = 32;
						goto default;
					}
				case 127: // DEL
					{
						RemoveLastCharacter(stream);
						break;
					}
				default:
					{
						stream.WriteByte(c);

						// Other control bytes are written but do not advance the column.
						if (c < 32)
							break;

						// At the last column the printed character is followed by a line break
						// through the LF path; with width 80 and x 80, x becomes 1.
						if (x >= width)
							goto case 11;

						x++;
						break;
					}
			}
		}

		WriteToTerminal(stream.GetBuffer(), 0, (int)stream.Length);
	}

	/// <summary>
	/// Clears entire terminal.
	/// </summary>
	public void ClearScreen()
	{
		WriteStringToTerminal("\x001b[2J");

		x = 1;
		y = 0;
	}

	/// <summary>
	/// Saves the cursor position.
	/// </summary>
	public void SaveCursor()
	{
		this.WriteStringToTerminal("\x001b[s");
		x_saved = x;
		y_saved = y;
	}

	/// <summary>
	/// Restores the cursor position.
	/// </summary>
	public void RestoreCursor()
	{
		x = x_saved;
		y = y_saved;

		this.WriteStringToTerminal("\x001b[u");
	}

	/// <summary>
	/// Sends a cursor position XTerm sequence.
	/// </summary>
	public void RequestCursorPosition()
	{
		this.WriteStringToTerminal("\x001b[6n");
	}

	/// <summary>
	/// Removes the character left of the cursor.
	/// </summary>
	public void MoveCursorLeft()
	{
		MemoryStream stream = new MemoryStream();
		RemoveLastCharacter(stream);
		WriteStreamToTerminal(stream);
	}

	/// <summary>
	/// Moves the cursor by the specified number of cells.
	/// </summary>
	public void MoveCursorTo(int count)
	{
		MemoryStream stream = new MemoryStream();
		MoveCursor(stream, count);
		WriteStreamToTerminal(stream);
	}

	/// <summary>
	/// Moves the cursor by the specified number of cells in the opposite direction.
	/// </summary>
	public void MoveCursorBy(int count)
	{
		// Negates count and delegates, so a positive count moves the cursor backward.
		this.MoveCursorTo(-count);
	}

	void WriteEscapeAndText(MemoryStream buffer, string text)
	{
		// Each char is cut to its low byte, so text is expected to be ASCII.
		for (int i = 0; i < text.Length; i++)
			buffer.WriteByte((byte)text[i]);
	}

	void RemoveLastCharacter(MemoryStream buffer)
	{
		// Within a line the character is erased with backspace, space, backspace.
		if (x > 1)
		{
			WriteEscapeAndText(buffer, "\b \b");
			x--;
			return;
		}

		// On tracked row 1 there is no previous line to move to.
		if (y == 1)
			return;

		// Go to the end of the previous line and erase the last character there
		WriteEscapeAndText(buffer, "\x001b[A");
		// ESC[{width-1}C moves from column 1 to the last column, where the character is blanked
		// with a space and a backspace.
		WriteEscapeAndText(buffer, "\x001b[" + (width - 1) + "C");
		WriteEscapeAndText(buffer, " \b");

		x = width;
		if (y > 1)
			y--;
	}

	void MoveCursor(MemoryStream buffer, int delta)
	{
		if (delta == 0)
			return;

		// A single step left inside the line needs only one backspace.
		if (delta == -1 && x > 1)
		{
			buffer.WriteByte(8);
			x--;
			return;
		}

		// Flattens the cursor to a 0-based row-major cell index; with y 0 the current line acts as
		// row 0, so the index is relative to it.
		int position = x - 1;
		position += (y - 1) * width;
		position += delta;

		// Clamping to the screen applies only when the row is tracked.
		if (y > 0)
		{
			int size = width * height;
			if (position < 0)
				position = 0;
			if (position >= size)
				position = size - 1;
		}

		int row;
		int column;
		if (position >= 0)
		{
			row = position / width + 1;
			column = position % width + 1;
		}
		else
		{
			// C# division truncates toward zero, so negative indexes are shifted by one first.
			// With width 80, y 0, x 5 and delta -10: position -86, row -85/80 = -1, column 80 -
			// 85%80 = 75, which is one line up at column 75.
			row = (position + 1) / width;
			column = width - -(position + 1) % width;
		}

		int dx = column - x;
		int dy = row - y;

		x = column;
		// An untracked row stays 0, so later moves stay relative to the new line.
		if (y > 0)
			y = row;

		if (dy < -1)
		{
			WriteEscapeAndText(buffer, "\x001b[" + (-dy) + "A");
		}
		else if (dy == -1)
		{
			WriteEscapeAndText(buffer, "\x001b[A");
		}
		else if (dy == 1)
		{
			// CR LF already lands at column 1 of the next line, so no horizontal move follows.
			if (column == 1)
			{
				WriteEscapeAndText(buffer, "\r\n");
				return;
			}

			WriteEscapeAndText(buffer, "\x001b[B");
		}
		else if (dy > 1)
		{
			WriteEscapeAndText(buffer, "\x001b[" + dy + "B");
		}

		if (dx < -1)
			WriteEscapeAndText(buffer, "\x001b[" + (-dx) + "D");
		else if (dx == -1)
			buffer.WriteByte(8);
		else if (dx == 1)
			WriteEscapeAndText(buffer, "\x001b[C");
		else if (dx > 1)
			WriteEscapeAndText(buffer, "\x001b[" + dx + "C");
	}

	/// <summary>
	/// Write-only stream handed out as Output; each Write is translated by ProcessOutput, and
	/// closing it marks it disposed and closes the device stream.
	/// </summary>
	class TerminalStream : OutputStreamBase
	{
		bool m_disposed;

		readonly AnsiTerminal m_session;

		public TerminalStream(AnsiTerminal session)
		{
			this.m_session = session;
		}

		public override bool CanRead
		{
			get { return false; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return true; }
		}

		public override void Flush()
		{
		}

		public override long Length
		{
			get { throw new NotSupportedException(); }
		}

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (m_disposed)
			{
				throw new ObjectDisposedException("Stream");
			}

			this.m_session.ProcessOutput(buffer, offset, count);
		}

		protected override void OnClose()
		{
			this.m_disposed = true;
			this.m_session.CloseOutputStream();
		}
	}
}

/// <summary>
/// Exception that carries only a message.
/// </summary>
class TerminalException : Exception
{
	public TerminalException(string message)
		: base(message)
	{
	}
}

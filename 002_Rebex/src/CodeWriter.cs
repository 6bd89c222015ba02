using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Builder of indented text representation.
/// </summary>
internal class CodeWriter
{
	/// <summary>
	/// Output builder.
	/// </summary>
	readonly StringBuilder builder;

	/// <summary>
	/// Length of the initial indentation.
	/// </summary>
	readonly int baseIndentLength;

	/// <summary>
	/// Buffered indentation.
	/// </summary>
	string indentation;

	/// <summary>
	/// Indentation white. Two spaces.
	/// </summary>
	static readonly string indentUnit = new string(' ', 2);

	/// <summary>
	/// Constructs builder.
	/// </summary>
	public CodeWriter() : this(1)
	{
	}

	/// <summary>
	/// Constructs builder.
	/// </summary>
	public CodeWriter(int initialIdent)
	{
		// A zero level is allowed and yields no indentation; each level is two spaces.
		if (initialIdent < 0)
			throw new ArgumentOutOfRangeException(nameof(initialIdent), initialIdent, "Argument must not be negative number.");

		builder = new StringBuilder(128);
		// DecreaseIndent never trims below this length, so the constructor's level is a floor,
		// e.g. level 3 keeps at least six spaces.
		baseIndentLength = initialIdent * 2;
		indentation = initialIdent == 0 ? string.Empty : new string(' ', baseIndentLength);
	}

	/// <summary>
	/// Append indentation.
	/// </summary>
	public void Indent() => builder.Append(indentation);

	/// <summary>
	/// Append new line.
	/// </summary>
	public void NewLine() => builder.Append('\n');

	/// <summary>
	/// Append some text or NULL substitution.
	/// </summary>
	public void AppendValue(object value)
	{
		// Null becomes the visible marker "{NULL}" so a missing value can be told apart from an
		// empty string in the dump.
		if (value == null)
		{
			builder.Append("{NULL}");
		}
		else
		{
			StringBuilderExtensions.AppendInvariant(builder, value);
		}
	}

	/// <summary>
	/// Append indentation and some text (overload).
	/// </summary>
	public void AppendIndentedValue(object value)
	{
		Indent();
		AppendValue(value);
	}

	/// <summary>
	/// Append indentation and some text, then newline (overload).
	/// </summary>
	public void AppendValueLine(object value)
	{
		AppendIndentedValue(value);
		NewLine();
	}

	/// <summary>
	/// Append some parameter.
	/// </summary>
	public void AppendProperty(string name, object value)
	{
		Indent();
		builder.Append(name);
		builder.Append('=');

		// Unlike AppendValue, the marker is passed through the invariant formatter rather than
		// appended directly; the output is the same text.
		StringBuilderExtensions.AppendInvariant(builder, value ?? "{NULL}");
	}

	/// <summary>
	/// Append single parameter and newline.
	/// </summary>
	public void AppendPropertyLine(string name, object value)
	{
		AppendProperty(name, value);
		NewLine();
	}

	/// <summary>
	/// Append <see cref="byte"/> array parameter (overload).
	/// </summary>
	/// <param name="param">Param text.</param>
	/// <param name="buffer">Data to represent.</param>
	/// <param name="mode">Mode.</param>
	public void AppendBytesProperty(string param, DataBuffer<byte> buffer, BinaryEncoding mode)
		=> WriteBytesProperty(param, buffer, mode, true);

	/// <summary>
	/// Append <see cref="byte"/> array parameter (overload).
	/// </summary>
	/// <param name="param">Param text.</param>
	/// <param name="buffer">Data to represent.</param>
	/// <param name="mode">Mode.</param>
	/// <param name="emitIndent">Emit indentation.</param>
	public void WriteBytesProperty(string param, DataBuffer<byte> buffer, BinaryEncoding mode, bool emitIndent)
	{
		// Callers that already placed the cursor mid-line pass false so the property continues
		// that line.
		if (emitIndent)
		{
			Indent();
		}

		builder.Append(param);
		builder.Append('=');
		switch (mode)
		{
			// Only the length is shown, e.g. a 32-byte buffer prints "byte[32]"; the content stays
			// out of the dump.
			case BinaryEncoding.ByteArray:
				builder.Append("byte[");
				StringBuilderExtensions.AppendInvariant(builder, buffer.Count);
				builder.Append(']');
				break;

			case BinaryEncoding.Hex:
				// Empty buffers print "{EMPTY}" instead of a blank value, so the absence is
				// visible; the same rule holds for Base64 and UTF-8.
				builder.Append(buffer.IsEmpty
					? "{EMPTY}"
					: BitConverter.ToString(buffer.Array, buffer.Offset, buffer.Count));
				break;

			case BinaryEncoding.Base64:
				builder.Append(buffer.IsEmpty
					? "{EMPTY}"
					: Convert.ToBase64String(buffer.Array, buffer.Offset, buffer.Count));
				break;

			// Bytes that are not valid UTF-8 are decoded with replacement characters rather than
			// failing.
			case BinaryEncoding.Utf8:
				builder.Append(buffer.IsEmpty
					? "{EMPTY}"
					: Encoding.UTF8.GetString(buffer.Array, buffer.Offset, buffer.Count));
				break;

			// None and any undefined value are rejected, so None cannot be used to suppress output
			// here.
			default:
				throw new ArgumentException("mode");
		}
	}

	/// <summary>
	/// Append single parameter and newline.
	/// </summary>
	/// <param name="param">Param text.</param>
	/// <param name="buffer">Bytes to represent.</param>
	/// <param name="mode">Mode.</param>
	public void AppendBytesField(string param, DataBuffer<byte> buffer, BinaryEncoding mode)
		=> WriteBytesField(param, buffer, mode, true);

	/// <summary>
	/// Append single parameter and newline.
	/// </summary>
	/// <param name="param">Param text.</param>
	/// <param name="buffer">Bytes to represent.</param>
	/// <param name="mode">Mode.</param>
	/// <param name="emitIndent">Emit indentation.</param>
	public void WriteBytesField(string param, DataBuffer<byte> buffer, BinaryEncoding mode, bool emitIndent)
	{
		WriteBytesProperty(param, buffer, mode, emitIndent);

		// append newline
		NewLine();
	}

	/// <summary>
	/// Append list parameter (overload).
	/// </summary>
	public void AppendSequenceProperty<T>(string key, IEnumerable<T> values)
		=> WriteSequence(key, values, x => x.ToString());

	/// <summary>
	/// Append list parameter (overload).
	/// </summary>
	public void WriteSequence<T>(string key, IEnumerable<T> values, Func<T, string> sel)
	{
		// append indented tagname
		Indent();

		// append open tag
		builder.Append(key);
		builder.Append("=<");

		bool first = true;
		// Items are joined by ", " with no trailing separator, e.g. three values print "<a, b,
		// c>"; an empty sequence prints "<>".
		foreach (var v in values)
		{
			if (!first)
			{
				// another value
				builder.Append(", ");
			}
			else
			{
				// first value
				first = false;
			}

			builder.Append(sel(v));
		}

		builder.Append(">\n");
	}

	/// <summary>
	/// Append complex parameter (overload).
	/// </summary>
	public void WriteItems<T>(string key, IEnumerable<T> values, Action<T> sel)
	{
		// append indented tagname
		Indent();

		builder.Append(key);
		builder.Append('=');

		// This check enumerates the sequence once more and the loop below enumerates it again, so
		// the sequence must yield the same items on each pass.
		if (IsEmptySequence(values))
		{
			builder.Append("{EMPTY}");
			builder.Append('\n');
			return;
		}

		// append open tag
		builder.Append("<\n");
		IncreaseIndent();

		// Each callback starts after the indentation is written and must append its own newline.
		foreach (var value in values)
		{
			// append indented element opening
			Indent();

			// do seq
			sel(value);
		}

		// Indentation is restored before the closing bracket so it aligns with the key line.
		DecreaseIndent();

		// append indentation
		Indent();

		builder.Append(">\n");
	}

	/// <summary>
	/// Is the sequence empty?
	/// </summary>
	static bool IsEmptySequence<T>(IEnumerable<T> values) => !values.GetEnumerator().MoveNext();

	/// <summary>
	/// Append opening tag.
	/// </summary>
	public void OpenTag(string tag)
	{
		builder.Append(tag);
		// No newline or indentation change here, unlike OpenBlock; CloseTag is the matching close.
		builder.Append('<');
	}

	/// <summary>
	/// Append closing tag.
	/// </summary>
	public CodeWriter CloseTag()
	{
		// closing bracket
		builder.Append(">\n");

		return this;
	}

	/// <summary>
	/// Append opening tag with inc indent.
	/// </summary>
	public void OpenBlock(string tag)
	{
		builder.Append(tag);
		builder.Append("<\n");
		IncreaseIndent();
	}

	/// <summary>
	/// Decrement indent and append indented closing tag.
	/// </summary>
	public CodeWriter CloseBlock()
	{
		DecreaseIndent();
		Indent();

		// closing bracket
		builder.Append(">\n");

		return this;
	}

	/// <summary>
	/// Increment indentation.
	/// </summary>
	public void IncreaseIndent() => indentation += indentUnit;

	/// <summary>
	/// Decrement indentation.
	/// </summary>
	public void DecreaseIndent()
	{
		// Extra decreases stop at the constructor's level instead of throwing, so unbalanced
		// CloseBlock calls cannot remove the base indentation.
		if (indentation.Length <= baseIndentLength)
			return;

		// remove indent from buffer
		indentation = indentation.Substring(0, indentation.Length - 2);
	}

	/// <summary>
	/// String representation.
	/// </summary>
	public override string ToString()
	{
		// A single trailing newline is dropped so the dump can be embedded without an extra blank
		// line; only one is removed.
		if (builder.Length > 0 && builder[builder.Length - 1] == '\n')
			return builder.ToString(0, builder.Length - 1);

		return builder.ToString();
	}

	/// <summary>
	/// How to represent byte array.
	/// </summary>
	public enum BinaryEncoding
	{
		/// <summary>
		/// No representation.
		/// </summary>
		None = 0,

		/// <summary>
		/// Array length.
		/// </summary>
		ByteArray = 1,

		/// <summary>
		/// Hex value.
		/// </summary>
		Hex = 2,

		/// <summary>
		/// BASE64 representation.
		/// </summary>
		Base64 = 3,

		/// <summary>
		/// UTF-8 text representation.
		/// </summary>
		Utf8 = 4
	}
}

/// <summary>
/// Adds some extensions to packet stream.
/// </summary>
internal static class PacketWriterExtensions
{
	/// <summary>
	/// Writes 24-bit value, most significant byte first. Size is 3 bytes.
	/// </summary>
	/// <param name="packetStream">Stream to write.</param>
	/// <param name="value">Value to write.</param>
	public static void WritePacket(this PacketWriter packetStream, Uint24 value)
	{
		if (packetStream == null)
			throw new ArgumentNullException(nameof(packetStream));

		// Big-endian order: the value 0x010203 is written as 01, 02, 03.
		packetStream.WriteByte(value.HighByte);
		packetStream.WriteByte(value.MiddleByte);
		packetStream.WriteByte(value.LowByte);
	}

	/// <summary>
	/// Appends buffer to packet stream.
	/// </summary>
	/// <param name="packetStream">Stream to write.</param>
	/// <param name="buffer">Data to write.</param>
	public static void WriteBuffer(this PacketWriter packetStream, DataBuffer<byte> buffer)
	{
		if (packetStream == null)
			throw new ArgumentNullException(nameof(packetStream));

		// is it present?
		if (buffer.IsEmpty)
			return;

		// is it a single segment?
		if (buffer.IsSingleSegment)
		{
			packetStream.AppendData(buffer.Array, buffer.Offset, buffer.Count);
			return;
		}

		// dump compound chunks
		foreach (var chunk in buffer.Chunks)
		{
			// Each chunk is written in order through the same checks, so empty chunks are skipped.
			WriteBuffer(packetStream, chunk);
		}
	}
}

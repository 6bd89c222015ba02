/*
 * Builds an indented, line-oriented text dump in one StringBuilder, and maps TLS protocol version
 * values to TlsVersion and TlsProtocol enums. CodeWriter holds a current indent string that
 * Indent, OpenNamedBlock and WriteBlock lengthen, and Unindent and EndBlock shorten. Every Write
 * call appends to the shared buffer, and the indent at the moment of writing decides the leading
 * spaces. Non-byte values go through TextAppender, while byte segments are rendered in the chosen
 * ByteFormat. ToString returns the buffer minus one trailing newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rebex.Net;

internal class CodeWriter
{
    private const string NullText = "{NULL}";
    private const string EmptyText = "{EMPTY}";

    /// <summary>
    /// Unindent strips exactly two characters, so this unit must stay two spaces wide.
    /// </summary>
    private static readonly string IndentUnit = new string(' ', 2);

    private readonly StringBuilder _sb;

    /// <summary>
    /// Floor for Unindent: with initialIdent 1 this is 2, so the indent never drops below two
    /// spaces.
    /// </summary>
    private readonly int _minIndent;
    private string _currIndent;

    /// <summary>
    /// Starts at level 1, so top-level lines get two leading spaces.
    /// </summary>
    public CodeWriter()
        : this(1)
    {
    }

    public CodeWriter(int initialIdent)
    {
        if (initialIdent < 0) throw ArgumentChecks.CreateArgumentOutOfRangeException("initialIdent", initialIdent, "Argument must not be negative number.");

        _sb = new StringBuilder(128);
        _minIndent = initialIdent * 2;
        // Level 0 gives an empty indent, and level n gives 2n spaces.
        _currIndent = initialIdent == 0 ? string.Empty : new string(' ', _minIndent);
    }

    public void WriteIndent() => _sb.Append(_currIndent);

    public void WriteLine() => _sb.Append('\n');

    public void WriteValue(object value)
    {
        if (value == null)
        {
            _sb.Append(NullText);
            return;
        }

        TextAppender.AppendValue(_sb, value);
    }

    public void WriteIndentedValue(object value)
    {
        WriteIndent();
        WriteValue(value);
    }

    public void WriteIndentedLine(object value)
    {
        WriteIndent();
        WriteValue(value);
        WriteLine();
    }

    /// <summary>
    /// Unlike WriteValue, a null here is passed to TextAppender as the NullText placeholder rather
    /// than appended directly.
    /// </summary>
    public void WriteNamedValue(string name, object value)
    {
        WriteIndent();
        _sb.Append(name);
        _sb.Append('=');
        TextAppender.AppendValue(_sb, value ?? NullText);
    }

    public void WriteNamedLine(string name, object value)
    {
        WriteNamedValue(name, value);
        WriteLine();
    }

    public void WriteBytes(string name, Segment<byte> value, ByteFormat mode)
    {
        WriteBytesFormatted(name, value, mode, true);
    }

    /// <summary>
    /// With indent false, the name continues the current line, so the caller can put several byte
    /// fields on one line.
    /// </summary>
    public void WriteBytesFormatted(string name, Segment<byte> value, ByteFormat mode, bool indent)
    {
        if (indent) WriteIndent();

        _sb.Append(name);
        _sb.Append('=');

        switch (mode)
        {
            // Summary writes only the length, never the bytes, and shows no EmptyText even for a
            // zero count.
            case ByteFormat.Summary:
                _sb.Append("byte[");
                WriteValue(value.Count);
                _sb.Append(']');
                return;
            case ByteFormat.Hex:
                // BitConverter joins bytes with dashes, e.g. {0x0A, 0xFF} becomes "0A-FF". An
                // empty segment shows EmptyText instead.
                _sb.Append(value.IsEmpty ? EmptyText : BitConverter.ToString(value.Array, value.Offset, value.Count));
                return;
            case ByteFormat.Base64:
                _sb.Append(value.IsEmpty ? EmptyText : Convert.ToBase64String(value.Array, value.Offset, value.Count));
                return;
            case ByteFormat.Utf8:
                _sb.Append(value.IsEmpty ? EmptyText : Encoding.UTF8.GetString(value.Array, value.Offset, value.Count));
                return;
            default:
                // ByteFormat.None and any undefined value end up here.
                throw new ArgumentException(nameof(mode));
        }
    }

    public void WriteBytesLine(string name, Segment<byte> value, ByteFormat mode) =>
        WriteBytesFormattedLine(name, value, mode, true);

    public void WriteBytesFormattedLine(string name, Segment<byte> value, ByteFormat mode, bool indent)
    {
        WriteBytesFormatted(name, value, mode, indent);
        WriteLine();
    }

    public void WriteSequence<T>(string name, IEnumerable<T> items) =>
        WriteSequenceWith(name, items, item => item.ToString());

    /// <summary>
    /// Writes name=&lt;a, b&gt; and ends the line itself, so an empty sequence yields
    /// "name=&lt;&gt;".
    /// </summary>
    public void WriteSequenceWith<T>(string name, IEnumerable<T> items, Func<T, string> formatter)
    {
        WriteIndent();
        _sb.Append(name);
        _sb.Append("=<");

        var first = true;

        foreach (var item in items)
        {
            // The separator goes before every item except the first, so no trailing comma is left.
            if (first == false) _sb.Append(", ");
            else first = false;
            _sb.Append(formatter(item));
        }

        _sb.Append(">\n");
    }

    /// <summary>
    /// Items are enumerated twice, once by Any and once by foreach. Only the indent is written
    /// before each item, so itemAction must end its own line.
    /// </summary>
    public void WriteBlock<T>(string name, IEnumerable<T> items, Action<T> itemAction)
    {
        WriteIndent();
        _sb.Append(name);
        _sb.Append('=');

        // An empty sequence prints EmptyText on the same line and leaves the indent unchanged.
        if (items.Any() == false)
        {
            _sb.Append(EmptyText);
            _sb.Append('\n');
            return;
        }

        _sb.Append("<\n");
        Indent();

        foreach (var item in items)
        {
            WriteIndent();
            itemAction(item);
        }

        Unindent();

        WriteIndent();
        _sb.Append(">\n");
    }

    /// <summary>
    /// Inline block: no indent is written before the name and the indent level is not changed.
    /// </summary>
    public void OpenBlock(string name)
    {
        _sb.Append(name);
        _sb.Append('<');
    }

    public CodeWriter CloseBlock()
    {
        _sb.Append(">\n");
        return this;
    }

    /// <summary>
    /// Writes no indent before the name, so the caller positions it. It must be paired with
    /// EndBlock, which undoes the Indent.
    /// </summary>
    public void OpenNamedBlock(string name)
    {
        _sb.Append(name);
        _sb.Append("<\n");
        Indent();
    }

    public CodeWriter EndBlock()
    {
        Unindent();
        WriteIndent();
        _sb.Append(">\n");

        return this;
    }

    public void Indent() => _currIndent += IndentUnit;

    public void Unindent()
    {
        // Clamped at the constructor's floor, so an extra Unindent is a no-op rather than cutting
        // into the base indent.
        if (_currIndent.Length <= _minIndent) return;
        _currIndent = _currIndent.Substring(0, _currIndent.Length - 2);
    }

    public override string ToString()
    {
        // Trims exactly one trailing newline; earlier blank lines are kept.
        if (_sb.Length > 0 && _sb[_sb.Length - 1] == '\n')
        {
            return _sb.ToString(0, _sb.Length - 1);
        }

        return _sb.ToString();
    }

    public enum ByteFormat
    {
        None = 0,
        Summary = 1,
        Hex = 2,
        Base64 = 3,
        Utf8 = 4,
    }
}

internal static class TlsVersionExtensions
{
    /// <summary>
    /// Keyed by wire value. ToTlsVersion and ToTlsProtocol throw KeyNotFoundException for any value
    /// not listed, so callers may want Normalize first, though it can still return unlisted values.
    /// </summary>
    private static readonly Dictionary<ProtocolVersion, TlsVersion> Versions = new Dictionary<ProtocolVersion, TlsVersion>
    {
        {(ProtocolVersion)0x0000, TlsVersion.None},
        {(ProtocolVersion)0X0300, TlsVersion.SSL30},
        {(ProtocolVersion)0X0301, TlsVersion.TLS10},
        {(ProtocolVersion)0X0302, TlsVersion.TLS11},
        {(ProtocolVersion)0X0303, TlsVersion.TLS12},
    };

    private static readonly Dictionary<ProtocolVersion, TlsProtocol> Protocols = new Dictionary<ProtocolVersion, TlsProtocol>
    {
        {(ProtocolVersion)0x0000, TlsProtocol.None},
        {(ProtocolVersion)0X0300, TlsProtocol.SSL30},
        {(ProtocolVersion)0X0301, TlsProtocol.TLS10},
        {(ProtocolVersion)0X0302, TlsProtocol.TLS11},
        {(ProtocolVersion)0X0303, TlsProtocol.TLS12},
    };

    public static TlsVersion ToTlsVersion(this ProtocolVersion v) => Versions[v];

    public static TlsProtocol ToTlsProtocol(this ProtocolVersion v) => Protocols[v];

    public static ProtocolVersion Normalize(this ProtocolVersion v)
    {
        // Known versions pass through unchanged.
        if (TlsHelpers.IsKnownProtocolVersion(v)) return v;
        // A version is treated as a draft when bits 0x7F00 are all set, e.g. 0x7F1C & 0x7F00 ==
        // 0x7F00; such values fold into ProtocolVersion.Tls12, and any other unknown value is
        // returned unchanged.
        if ((v & (ProtocolVersion)0x7F00) == (ProtocolVersion)0x7F00) return ProtocolVersion.Tls12;
        return v;
    }
}

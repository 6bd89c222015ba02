using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using YamlDotNet.Core;

/// <summary>
///   Common validation functionality.
/// </summary>
static class YamlErrorFormatter
{
	/// <summary>
	///   Generates an excerpt of the YAML source around the error, with the error span marked.
	/// </summary>
	public static string FormatContext(this YamlException exception, string source)
	{
		var lines = SplitLines(source);
		// Shows up to two lines before the error's first line, clamped to line 1; YamlDotNet marks
		// are 1-based.
		var start = Math.Max(exception.Start.Line - 3, 1);
		// A span that crosses lines is underlined from column 1 on its last line.
		var startColumn = exception.Start.Line == exception.End.Line ? exception.Start.Column : 1;

		var firstLine = start;
		// Shows up to two lines after the error's last line, clamped to the end of the source.
		var lastLine = Math.Min(exception.End.Line + 2, lines.Count);
		var sb = new StringBuilder();
		sb.AppendLine();
		for (var lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
		{
			sb.AppendLine(string.Format("{0,4}: {1}", lineNumber, lines[lineNumber - 1]));

			if (lineNumber == exception.End.Line)
				sb.AppendLine("".PadLeft(6 + startColumn - 1, ' ') + "".PadLeft(exception.End.Column - startColumn + 1, '^'));
		}

		return sb.ToString();
	}

	/// <summary>
	///   Splits the given text into lines and returns them as a list.
	/// </summary>
	static IList<string> SplitLines(string text)
	{
		var list = new List<string>();
		using (var reader = new StringReader(text))
		{
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				list.Add(line);
			}
		}

		return list.AsReadOnly();
	}
}

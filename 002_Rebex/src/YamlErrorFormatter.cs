using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using YamlDotNet.Core;

/// <summary>
/// Formats YAML errors for display.
/// </summary>
internal static class YamlErrorFormatter
{
    /// <summary>
    /// Builds a snippet of the lines around the error, marking the erroneous part.
    /// </summary>
    /// <param name="exception">The YAML error.</param>
    /// <param name="yaml">The YAML text that caused the error.</param>
    /// <returns>The numbered lines around the error with a marker below the erroneous part.</returns>
    public static string FormatErrorSnippet(this YamlException exception, string yaml)
    {
        // split the text into lines
        IList<string> lines = SplitLines(yaml);

        // first line to show
        int firstLine = Math.Max(exception.Start.Line - 3, 1);

        // column where the marker starts
        int startColumn = exception.Start.Line == exception.End.Line ? exception.Start.Column : 1;

        // last line to show
        int lastLine = Math.Min(exception.End.Line + 2, lines.Count);

        // Layout example: an error from line 10, column 5 to line 10, column 8 shows lines 7 to
        // 12. Under line 10 it puts 9 spaces and then 4 carets. The 6 is the width of the "{0,4}:
        // " prefix. YAML marks count lines and columns from 1.
        var builder = new StringBuilder();
        // The leading empty line lets the snippet start on its own line when it is appended to a
        // message.
        builder.AppendLine();

        // If the end line lies beyond the text, lastLine is clamped to the line count and no
        // marker is printed. Empty text gives no lines at all.
        for (int line = firstLine; line <= lastLine; line++)
        {
            // numbered line
            builder.AppendLine(string.Format("{0,4}: {1}", line, lines[line - 1]));

            // mark the erroneous part below its last line
            if (line == exception.End.Line)
                builder.AppendLine("".PadLeft(6 + startColumn - 1, ' ') + "".PadLeft(exception.End.Column - startColumn + 1, '^'));
        }

        // Each line ends with Environment.NewLine, as added by AppendLine.
        return builder.ToString();
    }

    /// <summary>
    /// Splits the text into its lines.
    /// </summary>
    /// <param name="text">The text to split.</param>
    /// <returns>The lines of the text.</returns>
    private static IList<string> SplitLines(string text)
    {
        // ReadLine accepts "\n", "\r" and "\r\n", so the numbering matches the line numbers
        // counted by the parser.
        var lines = new List<string>();

        // A trailing line break adds no empty last line.
        using (var reader = new StringReader(text))
        {
            string line;
            while ((line = reader.ReadLine()) != null)
                lines.Add(line);
        }

        // The list is returned read-only so callers cannot change the lines.
        return lines.AsReadOnly();
    }
}

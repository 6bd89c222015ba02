using System.IO;
using System.Text.RegularExpressions;

namespace Rebex.MarkMan.Renderers
{
	/// <summary>
	/// Renders a Markdown manual page as plain console text: headings in upper case, emphasis and code
	/// marks dropped, other lines kept.
	/// </summary>
	public static class BufferRenderer
	{
		public static CharBuffer RenderDocument(string markdown)
		{
			var buffer = new CharBuffer();
			using (var reader = new StringReader(markdown ?? string.Empty))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.TrimStart().StartsWith("```"))
						continue;
					var heading = Regex.Match(line, @"^#+\s*(.*)$");
					if (heading.Success)
						line = heading.Groups[1].Value.ToUpperInvariant();
					line = Regex.Replace(line, @"(\*\*|__|`)", string.Empty);
					buffer.Lines.Add(line);
				}
			}
			return buffer;
		}
	}
}

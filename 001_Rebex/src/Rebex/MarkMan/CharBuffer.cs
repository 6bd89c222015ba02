using System.Collections.Generic;

namespace Rebex.MarkMan
{
	/// <summary>
	/// Rendered text of a manual page, line by line, ready for the console.
	/// </summary>
	public class CharBuffer
	{
		public List<string> Lines { get; } = new List<string>();

		public override string ToString() => string.Join("\n", Lines);
	}
}

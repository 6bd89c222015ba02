using System;

namespace Rebex.MarkMan
{
	/// <summary>
	/// Writes a rendered manual page to the console.
	/// </summary>
	public static class ConsoleWriter
	{
		public static void Write(CharBuffer buffer)
		{
			foreach (var line in buffer.Lines)
				Console.WriteLine(line);
		}
	}
}

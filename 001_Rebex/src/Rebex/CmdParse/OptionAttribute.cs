using System;

namespace Rebex.CmdParse
{
	/// <summary>
	/// Binds a property to a named option: <c>--longName value</c>, <c>--longName=value</c> or <c>-s value</c>.
	/// A bool property is a switch; an enumerable property takes every value up to the next option.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class OptionAttribute : Attribute
	{
		public OptionAttribute(string longName)
		{
			LongName = longName;
		}

		public OptionAttribute(char shortName, string longName)
			: this(longName)
		{
			ShortName = shortName;
		}

		public string LongName { get; }

		public char ShortName { get; }

		public bool Required { get; set; }

		public string HelpText { get; set; }
	}
}

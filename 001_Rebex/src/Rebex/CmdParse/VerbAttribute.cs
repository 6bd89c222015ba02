using System;

namespace Rebex.CmdParse
{
	/// <summary>
	/// Names one word of a verb; a class carries one attribute per word, ordered by <see cref="Index"/>
	/// (e.g. "svc" at 0 and "install" at 1). Attributes of a base class count for derived classes.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class VerbAttribute : Attribute
	{
		public VerbAttribute(string name)
		{
			Name = name ?? throw new ArgumentNullException(nameof(name));
		}

		public string Name { get; }

		public int Index { get; set; }

		public string HelpText { get; set; }
	}
}

using System;

namespace Rebex.CmdParse
{
	/// <summary>
	/// Binds a property to a positional value that follows the verb words; <see cref="Index"/> counts
	/// from the first word after the verb.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class ValueAttribute : Attribute
	{
		public ValueAttribute(string name, int index)
		{
			Name = name;
			Index = index;
		}

		public string Name { get; }

		public int Index { get; }

		public bool Required { get; set; }
	}
}

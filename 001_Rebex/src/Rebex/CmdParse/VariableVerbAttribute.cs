using System;

namespace Rebex.CmdParse
{
	/// <summary>
	/// Binds a property to a verb word that the user chooses (e.g. the user name in <c>user add NAME</c>);
	/// <see cref="Index"/> is its place among the verb words. It is required.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class VariableVerbAttribute : Attribute
	{
		public VariableVerbAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public int Index { get; set; }
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Rebex.CmdParse
{
	/// <summary>
	/// What a verb options type declares: its verb words (fixed and variable), options and values.
	/// </summary>
	internal class VerbDescriptor
	{
		public VerbDescriptor(Type type)
		{
			Type = type;
			Verbs = type.GetCustomAttributes<VerbAttribute>(true).OrderBy(v => v.Index).ToList();
			var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
			Options = properties
				.Select(p => (Property: p, Attribute: p.GetCustomAttribute<OptionAttribute>(true)))
				.Where(p => p.Attribute != null).ToList();
			Values = properties
				.Select(p => (Property: p, Attribute: p.GetCustomAttribute<ValueAttribute>(true)))
				.Where(p => p.Attribute != null).OrderBy(p => p.Attribute.Index).ToList();
			VariableVerbs = properties
				.Select(p => (Property: p, Attribute: p.GetCustomAttribute<VariableVerbAttribute>(true)))
				.Where(p => p.Attribute != null).OrderBy(p => p.Attribute.Index).ToList();
		}

		public Type Type { get; }

		public List<VerbAttribute> Verbs { get; }

		public List<(PropertyInfo Property, OptionAttribute Attribute)> Options { get; }

		public List<(PropertyInfo Property, ValueAttribute Attribute)> Values { get; }

		public List<(PropertyInfo Property, VariableVerbAttribute Attribute)> VariableVerbs { get; }

		/// <summary>
		/// The fixed verb words by their place; several names at one place are alternatives
		/// (e.g. "filezilla" and "import-users").
		/// </summary>
		public List<IGrouping<int, VerbAttribute>> Places => Verbs.GroupBy(v => v.Index).OrderBy(g => g.Key).ToList();

		/// <summary>
		/// Whether a name for each fixed place stands at that place among the leading words.
		/// </summary>
		public bool Matches(IList<string> words)
		{
			foreach (var place in Places)
			{
				if (place.Key >= words.Count || !place.Any(v => string.Equals(words[place.Key], v.Name, StringComparison.Ordinal)))
					return false;
			}
			return true;
		}

		public (PropertyInfo Property, OptionAttribute Attribute) FindOption(string name, bool isShort)
		{
			foreach (var option in Options)
			{
				if (isShort)
				{
					if (option.Attribute.ShortName != '\0' && name.Length == 1 && option.Attribute.ShortName == name[0])
						return option;
				}
				else if (string.Equals(option.Attribute.LongName, name, StringComparison.OrdinalIgnoreCase))
				{
					return option;
				}
			}
			return default;
		}
	}
}

using System;
using System.Linq;
using System.Text;

namespace Rebex.CmdParse
{
	/// <summary>
	/// Short usage texts made from a verb options type.
	/// </summary>
	public static class HelpText
	{
		/// <summary>
		/// The command that selects the verb, e.g. <c>pritemex user add</c>.
		/// </summary>
		public static string VerbCommand(Type type, string programName)
		{
			var descriptor = new VerbDescriptor(type);
			var sb = new StringBuilder(programName);
			foreach (var place in descriptor.Places)
				sb.Append(' ').Append(place.First().Name);
			return sb.ToString();
		}

		/// <summary>
		/// The whole syntax of the verb, e.g. <c>pritemex user add &lt;Username&gt; [--password &lt;value&gt;]</c>.
		/// </summary>
		public static string Usage(Type type, string programName)
		{
			var descriptor = new VerbDescriptor(type);
			var sb = new StringBuilder(programName);
			var words = descriptor.Places.Select(p => (Index: p.Key, Text: string.Join("|", p.Select(v => v.Name))))
				.Concat(descriptor.VariableVerbs.Select(v => (v.Attribute.Index, Text: "<" + v.Attribute.Name + ">")))
				.OrderBy(w => w.Index);
			foreach (var word in words)
				sb.Append(' ').Append(word.Text);
			foreach (var value in descriptor.Values)
				sb.Append(' ').Append(value.Attribute.Required ? "<" + value.Attribute.Name + ">" : "[<" + value.Attribute.Name + ">]");
			foreach (var option in descriptor.Options.OrderByDescending(o => o.Attribute.Required))
			{
				string text = "--" + option.Attribute.LongName;
				var propertyType = option.Property.PropertyType;
				if (propertyType != typeof(bool))
					text += " <value>";
				sb.Append(' ').Append(option.Attribute.Required ? text : "[" + text + "]");
			}
			return sb.ToString();
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Linq;

/// <summary>
/// XML elements helper
/// </summary>
internal static class XmlOptionReader
{
	/// <returns>The &lt;Option&gt; element with the given name, or null if it is missing.</returns>
	private static XElement GetOptionElement(XElement xel, string optionName)
	{
		// optionName is placed inside double quotes in the XPath, so a name that contains a quote
		// character breaks the query.
		return xel.XPathSelectElement($"./Option[@Name=\"{optionName}\"]");
	}

	/// <summary>
	/// Gets a boolean value from the element.
	/// </summary>
	/// <param name="element">FileZilla XML element from which to extract the boolean value.</param>
	/// <param name="optionName">Option name to extract</param>
	/// <param name="defaultValue">The value to use if the XML element does not exist. If null, an exception is thrown.</param>
	/// <returns>Value; an exception is thrown if ''.</returns>
	/// <exception cref="System.Collections.Generic.KeyNotFoundException">Throws once <paramref name="defaultValue"/> is null, and the required option name is missing.</exception>
	/// <exception cref="System.ArgumentException">Throws once the elemnet value is not recognized as 1 or 0.</exception>
	public static bool GetBoolOption(XElement element, string optionName, bool? defaultValue = default)
	{
		// Only a direct child named Option is searched; nested Options are not.
		var el = GetOptionElement(element, optionName);
		if (el is null)
		{
			// A null default makes the option required, so a missing option throws instead of
			// being read as false.
			if (defaultValue is null)
				throw new System.Collections.Generic.KeyNotFoundException($"Element {optionName} was not found in {element}");
			else
				return defaultValue.Value;
		}

		// Surrounding whitespace is trimmed, so " 1 " reads as true. Anything other than "1" or
		// "0", the empty string included, throws.
		var value = el.Value.Trim();
		return value switch
		{
			"1" => true,
			"0" => false,
			_ => throw new ArgumentException("Unsupported option value - " + el.Value)
		};
	}

	/// <summary>
	/// Gets a string from an XML element. Loses CDATA information.
	/// </summary>
	/// <param name="element">FileZilla XML element from which to extract the value.</param>
	/// <param name="optionName">Option name to extract</param>
	public static string GetOptionValue(XElement element, string optionName) => GetOptionElement(element, optionName)?.Value;
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Rebex.CmdParse.Errors;

namespace Rebex.CmdParse
{
	/// <summary>
	/// Selects the verb options type that the leading words of the arguments name and binds the rest
	/// of the arguments to its options and values.
	/// </summary>
	public static class Parser
	{
		public static ParserResult Parse(Type[] verbTypes, string[] args)
		{
			if (verbTypes == null) throw new ArgumentNullException(nameof(verbTypes));
			// Null args are treated as no arguments.
			args = args ?? new string[0];

			// Verb words are the arguments before the first option; a lone "-" counts as a word.
			var words = args.TakeWhile(a => !IsOption(a)).ToList();
			var descriptors = verbTypes.Select(t => new VerbDescriptor(t)).ToList();

			// The verb with the most fixed words that all match wins (so "path delete" beats "path").
			var descriptor = descriptors
				.Where(d => d.Verbs.Count > 0 && d.Matches(words))
				.OrderByDescending(d => d.Places.Count)
				.FirstOrDefault();

			if (descriptor == null && words.Count == 0)
			{
				// Without verb words, a verb type with none is chosen by its required options (e.g. --version).
				descriptor = descriptors
					.Where(d => d.Verbs.Count == 0 && d.Options.Any(o => o.Attribute.Required))
					.FirstOrDefault(d => d.Options.Where(o => o.Attribute.Required).All(o => HasOption(args, o.Attribute)));
			}

			// No match gives a NotParsed with no type and no errors, unlike a failed bind, which
			// names the type.
			if (descriptor == null)
				return new NotParsed(null, new BindingResult(null, new List<Error>()));

			return Bind(descriptor, args);
		}

		private static bool IsOption(string arg) => arg.Length > 1 && arg[0] == '-';

		private static bool HasOption(string[] args, OptionAttribute option)
		{
			foreach (var arg in args)
			{
				if (!IsOption(arg)) continue;
				if (arg.StartsWith("--"))
				{
					// Only the part before '=' is compared, so --name=x counts as --name.
					var name = arg.Substring(2).Split('=')[0];
					if (string.Equals(name, option.LongName, StringComparison.OrdinalIgnoreCase)) return true;
				}
				else if (option.ShortName != '\0' && arg.Length == 2 && arg[1] == option.ShortName)
				{
					// Only the exact two-character form matches; grouped flags such as -ab are not
					// recognized here.
					return true;
				}
			}
			return false;
		}

		private static ParserResult Bind(VerbDescriptor descriptor, string[] args)
		{
			var errors = new List<Error>();
			var instance = Activator.CreateInstance(descriptor.Type);
			var given = new HashSet<PropertyInfo>();

			// The first wordCount arguments are verb words and are skipped when options and values
			// are bound.
			int wordCount = descriptor.Places.Count;
			foreach (var variable in descriptor.VariableVerbs)
			{
				int index = variable.Attribute.Index;
				if (index < args.Length && !IsOption(args[index]))
				{
					SetValue(instance, variable.Property, variable.Attribute.Name, args[index], errors);
					// A variable verb word beyond the fixed ones lengthens the skipped prefix;
					// with two fixed words and Index 3, four arguments are skipped.
					wordCount = Math.Max(wordCount, index + 1);
				}
				else
				{
					errors.Add(new Error(ErrorType.MissingRequiredValue, variable.Attribute.Name, "Required value '" + variable.Attribute.Name + "' is missing."));
				}
			}

			int valueIndex = 0;
			for (int i = Math.Min(wordCount, args.Length); i < args.Length; i++)
			{
				string arg = args[i];
				if (!IsOption(arg))
				{
					if (valueIndex < descriptor.Values.Count)
					{
						var value = descriptor.Values[valueIndex++];
						SetValue(instance, value.Property, value.Attribute.Name, arg, errors);
						// Positional values fill descriptor.Values in order; any beyond that count
						// are reported as errors, not ignored.
						given.Add(value.Property);
					}
					else
					{
						errors.Add(new Error(ErrorType.UnexpectedValue, arg, "Unexpected argument '" + arg + "'."));
					}
					continue;
				}

				bool isShort = !arg.StartsWith("--");
				// Short options also accept =value, as in -o=x.
				string name = isShort ? arg.Substring(1) : arg.Substring(2);
				string inlineValue = null;
				int eq = name.IndexOf('=');
				if (eq >= 0)
				{
					inlineValue = name.Substring(eq + 1);
					name = name.Substring(0, eq);
				}

				var option = descriptor.FindOption(name, isShort);
				if (option.Property == null)
				{
					errors.Add(new Error(ErrorType.UnknownOption, name, "Unknown option '" + arg + "'."));
					continue;
				}
				// Marked as given even if the value then fails to convert, so a bad value is not
				// also reported as a missing required option.
				given.Add(option.Property);

				var propertyType = option.Property.PropertyType;
				string label = option.Attribute.LongName;
				if (propertyType == typeof(bool))
				{
					// A bare flag means true, and --flag=false sets false.
					SetValue(instance, option.Property, label, inlineValue ?? "true", errors);
				}
				else if (propertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(propertyType))
				{
					// The option gets the comma-split inline value plus every following non-option
					// argument, assigned as a List<string> with no conversion or validation.
					var values = new List<string>();
					if (inlineValue != null)
						values.AddRange(inlineValue.Split(','));
					while (i + 1 < args.Length && !IsOption(args[i + 1]))
						values.Add(args[++i]);
					option.Property.SetValue(instance, values);
				}
				else
				{
					if (inlineValue == null)
					{
						// A value option in last place is an error. Otherwise the next argument
						// becomes its value, even if it starts with '-'.
						if (i + 1 >= args.Length)
						{
							errors.Add(new Error(ErrorType.MissingOptionValue, label, "Option '" + label + "' has no value."));
							continue;
						}
						inlineValue = args[++i];
					}
					SetValue(instance, option.Property, label, inlineValue, errors);
				}
			}

			foreach (var option in descriptor.Options)
			{
				if (option.Attribute.Required && !given.Contains(option.Property))
					errors.Add(new Error(ErrorType.MissingRequiredOption, option.Attribute.LongName, "Required option '" + option.Attribute.LongName + "' is missing."));
			}
			foreach (var value in descriptor.Values)
			{
				if (value.Attribute.Required && !given.Contains(value.Property))
					errors.Add(new Error(ErrorType.MissingRequiredValue, value.Attribute.Name, "Required value '" + value.Attribute.Name + "' is missing."));
			}

			var bindingResult = new BindingResult(descriptor.Type, errors);
			// The instance is returned even with errors, so callers can see what was bound.
			return errors.Count == 0 ? new Parsed(instance, bindingResult) : (ParserResult)new NotParsed(instance, bindingResult);
		}

		private static void SetValue(object instance, PropertyInfo property, string label, string text, List<Error> errors)
		{
			object value;
			try
			{
				// Any conversion exception becomes a BadFormat error and leaves the property
				// unset.
				value = Convert(text, property.PropertyType);
			}
			catch (Exception)
			{
				errors.Add(new Error(ErrorType.BadFormat, label, "Value '" + text + "' of '" + label + "' is not valid."));
				return;
			}

			// The first failing validation attribute stops the checks and leaves the property
			// unset.
			foreach (var validation in property.GetCustomAttributes<ValidationAttribute>(true))
			{
				if (!validation.IsValid(value))
				{
					errors.Add(new Error(ErrorType.InvalidValue, label, "Value '" + text + "' of '" + label + "' is not valid."));
					return;
				}
			}

			property.SetValue(instance, value);
		}

		private static object Convert(string text, Type type)
		{
			// Nullable<T> is converted as T, so an empty string is not read as null.
			var underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
				type = underlying;

			if (type == typeof(string))
				return text;
			if (type.IsEnum)
			{
				var value = Enum.Parse(type, text, true);
				// Enum.Parse accepts numeric strings, so undefined numbers are rejected unless the
				// enum has the Flags attribute.
				if (!Enum.IsDefined(type, value) && !type.IsDefined(typeof(FlagsAttribute), false))
					throw new FormatException();
				return value;
			}
			if (type == typeof(bool))
				return bool.Parse(text);
			if (type == typeof(Version))
				return Version.Parse(text);
			// Invariant culture, so an argument parses the same on every machine.
			if (type == typeof(DateTime))
				return DateTime.Parse(text, CultureInfo.InvariantCulture);
			if (typeof(IConvertible).IsAssignableFrom(type))
				return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			// Other types fall back to their TypeConverter.
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
		}
	}
}

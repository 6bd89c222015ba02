/*
 * Splits a command line into arguments, options and an optional trailing redirect, then replaces
 * $NAME references in the arguments with values from an environment dictionary. A single pass over
 * the characters drives a TokenState machine. Backslash makes the next character literal and
 * quotes group text. When parseOptions is set, '-' and '--' start switches or long options. An
 * unquoted space, '>' or '|' ends a token. AllTokens records arguments and options in the order
 * they were found, and GetOptionValue searches the collected options.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal class IExtensionFilter
{
	private enum TokenState
	{
		Plain = 0,
		Word = 1,
		Switch = 2,
		Option = 3,
		Quoted = 4,
		RedirectOperator = 5
	}

	private string input;

	private List<string> arguments;

	private List<string> options;

	private List<string> allTokens;

	private string redirect;

	public string Input => input;

	public List<string> Arguments => arguments;

	public List<string> Options => options;

	public List<string> AllTokens => allTokens;

	public string Redirect => redirect;

	/// <summary>
	/// Returns "" for an option equal to name, the text after '=' for "name=value", and null
	/// otherwise, with the first match winning; with name "out", an option "output" is skipped
	/// because its next character is 'p', not '='.
	/// </summary>
	public string GetOptionValue(string name)
	{
		if (name == null)
		{
			return null;
		}
		foreach (string option in options)
		{
			if (option.StartsWith(name))
			{
				if (option.Length == name.Length)
				{
					return "";
				}
				if (option[name.Length] == '=')
				{
					return option.Substring(name.Length + 1);
				}
			}
		}
		return null;
	}

	private void AddArgument(string argument)
	{
		arguments.Add(argument);
		allTokens.Add(argument);
	}

	private void AddOption(string option)
	{
		options.Add(option);
		allTokens.Add(option);
	}

	/// <summary>
	/// A null string becomes a null builder, so the other constructor throws ArgumentNullException
	/// for it.
	/// </summary>
	public IExtensionFilter(string input, Dictionary<string, string> environment, bool parseOptions)
		: this((input != null) ? new StringBuilder(input) : null, environment, parseOptions)
	{
	}

	public IExtensionFilter(StringBuilder input, Dictionary<string, string> environment, bool parseOptions)
	{
		if (input == null)
		{
			throw new ArgumentNullException("input");
		}
		if (environment == null)
		{
			throw new ArgumentNullException("environment");
		}
		this.input = input.ToString();
		arguments = new List<string>();
		options = new List<string>();
		allTokens = new List<string>();
		// quote holds 0 outside quotes, 1 inside single quotes and 2 inside double quotes.
		TokenState state = TokenState.Plain;
		int quote = 0;
		bool escaped = false;
		StringBuilder token = new StringBuilder();
		for (int i = 0; i < input.Length; i++)
		{
			char c = input[i];
			// Control characters other than tab are dropped, and tab is treated as a space.
			if (c < ' ')
			{
				if (c != '\t')
				{
					continue;
				}
				c = ' ';
			}
			char kind = c;
			// An escaped character gets kind 'a' so it skips every special case and is appended
			// literally; the backslash itself is never kept.
			if (escaped)
			{
				escaped = false;
				kind = 'a';
			}
			switch (kind)
			{
			case ' ':
			case '>':
			case '|':
				// Inside quotes, or once a redirect has started, separators are literal, so
				// everything after the first unquoted '>' or '|' ends up in one redirect token.
				if (quote > 0)
				{
					token.Append(c);
				}
				else if (state == TokenState.RedirectOperator)
				{
					token.Append(c);
				}
				else
				{
					// Only Word and Option hold pending text; switch letters were already emitted
					// one at a time.
					if (state == TokenState.Word)
					{
						AddArgument(token.ToString());
					}
					else if (state == TokenState.Option)
					{
						AddOption(token.ToString());
					}
					token.Length = 0;
					// The operator character starts the redirect token, so the redirect text
					// includes it.
					if (c == '>' || c == '|')
					{
						state = TokenState.RedirectOperator;
						token.Append(c);
					}
					else
					{
						state = TokenState.Plain;
					}
				}
				continue;
			case '\\':
				escaped = true;
				continue;
			case '"':
			case '\'':
				{
					// Starting a Word here means an empty pair such as "" still produces an empty
					// argument.
					if (state == TokenState.Plain)
					{
						state = TokenState.Word;
					}
					int quoteKind = ((c == '"') ? 2 : 1);
					if (quote == 0)
					{
						quote = quoteKind;
						if (state == TokenState.Switch)
						{
							// After a lone '-', a quote moves to Quoted, a state that neither the
							// separator branch nor the final flush adds to arguments or options.
							state = TokenState.Quoted;
						}
						continue;
					}
					// The other quote kind is literal, and a doubled matching quote gives one
					// literal quote: 'it''s' yields it's.
					if (quote != quoteKind)
					{
						token.Append(c);
					}
					else if (i + 1 < input.Length && input[i + 1] == c)
					{
						i++;
						token.Append(c);
					}
					else
					{
						quote = 0;
					}
					continue;
				}
			case '-':
				if (parseOptions)
				{
					if (state == TokenState.Plain)
					{
						// "--" starts a long Option token; a single '-' starts a Switch where each
						// following character becomes its own option, so -ab adds "a" and "b". A
						// '-' inside a token is kept as text.
						if (i < input.Length - 1 && input[i + 1] == c)
						{
							state = TokenState.Option;
							i++;
						}
						else
						{
							state = TokenState.Switch;
						}
					}
					else
					{
						token.Append(c);
					}
					continue;
				}
				break;
			}
			if (state == TokenState.Plain)
			{
				state = TokenState.Word;
			}
			if (state == TokenState.Switch)
			{
				AddOption(c.ToString());
			}
			else
			{
				token.Append(c);
			}
		}
		// A Word with an empty token still adds an empty argument; a redirect token always holds
		// at least its operator.
		if (token.Length > 0 || state == TokenState.Word)
		{
			if (state == TokenState.Word)
			{
				AddArgument(token.ToString());
			}
			else if (state == TokenState.Option)
			{
				AddOption(token.ToString());
			}
			else if (state == TokenState.RedirectOperator)
			{
				redirect = token.ToString();
			}
		}
		// Only arguments are expanded. Each one is split on spaces, and parts shorter than two
		// characters cannot hold a name.
		if (environment != null)
		{
			for (int index = 0; index < arguments.Count; index++)
			{
				string argument = arguments[index];
				if (argument.IndexOf('$') < 0)
				{
					continue;
				}
				string[] parts = argument.Split(' ');
				bool replaced = false;
				for (int k = 0; k < parts.Length; k++)
				{
					string part = parts[k];
					if (part.Length < 2)
					{
						continue;
					}
					int position = 0;
					while (true)
					{
						position = part.IndexOf('$', position);
						if (position < 0)
						{
							break;
						}
						int end = position + 1;
						while (end < part.Length)
						{
							// A name is made of ASCII letters, digits, '?' and '_'; lowercasing is
							// used only for this test, and the lookup keeps the original case.
							char ch = StringFormatter.ToLowerAscii(part[end]);
							if (ch >= 'a' && ch <= 'z')
							{
								end++;
							}
							else if (ch >= '0' && ch <= '9')
							{
								end++;
							}
							else
							{
								if (ch != '?' && ch != '_')
								{
									break;
								}
								end++;
							}
						}
						int nameLength = end - position - 1;
						if (nameLength > 0)
						{
							replaced = true;
							string name = part.Substring(position + 1, nameLength);
							// An unknown name expands to "". With HOME=/h, "$HOME/x" becomes
							// "/h/x", and position moves past the inserted value so it is not
							// scanned again.
							if (!environment.TryGetValue(name, out var value))
							{
								value = "";
							}
							part = part.Substring(0, position) + value + part.Substring(end);
							position += value.Length;
						}
						else
						{
							// A '$' not followed by a name character is kept as is.
							position++;
						}
					}
					parts[k] = part;
				}
				if (replaced)
				{
					// An argument that expands to nothing, such as "$UNSET" with no value, is
					// removed, and index-- makes the loop check the element that shifted into its
					// place.
					if (parts.Length == 1 && parts[0] == "")
					{
						arguments.RemoveAt(index);
						index--;
					}
					else
					{
						arguments[index] = string.Join(" ", parts);
					}
				}
			}
		}
	}
}

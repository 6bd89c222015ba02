/*
 * Expands a command-line template, replacing `$n` with an argument and `$*` or `$@` with all
 * arguments after index 0. It also splits a command line into its first word and the remaining
 * text. Both methods walk the string one character at a time and flip a flag on each double quote.
 * ExpandCommandLine hands backslashes and dollar signs to helpers that take the loop index by ref,
 * so they can consume the following character.
 */
using System;
using System.Text;

public class CommandLineParser
{
  public string ExpandCommandLine(string commandLine, string[] args)
  {
    var stringBuilder = new StringBuilder();
    var flag = false;
    for (var i = 0; i < commandLine.Length; i++)
    {
      var c = commandLine[i];
      switch (c)
      {
        case '"':
          flag = !flag;
          stringBuilder.Append(c);
          break;
        case '\\':
          // ExpandEscape moves i past a following quote or dollar sign, so an escaped quote does
          // not flip the flag and an escaped `$` is not expanded.
          stringBuilder.Append(this.ExpandEscape(ref i, commandLine));
          break;
        case '$':
          // The quote flag decides how argument text is escaped and how `$@` separates arguments.
          stringBuilder.Append(this.ExpandVariable(ref i, flag, commandLine, args));
          break;
        default:
          stringBuilder.Append(c);
          break;
      }
    }

    return stringBuilder.ToString();
  }

  /// <summary>
  /// Returns the first word and the text after the space that ends it. For example, `"my cmd" -x`
  /// yields ("my cmd", "-x"). Quote characters are dropped from the name.
  /// </summary>
  public (string, string) SplitCommandName(string commandLine)
  {
    commandLine = commandLine.Trim();
    var length = commandLine.Length;
    var stringBuilder = new StringBuilder();
    var flag = false;
    var num = 0;
    for (; num < length; num++)
    {
      var c = commandLine[num];
      switch (c)
      {
        case '"':
          flag = !flag;
          break;
        case '\\':
          if (num + 1 < length)
          {
            var next = commandLine[num + 1];
            switch (next)
            {
              case '"':
                stringBuilder.Append(next);
                num++;
                break;
              default:
                stringBuilder.Append(c);
                break;
            }
          }
          else
          {
            stringBuilder.Append(c);
          }

          break;
        default:
          if (c == ' ')
          {
            // A space at the very start of the name is skipped, even inside quotes.
            if (stringBuilder.Length == 0)
            {
              continue;
            }

            if (!flag)
            {
              return (stringBuilder.ToString(), commandLine.Substring(num + 1));
            }
          }

          stringBuilder.Append(c);
          break;
      }
    }

    // If there is no unquoted space, the whole line is the name and the rest is empty.
    return (stringBuilder.ToString(), string.Empty);
  }

  /// <summary>
  /// Returns only a backslash when no quote or dollar sign follows, and the next character is then
  /// processed normally.
  /// </summary>
  private string ExpandEscape(ref int index, string commandLine)
  {
      if (index >= commandLine.Length - 1)
          return "\\";

      var n = index + 1;
      var c = commandLine[n];
      switch (c)
      {
          case '"':
          case '$':
              index = n;
              return string.Concat("\\", c.ToString());
          default:
              return "\\";
      }
  }

  private string ExpandVariable(ref int index, bool inQuotes, string commandLine, string[] args)
  {
    if (index < commandLine.Length - 1)
    {
      var num = index + 1;
      var c = commandLine[num];
      // Only one digit is read, so `$12` becomes args[1] followed by a literal "2".
      if (c >= '0' && c <= '9')
      {
        var num2 = int.Parse(c.ToString());
        // An index past the end expands to nothing, but the digit is still consumed.
        if (args.Length <= num2)
        {
          index++;
          return string.Empty;
        }

        var text = args[num2];
        if (inQuotes)
        {
          // Inside quotes, embedded quotes are backslash-escaped so the argument cannot end the
          // quoted section.
          text = text.Replace("\"", "\\\"");
        }

        index++;
        return text;
      }

      if (c != '*' && c != '@')
      {
        return "$";
      }

      // For `$*` and `$@`, args[0] is skipped, although `$0` still returns it.
      index++;
      if (args.Length <= 1)
      {
        return string.Empty;
      }

      var stringBuilder = new StringBuilder();
      for (var i = 1; i < args.Length; i++)
      {
        var text2 = args[i].Replace("\"", "\\\"");

        stringBuilder.Append(text2);
        if (i < args.Length - 1)
        {
          // Inside quotes, `$@` closes and reopens the quotes between arguments, so `"$@"` with
          // args ["c","a","b"] becomes `"a" "b"`. `$*` gives `"a b"`.
          stringBuilder.Append(inQuotes && c == '@' ? "\" \"" : " ");
        }
      }

      return stringBuilder.ToString();
    }

    return "$";
  }
}

/*
 * Loads SSH shell aliases from a file resolved in the application directory. Each line is either
 * skipped or split into an alias and its command. The resulting pairs go into a dictionary.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

public static class SshAliasLoader
{
  public static IDictionary<string, string> ReadSshAliases(string fileName)
  {
    var text = ConfigPaths.ResolveInAppDirectory(fileName);

    if (!File.Exists(text))
      throw ExceptionTracker.LogErrorFormat(new FileNotFoundException("SSH aliases file does not exist."),
        "SSH aliases file {Filename:l} does not exist. Create the aliases file or disable SSH shell aliases in {ConfigFile:l}.",
        text, "config.yaml");

    // ToDictionary throws if the same alias appears on two lines.
    return (from line in File.ReadAllLines(text)
      select ParseAliasLine(line) into entry
      where entry.Item1 != null
      select entry).ToDictionary(entry => entry.Item1, entry => entry.Item2);
  }

  private static (string, string) ParseAliasLine(string line)
  {
    if (line == null)
      throw new ArgumentNullException("line");

    if (line.Trim() is string trim)
      line = trim;

    while (line == "" || line.StartsWith("#"))
    {
      return (null, null);
    }

    // The line is split at the first `=`, so "ll=ls -l" gives ("ll", "ls -l"). The command keeps
    // any later `=`, and spaces around the `=` stay in the key and value.
    var num = line.IndexOf("=", StringComparison.InvariantCulture);
    switch (num)
    {
      // A line with no `=`, or one that starts with `=`, is logged and skipped.
      case int position when position > 0:
          return (line.Substring(0, position), line.Substring(position + 1));
      default:
      {
        Log.Error("Invalid ssh shell alias: {Line}. Expected format: ALIAS=COMMAND [ARG1 [ARG2 ...]]", line);
        return (null, null);
      }
    }
  }
}

/*
 * Creates any missing server, alias and webadmin configuration files by copying the default
 * templates from the config folder, then parses config.yaml to validate it. Default host keys are
 * generated only when config.yaml was just created and the keys folder yields no loaded keys. A
 * YAML parse failure is turned into a short red console message chosen by its inner exception
 * type, registered with ExceptionTracker and rethrown. EnsureDefaultFiles is the entry point, and
 * the private members serve it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Rebex.SftpServer.Config.YamlConfig;
using YamlDotNet.Core;

public static class ConfigBootstrap
{
    private static bool HasHostKeys()
    {
        if (Directory.Exists(ConfigPaths.KeysFolderPath))
        {
            var files = new KeyDirectoryLoader(Directory.GetFiles(ConfigPaths.KeysFolderPath));
            // Only keys the loader reports as loaded count, so an existing but empty folder gives
            // false.
            return files.LoadedKeys.Count > 0;
        }
        return false;
    }

    /// <summary>
    /// Anchored at the start of the message; group 1 holds the property name and group 2 the type
    /// name, though only group 1 is used.
    /// </summary>
    private static readonly Regex PropertyNotFoundRegex = new Regex("^Property '([^']+)' not found on type '([^']+)'", RegexOptions.Compiled);

    private static void ReportYamlError(YamlException ex)
    {
        // Checks run in order and the first match returns, so the unknown-key case wins over the
        // cast and argument cases.
        if (ex.InnerException is SerializationException serializationEx)
        {
            var propertyNotFoundMatch = PropertyNotFoundRegex.Match(serializationEx.Message);
            if (propertyNotFoundMatch.Success)
            {
                WriteError(string.Format("Unsupported configuration key '{0}' on line {1}", propertyNotFoundMatch.Groups[1].Value, ex.Start.Line));
                return;
            }
        }

        if (ex.InnerException is InvalidCastException)
        {
            WriteError(string.Format("Invalid value on line {0}.", ex.Start.Line));
            return;
        }

        if (ex.InnerException is ArgumentException argEx && ex.InnerException.Message.Contains("is not a valid value"))
        {
            WriteError(string.Format("Invalid value on line {0}: {1}.", ex.Start.Line, argEx.Message));
            return;
        }

        // Fallback for any other failure: the full exception text, followed by the inner message
        // if there is one.
        WriteError(ex.ToString());

        if (ex.InnerException != null)
        {
            WriteError(ex.InnerException.Message);
        }
    }

    public static void EnsureDefaultFiles()
    {
        if (!File.Exists(ConfigPaths.ConfigPath))
        {
            ConsoleHelper.RunWithSpinner("Creating initial server configuration file", () => File.Copy(Path.Join(ConfigPaths.ConfigFolder, "config-default.yaml"), ConfigPaths.ConfigPath));

            // Host keys are checked only when config.yaml was missing, so an existing config with
            // no keys gets none generated here.
            var hasKeys = HasHostKeys();
            if (!hasKeys)
            {
                HostKeys.SaveDefaultHostKeys(ConfigPaths.KeysFolderPath, true);
            }
        }

        if (!File.Exists(ConfigPaths.AliasesPath))
        {
            ConsoleHelper.RunWithSpinner("Creating initial SSH aliases file", () => File.Copy(Path.Join(ConfigPaths.ConfigFolder, "aliases-default"), ConfigPaths.AliasesPath));
        }

        if (!File.Exists(ConfigPaths.WebConfigPath))
        {
            ConsoleHelper.RunWithSpinner("Creating initial webadmin configuration page", () => File.Copy(Path.Join(ConfigPaths.ConfigFolder, "webconfig-default.yaml"), ConfigPaths.WebConfigPath));
        }

        // Validate config
        ConsoleHelper.RunWithStatus("Checking config.yaml", () =>
        {
            try
            {
                YamlConfigurationRepository.ParseServerConfiguration(File.ReadAllText(ConfigPaths.ConfigPath), true);
            }
            catch (YamlException ex)
            {
                ReportYamlError(ex);
                ExceptionTracker.Register(ex);
                // A bare throw keeps the original stack trace and lets the caller see that
                // validation failed.
                throw;
            }
        });
    }

    internal static void WriteError(string v) => ConsoleHelper.WriteLineColored(ConsoleColor.Red, v);
}

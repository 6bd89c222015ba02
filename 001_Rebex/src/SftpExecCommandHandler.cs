/*
 * Maps a client's command name to a configured command string and, when the client runs it,
 * executes that command as a local process whose error and output streams are copied to the
 * channel, returning the process exit code. Handle sets the channel entry point only when the name
 * is not "sh" and an alias resolves. The name falls back to the "*" entry when it has no alias of
 * its own. Running processes are kept in a concurrent dictionary keyed by session id, which
 * Configure reads to kill a process still running for that session.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

/// <summary>
/// Runs aliased commands requested by clients as local processes.
/// </summary>
public class SftpExecCommandHandler : IRequestHandler
{
    const string ALL_ALIAS = "*";
    /// <summary>
    /// Buffer size in bytes for each stream copy to the channel.
    /// </summary>
    const int BUFFER_SIZE = 4096;

    readonly IDictionary<string, string> _aliases;
    /// <summary>
    /// Holds at most one process per session id; an entry is added when the process starts and
    /// removed when it exits or when Configure takes it.
    /// </summary>
    readonly ConcurrentDictionary<int, Process> _processes = new ConcurrentDictionary<int, Process>();

    public SftpExecCommandHandler(IDictionary<string, string> aliases)
    {
        _aliases = aliases ?? throw new ArgumentNullException(nameof(aliases));
    }

    public static SftpExecCommandHandler LoadFromAliasFile(string path)
    {
        var aliases = SshAliasLoader.ReadSshAliases(path);
        var obj = new SftpExecCommandHandler(aliases);

        return obj;
    }

    public void Handle(CommandContext value, Rebex.SftpServer.Users.User user)
    {
        if (value.Name == "sh") return;
        // When neither the name nor the "*" fallback has an alias, no entry point is set.
        if (!TryResolveAlias(value.Name, value.Arguments, out var command, out var commandArguments)) return;

        var processId = value.Connection.SessionId;

        value.EntryPoint = (args, channel) =>
        {
            // The channel display name is used as the user's virtual working directory and mapped
            // to a physical path before the process starts.
            var workingDir = channel.DisplayName;
            var physicalWorkingDir = user.ToPhysicalPath(workingDir);
            var processStartInfo = CreateStartInfo(command, commandArguments, physicalWorkingDir);
            var process = Process.Start(processStartInfo);

            // An existing entry for the same session is replaced, and its process is killed first
            // if it is still running.
            _processes.AddOrUpdate(processId, process, (_, p) =>
            {
                // We expect the old process to have exited and been removed when we start a new one.
                if (!p.HasExited)
                {
                    Log.Warning("Killing process {OldProcess} - replacing by {NewProcess}. This SHOULDN'T BE HAPPENING.", p, process);
                    p.Kill();
                }

                return process;
            });

            // Both copies start before WaitForExit so the redirected pipes are drained while the
            // child runs; otherwise a full pipe buffer could stall the child and the wait would
            // never return.
            var errorTask = process.StandardError.BaseStream.CopyToAsync(channel.ErrorStream(), BUFFER_SIZE);
            var outputTask = process.StandardOutput.BaseStream.CopyToAsync(channel.OutputStream(), BUFFER_SIZE);
            process.WaitForExit();

            // Removing the entry stops Configure from finding this process; the copy tasks are
            // awaited afterwards so all output reaches the channel before the exit code is
            // returned.
            _processes.TryRemove(processId, out _);
            Task.WaitAll(errorTask, outputTask);

            return process.ExitCode;
        };
    }

    public void Configure(ClientSession session)
    {
        if (!_processes.TryRemove(session.SessionId, out var process)) return;

        if (process.HasExited) return;

        Log.Warning("Killing process {Process} for user {Username}.", process, session.User.UserName);
        process.Kill();
    }

    internal bool TryResolveAlias(string commandAlias, string[] arguments, out string fileName, out string commandArguments)
    {
        string commandString = ResolveAlias(commandAlias);
        if (commandString == null)
        {
            fileName = null;
            commandArguments = null;
            return false;
        }

        var parser = new CommandLineParser();
        // The alias name is prepended to the client arguments; for example, alias "ls" with
        // arguments ["-l"] passes ["ls", "-l"] to the expansion.
        var commandLine = parser.ExpandCommandLine(commandString, new[] { commandAlias }.Concat(arguments).ToArray());
        (fileName, commandArguments) = parser.SplitCommandName(commandLine);

        return true;
    }

    internal ProcessStartInfo CreateStartInfo(string command, string args, string workingDir)
    {
        // UseShellExecute must be false for standard error and output to be redirected.
        var processStartInfo = new ProcessStartInfo(command, args)
        {
            CreateNoWindow = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            WorkingDirectory = workingDir
        };

        return processStartInfo;
    }

    /// <summary>
    /// Returns the command string mapped to the specified alias.
    /// </summary>
    internal string ResolveAlias(string commandAlias)
    {
        // If we don't find anything, try fallback
        if (!_aliases.TryGetValue(commandAlias, out var commandString))
        {
            // If fallback doesn't exist: oh well
            if (!_aliases.TryGetValue(ALL_ALIAS, out commandString)) return null;
        }

        // An exact alias match wins over the "*" entry; null means neither exists.
        return commandString;
    }
}

/*
 * Runs an SSH-style command shell over a virtual file system, either executing a single supplied
 * command line or looping over interactive input lines until `exit` or end of input. The
 * constructor reads the prompt, host name, shell name and welcome text from settings. `Execute`
 * drives the session, and `ExecuteLine` splits each line into `;`-separated commands. Each command
 * is first offered to `_logger.TryRunCommand`; built-in handlers run only when that declines.
 * Every command's result is stored in the `?` environment variable, and `cd` changes the shared
 * `_request.CurrentDirectory`.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rebex;
using Rebex.IO;

internal class VirtualShell : CommandBase
{
    private readonly IAuthRequest _request;
    private readonly string _command;
    private readonly ILogger2 _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IItemEnumerator2 _pathResolver;
    private readonly string _hostName;
    private readonly string _shellName;
    private readonly string _promptFormat;
    private readonly string _welcomeMessage;
    /// <summary>
    /// Set only in the constructor, when the `SSH_CLIENT` environment value starts with "WinSCP";
    /// it changes only how commands are logged.
    /// </summary>
    private bool _isWinScp;

    public VirtualShell(IAuthRequest request, string command) : base(request)
    {
        _request = request;
        _command = command;
        _logger = request.Logger;
        _fileSystem = request.FileSystem;
        _pathResolver = _fileSystem.GetPathSettings();
        _hostName = _logger.GetSetting<string>(ConfigKeys.HostName, "localhost");
        _shellName = _logger.GetSetting<string>(ConfigKeys.ShellName, "Virtual Shell");
        // The named placeholders become composite-format indexes 0, 1 and 2, matching the argument
        // order of the `Write` call in `WritePrompt`.
        _promptFormat = _logger.GetSetting<string>(ConfigKeys.PromptFormat, "{USERNAME}@{HOSTNAME}:{CURRENTPATH}$ ")
            .Replace("{USERNAME}", "{0}")
            .Replace("{HOSTNAME}", "{1}")
            .Replace("{CURRENTPATH}", "{2}");

        string helpHint = request.IsCommandAllowed("help") ? "\nFor a list of supported commands, type 'help'." : "";
        ConfigKeys welcomeKey = request.IsFullShell ? ConfigKeys.FullShellWelcome : ConfigKeys.LimitedShellWelcome;
        _welcomeMessage = _logger.GetSetting<string>(welcomeKey, StringFormatter.Format("Welcome to {0}!{1}", new object[] { _shellName, helpHint }));
        // A configured empty welcome text turns the welcome message off, because `Execute` prints
        // it only when it is non-null.
        if (_welcomeMessage == string.Empty)
            _welcomeMessage = null;

        request.Environment.TryGetValue("SSH_CLIENT", out string sshClient);
        if (sshClient != null && sshClient.StartsWith("WinSCP"))
            _isWinScp = true;
    }

    protected override void Execute()
    {
        try
        {
            // `?` starts at "0" so `$?` has a value before any command has run; `ExecuteLine`
            // overwrites it after each command.
            _request.Environment["?"] = "0";
            _request.Environment["0"] = "-sh";

            int exitCode;
            if (_command != null)
            {
                // In single-command mode the `false` that `exit` returns is not needed, since the
                // method returns right after.
                ExecuteLine(_command, out exitCode);
                SetExitCode(exitCode);
                return;
            }

            // A handler registered for "sh" replaces the interactive loop: it either supplies a
            // target to run or just an exit code.
            if (_logger.TryRunCommand(_request, this, "sh", null, out exitCode, out IRedirectTarget target))
            {
                if (target != null)
                    _request.RunCommand(target);
                else
                    SetExitCode(exitCode);
                return;
            }

            if (_welcomeMessage != null)
                WriteLine(_welcomeMessage);

            var line = new StringBuilder();
            while (true)
            {
                WritePrompt();
                line.Length = 0;

                // Reads one logical line: a trailing backslash is dropped and another physical
                // line is appended after a "> " continuation prompt. An empty physical line ends
                // the logical line as it stands.
                while (true)
                {
                    string input = ReadLine();
                    // End of input ends the session at once, without printing "Disconnecting...".
                    if (input == null)
                        return;

                    if (input.Length == 0)
                        break;

                    line.Append(input);
                    if (line[line.Length - 1] != '\\')
                        break;

                    line.Remove(line.Length - 1, 1);
                    Write("> ");
                }

                if (line.Length == 0)
                    continue;

                if (!ExecuteLine(line.ToString(), out exitCode))
                    break;
            }

            // Reached only when `ExecuteLine` returns false, that is, after `exit`.
            WriteLine("Disconnecting...");
        }
        catch (FileSystemException2 e)
        {
            _logger.Log(LogLevel.Debug, "Filesystem access error: {0}", e.Message);
        }
    }

    private void WritePrompt()
    {
        if (Terminal == null)
            return;

        string path = _request.CurrentDirectory;
        // Paths longer than 32 characters keep the first 14 and the last 15, joined by "...". For
        // example, a 40-character path becomes 14 + 3 + 15 = 32 characters.
        if (path.Length > 32)
            path = path.Substring(0, 14) + "..." + path.Substring(path.Length - 15);

        Write(_promptFormat, _logger.Name2, _hostName, path);
    }

    private bool ExecuteLine(string line, out int exitCode)
    {
        string logged = line;
        // The WinSCP begin/end echo wrapper is stripped only from the logged text; the executed
        // line still contains it.
        if (_isWinScp)
        {
            string prefix = "echo \"WinSCP: this is begin-of-file\" ;";
            string suffix = " ; echo \"WinSCP: this is end-of-file:$?\"";
            if (logged.EndsWith(suffix))
                logged = logged.Substring(0, logged.Length - suffix.Length);
            if (logged.StartsWith(prefix))
                logged = logged.Substring(prefix.Length);
            _logger.Log(LogLevel.Debug, "Executing command (WinSCP): {0}", logged);
        }
        else
        {
            _logger.Log(LogLevel.Debug, "Executing command: {0}", logged);
        }

        var args = new StringBuilder();
        int pos = 0;
        exitCode = 0;

        // Each pass handles one `;`-separated command. For `echo "a;b"; pwd`, the first pass gives
        // name "echo" with arguments `"a;b"`, because the `;` inside quotes is kept. The second
        // pass skips the space and gives name "pwd".
        while (pos < line.Length)
        {
            while (pos < line.Length && line[pos] == ' ')
                pos++;

            // The command name ends at the next space. A `;` is looked for only when no space
            // follows, and otherwise the name runs to the end of the line.
            int end = line.IndexOf(' ', pos);
            if (end < 0)
                end = line.IndexOf(';', pos);
            if (end < 0)
                end = line.Length;
            string name = line.Substring(pos, end - pos);

            bool inQuotes = false;
            args.Length = 0;
            pos = end + 1;
            while (pos < line.Length)
            {
                char ch = line[pos];
                pos++;
                bool stop = false;
                switch (ch)
                {
                    case '"':
                        // Quote characters are kept in `args`; they only switch whether `;`
                        // separates commands.
                        inQuotes = !inQuotes;
                        args.Append(ch);
                        break;
                    case ';':
                        stop = !inQuotes;
                        if (inQuotes)
                            args.Append(ch);
                        break;
                    default:
                        args.Append(ch);
                        break;
                }
                if (stop)
                    break;
            }

            int result = 0;
            var parsedArgs = new IExtensionFilter(args, _request.Environment, true);
            var rawArgs = new IExtensionFilter(args, _request.Environment, false);
            IRedirectTarget target = null;

            // The external handler gets first chance with `rawArgs`; the built-ins below use
            // `parsedArgs`.
            if (!_logger.TryRunCommand(_request, this, name, rawArgs, out result, out target))
            {
                string original = name;
                if (!_request.IsCommandAllowed(name))
                    name = null;

                switch (name)
                {
                    // An empty name, such as from a line of spaces or a doubled `;`, does nothing
                    // and yields 0.
                    case "":
                        break;
                    case "rcp":
                    case "scp":
                        target = new ScpSink(_request, parsedArgs);
                        break;
                    case "set":
                        ShowVariables(parsedArgs);
                        break;
                    case "echo":
                        Echo(parsedArgs);
                        break;
                    case "help":
                        WriteLine("Supported commands:");
                        WriteLine(" whoami  uname   hostname");
                        WriteLine(" echo    mv      rm");
                        WriteLine(" pwd     mkdir   rmdir");
                        WriteLine(" dir     cp      ls");
                        WriteLine(" groups  cd      set");
                        WriteLine(" exit    help");
                        break;
                    case "pwd":
                        WriteLine(_request.CurrentDirectory);
                        break;
                    case "whoami":
                        WriteLine(_request.Logger.Name2);
                        break;
                    case "groups":
                        WriteLine("users");
                        break;
                    case "exit":
                        // Returning false stops the interactive loop in `Execute`; any commands
                        // after `exit` on the same line are not run.
                        return false;
                    case "cd":
                        result = ChangeDirectory(parsedArgs);
                        break;
                    case "dir":
                    case "ls":
                    case "rm":
                    case "mv":
                    case "mkdir":
                    case "rmdir":
                    case "cp":
                    case "passwd":
                        // These commands, and scp/rcp, are not run in the switch; they produce a
                        // target that the `RunCommand` call below executes, and its return value
                        // becomes the exit code.
                        target = new CommandExecutor(_request, name, parsedArgs);
                        break;
                    case "uname":
                        WriteLine(_shellName);
                        break;
                    case "hostname":
                        WriteLine(_hostName);
                        break;
                    default:
                        WriteLine("-sh: Command '{0}' not supported.", original);
                        result = 127;
                        break;
                }
            }

            if (target != null)
                result = _request.RunCommand(target);

            exitCode = result;
            _request.Environment["?"] = result.ToString();
        }

        return true;
    }

    private void ShowVariables(IExtensionFilter args)
    {
        // Prints the variables only when `set` has no arguments; with arguments it prints nothing
        // and the result stays 0.
        if (args.Arguments.Count != 0)
            return;

        foreach (string key in _request.Environment.Keys)
            WriteLine("{0}={1}", key, _request.Environment[key]);
    }

    private void Echo(IExtensionFilter args)
    {
        // Writes the arguments separated by single spaces, then a newline; with no arguments only
        // the newline is written.
        for (int i = 0; i < args.Arguments.Count; i++)
        {
            if (i > 0)
                Write(" ");
            Write(args.Arguments[i]);
        }
        WriteLine("");
    }

    private int ChangeDirectory(IExtensionFilter args)
    {
        try
        {
            string path;
            // With no argument, `cd` goes to the path returned by `_logger.GetApplicationPath()`;
            // otherwise the argument is resolved against the current directory.
            if (args.Arguments.Count == 0)
                path = _logger.GetApplicationPath();
            else
                path = _pathResolver.Combine(_request.CurrentDirectory, args.Arguments[0]);

            ItemInfo item = _fileSystem.GetItemInfo(path);
            // A missing item and an item that is not a directory both give exit code 1 and leave
            // the current directory unchanged.
            if (item == null || item.Type != ItemType.Directory)
            {
                WriteLine("cd: No such directory.");
                return 1;
            }

            _request.CurrentDirectory = _pathResolver.Combine(path, "../" + item.Name);
        }
        catch (Exception ex)
        {
            WriteLine(ex.Message);
            return 127;
        }

        return 0;
    }
}

/*
 * Runs a line-oriented shell over a virtual connection: either one command given at construction,
 * or an interactive loop that prints a welcome, shows a prompt, reads lines and executes them. The
 * constructor reads captions from the logger to build the host name, system name, prompt template
 * and welcome text. Each command line is split into semicolon-separated commands. Each command is
 * first offered to the logger's shell command hook. Otherwise it is handled by a built-in case or
 * by a process run through the connection. The exit code of each command is stored in the "?"
 * environment variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Represents a virtual shell session on server side.
/// </summary>
internal class CommandShell : TerminalSessionBase
{
    /// <summary>
    /// Connection the shell runs on.
    /// </summary>
    private readonly AuthenticationRequest _virtualConnection;

    /// <summary>
    /// Command to execute instead of an interactive session.
    /// </summary>
    private readonly string _command;

    /// <summary>
    /// Settings, command handlers and logging.
    /// </summary>
    private readonly ILogger2 _logger;

    /// <summary>
    /// Virtual filesystem access.
    /// </summary>
    private readonly ISessionClient _client;

    /// <summary>
    /// Path operations of the virtual filesystem.
    /// </summary>
    private readonly PathFormat _pathFormat;

    /// <summary>
    /// Hostname for prompt display.
    /// </summary>
    private readonly string _hostName;

    /// <summary>
    /// System name shown by uname and in the welcome message.
    /// </summary>
    private readonly string _systemName;

    /// <summary>
    /// Shell prompt template.
    /// </summary>
    private readonly string _prompt;

    /// <summary>
    /// Welcome message displayed upon successful login.
    /// </summary>
    private readonly string _welcome;

    /// <summary>
    /// true if client is WinSCP (its command markers are stripped when logging).
    /// </summary>
    private bool _isWinScpClient;

    /// <summary>
    /// Initializes a new instance of the <see cref="CommandShell"/> class.
    /// </summary>
    public CommandShell(AuthenticationRequest virtualConnection, string command) : base(virtualConnection)
    {
        _virtualConnection = virtualConnection;
        _command = command;
        _logger = virtualConnection.Logger;
        _client = virtualConnection.Client;
        _pathFormat = _client.GetVolumeInfo();

        _hostName = _logger.GetCaption<string>(EnvironmentKeys.Welcome, "localhost");

        _systemName = _logger.GetCaption<string>(EnvironmentKeys.Goodbye, "Rebex Virtual Shell");
        // The named placeholders become positional format items, so ShowPrompt can fill them in as
        // user name, host name and current path, in that order.
        _prompt = _logger.GetCaption<string>(EnvironmentKeys.Prompt, "{USERNAME}@{HOSTNAME}:{CURRENTPATH}$ ")
            .Replace("{USERNAME}", "{0}")
            .Replace("{HOSTNAME}", "{1}")
            .Replace("{CURRENTPATH}", "{2}");
        string caption;
        if (virtualConnection.SupportsCommand("help"))
        {
            caption = "\nFor a list of supported commands, type 'help'.";
        }
        else
        {
            caption = "";
        }

        EnvironmentKeys caption2 = (virtualConnection.LocalWelcomeMessage ? EnvironmentKeys.ShellWelcome : EnvironmentKeys.WelcomeMessage);
        // The help hint is appended to the default text only when the connection reports "help" as
        // supported. Which caption key is used depends on LocalWelcomeMessage.
        _welcome = _logger.GetCaption<string>(caption2, StringFormatter.Format("Welcome to {0}!{1}", new object[] { _systemName, caption }));
        
        // An empty caption turns into null, and OnProcess then skips the welcome line entirely.
        if (_welcome == String.Empty)
            _welcome = null;

        virtualConnection.Environment.TryGetValue("SSH_CLIENT", out var text);
        if (text != null && text.StartsWith("WinSCP"))
            _isWinScpClient = true;
    }

    /// <summary>
    /// Performs the actual execution.
    /// </summary>
    protected override void OnProcess()
    {
        try
        {
            // "?" holds the last exit code and starts at 0. ExecuteCommandLine overwrites it after
            // every command.
            _virtualConnection.Environment["?"] = "0";
            _virtualConnection.Environment["0"] = "-sh";

            int exitCode;
            // A fixed command runs once, without a prompt or welcome, and its last exit code is
            // reported through SetState.
            if (_command != null)
            {
                ExecuteCommandLine(_command, out exitCode);
                SetState(exitCode);
                return;
            }

            // The hook gets a chance to replace the whole interactive shell, under the name "sh"
            // with no arguments. If it returns a process, that process is run. If it returns none,
            // only its exit code is reported.
            if (_logger.TryParseAndExecuteShellCommand(_virtualConnection, this, "sh", null, out exitCode, out IProcess execCmd))
            {
                if (execCmd != null)
                {
                    _virtualConnection.ExecuteCommand(execCmd);
                }
                else
                {
                    SetState(exitCode);
                }
                return;
            }

            if (_welcome != null)
                WriteLine(_welcome);
            
            StringBuilder builder = new StringBuilder();
            while (true)
            {
                ShowPrompt();
                builder.Length = 0;
                while (true)
                {
                    // A null line means the input has ended, and the session finishes without
                    // running any partial line.
                    string line = ReadLine();
                    if (line == null)
                    {
                        return;
                    }

                    // An empty line ends input, including inside a continuation. For example, "ls
                    // \" followed by an empty line runs "ls ".
                    if (line.Length == 0)
                    {
                        break;
                    }

                    builder.Append(line);
                    // A trailing backslash continues the command. The backslash is removed and a
                    // "> " prompt is shown. "echo a\" then "b" gives "echo ab".
                    if (builder[builder.Length - 1] != '\\')
                    {
                        break;
                    }

                    builder.Remove(builder.Length - 1, 1);
                    Write("> ");
                }

                if (builder.Length == 0)
                {
                    continue;
                }

                // A false result comes only from the "exit" command. It ends the loop and the
                // session.
                if (!ExecuteCommandLine(builder.ToString(), out exitCode))
                {
                    WriteLine("Disconnecting...");
                    return;
                }
            }
        }
        catch (FileSystemException2 ex)
        {
            // A filesystem error anywhere in the session is logged at debug level and ends
            // processing instead of propagating.
            _logger.TraceWriteLine(Rebex.LogLevel.Debug, "Filesystem access error: {0}", ex.Message);
        }
    }

    
    private void ShowPrompt()
    {
        // Without a terminal no prompt is written, but input is still read.
        if (Terminal == null)
        {
            return;
        }

        string a = _virtualConnection.CurrentPath;
        // Paths longer than 32 characters are shown as the first 14 characters, "...", then the
        // last 15. A 40-character path is displayed in exactly 32 characters.
        if (a.Length > 32)
        {
            a = a.Substring(0, 14) + "..." + a.Substring(a.Length - 15);
        }
        Write(_prompt, _logger.UserName, _hostName, a);
    }

    
    /// <summary>
    /// Returns false only for "exit". Otherwise it returns true, and cmd2 holds the exit code of
    /// the last command executed, or 0 if none ran.
    /// </summary>
    private bool ExecuteCommandLine(string cmd, out int cmd2)
    {
        string text = cmd;
        // The WinSCP begin and end echo wrappers are removed only from the logged text. Parsing
        // below still uses the unmodified cmd.
        if (_isWinScpClient)
        {
            string text2 = "echo \"WinSCP: this is begin-of-file\" ;";
            string b = " ; echo \"WinSCP: this is end-of-file:$?\"";
            if (text.EndsWith(b))
            {
                text = text.Substring(0, text.Length - b.Length);
            }

            if (text.StartsWith(text2))
            {
                text = text.Substring(text2.Length);
            }

            _logger.TraceWriteLine(Rebex.LogLevel.Debug, "Executing command (WinSCP): {0}", text);
        }
        else
        {
            _logger.TraceWriteLine(Rebex.LogLevel.Debug, "Executing command: {0}", text);
        }

        StringBuilder stringBuilder = new StringBuilder();
        int num = 0;
        cmd2 = 0;
        // Each pass handles one command. For "cd /tmp; ls", the first pass yields the name "cd"
        // with the arguments "/tmp", and the second pass yields "ls" with none.
        while (num < cmd.Length)
        {
            while (num < cmd.Length && cmd[num] == ' ')
            {
                num++;
            }

            // The command name ends at the next space. A semicolon is looked for only when no
            // space remains in the rest of the line.
            int num2 = cmd.IndexOf(' ', num);
            if (num2 < 0)
            {
                num2 = cmd.IndexOf(';', num);
            }

            if (num2 < 0)
            {
                num2 = cmd.Length;
            }

            string text3 = cmd.Substring(num, num2 - num);
            bool flag3 = false;
            stringBuilder.Length = 0;
            // Skips the delimiter found above, so arguments start right after the name.
            num = num2 + 1;
            while (num < cmd.Length)
            {
                char c = cmd[num];
                num++;
                bool flag2 = false;
                switch (c)
                {
                    // Double quotes toggle quoting and are kept in the argument text for the
                    // parser. An unquoted ';' stops collecting and moves on to the next command.
                    case '"':
                        flag3 = !flag3;
                        stringBuilder.Append(c);
                        break;

                    case ';':
                        flag2 = !flag3;
                        break;

                    default:
                        stringBuilder.Append(c);
                        break;
                }

                if (flag2)
                {
                    break;
                }
            }

            // Both parsers read the same argument text. The one built with false is handed to the
            // logger hook, and the one built with true is used by the built-in commands.
            CommandLineParser proc = new CommandLineParser(stringBuilder, _virtualConnection.Environment, true);
            CommandLineParser rawProc = new CommandLineParser(stringBuilder, _virtualConnection.Environment, false);
            IProcess execCmd = null;
            int lnp2;
            if (!_logger.TryParseAndExecuteShellCommand(_virtualConnection, this, text3, rawProc, out lnp2, out execCmd))
            {
                string command = text3;
                // Names the connection does not support become null and fall through to the
                // default branch. The message still quotes the original name, kept in command.
                if (!_virtualConnection.SupportsCommand(text3))
                {
                    text3 = null;
                }

                switch (text3)
                {
                    case "":
                        break;

                    case "rcp":
                    case "scp":
                        // Commands that need a process only create it here. It runs after the
                        // switch, and its return value becomes the exit code.
                        execCmd = new CopyCommand(_virtualConnection, proc);
                        break;

                    case "set":
                        SetEnvironmentVariables(proc);
                        break;

                    case "echo":
                        Echo(proc);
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
                        WriteLine(_virtualConnection.CurrentPath);
                        break;

                    case "whoami":
                        WriteLine(_virtualConnection.Logger.UserName);
                        break;

                    case "groups":
                        WriteLine("users");
                        break;

                    // Returning here skips updating "?" and cmd2, and the rest of the line is not
                    // executed.
                    case "exit":
                        return false;

                    case "cd":
                        lnp2 = ChangeDirectory(proc);
                        break;

                    case "dir":
                    case "ls":
                    case "rm":
                    case "mv":
                    case "mkdir":
                    case "rmdir":
                    case "cp":
                    case "passwd":
                        execCmd = new FileCommand(_virtualConnection, text3, proc);
                        break;

                    case "uname":
                        WriteLine(_systemName);
                        break;

                    case "hostname":
                        WriteLine(_hostName);
                        break;

                    case "su":
                    case "chmod":
                    case "chgrp":
                    case "chown":
                    case "unset":
                    case "ln":
                    case "alias":
                    case "unalias":
                    default:
                        WriteLine("-sh: Command '{0}' not supported.", command);
                        // 127 is the exit code reported for any command that is not handled.
                        lnp2 = 127;
                        break;
                }
            }

            // Applies both to processes returned by the hook and to those created in the switch
            // above.
            if (execCmd != null)
            {
                lnp2 = _virtualConnection.ExecuteCommand(execCmd);
            }

            cmd2 = lnp2;
            // "?" is updated after every command, so a later command on the same line sees the
            // previous command's code.
            _virtualConnection.Environment["?"] = lnp2.ToString();
        }

        return true;
    }

    private void SetEnvironmentVariables(CommandLineParser uwb)
    {
        // With any argument, "set" does nothing and reports success. Only a bare "set" lists all
        // variables as name=value lines.
        if (uwb.Arguments.Count != 0)
        {
            return;
        }

        foreach (string c in _virtualConnection.Environment.Keys)
        {
            WriteLine("{0}={1}", c, _virtualConnection.Environment[c]);
        }
    }

    /// <summary>
    /// Writes the arguments separated by single spaces, followed by a newline. With no arguments,
    /// it prints just an empty line.
    /// </summary>
    private void Echo(CommandLineParser uwc)
    {
        string text = default;
        for (int i = 0; i < uwc.Arguments.Count; i++)
        {
            if (i > 0)
            {
                Write(" ");
            }

            text = uwc.Arguments[i];
            Write(text);
        }

        WriteLine("");
    }

    /// <summary>
    /// Returns 0 on success, 1 when the target is missing or is not a directory, and 127 when any
    /// exception occurs, after writing that exception's message.
    /// </summary>
    private int ChangeDirectory(CommandLineParser uwd)
    {
        try
        {
            string result;
            if (uwd.Arguments.Count == 0)
            {
                // A bare "cd" goes to the home directory reported by the logger. Otherwise the
                // first argument is resolved against the current path, and any further arguments
                // are ignored.
                result = _logger.GetHomeDirectory();
            }
            else
            {
                result = _pathFormat.Combine(_virtualConnection.CurrentPath, uwd.Arguments[0]);
            }

            FileEntry2 item = _client.GetItemInfo(result);
            if (item == null || item.Type != Rebex.IO.ItemType.Directory)
            {
                WriteLine("cd: No such directory.");
                return 1;
            }

            _virtualConnection.CurrentPath = _pathFormat.Combine(result, "../" + item.Name);
        }
        catch (Exception ex)
        {
            WriteLine(ex.Message);
            return 127;
        }

        return 0;
    }
}

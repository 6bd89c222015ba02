/*
 * Runs the server side of an SCP session over the session's input and output streams, in one of
 * two modes chosen by the command-line options. With -t it receives T, D, E and C records and
 * writes files and directories under the resolved target; with -f it walks the resolved source and
 * writes the same records back. Execute parses the options and resolves the path, then hands off
 * to ReceiveFiles (which loops ProcessCommand) or to SendFiles (which recurses through SendItem
 * and SendFile). The methods share mutable state: currentPath, depth, the pending timestamps and
 * one 8192-byte buffer. Every sent record waits for a zero acknowledgement byte before the next
 * step.
 */
using System;
using System.IO;
using Rebex.IO;

internal class ScpSink : CommandBase
{
    private readonly IFileSystem fileSystem;

    /// <summary>
    /// Path settings from the file system, used to combine paths and to get the separator and
    /// invalid characters.
    /// </summary>
    private readonly IItemEnumerator2 paths;

    private readonly char[] separatorChars;

    /// <summary>
    /// Holds the platform's invalid path characters minus both separators, so a whole relative path
    /// in the argument can pass the check in Execute, while IsValidName tests separators on their
    /// own.
    /// </summary>
    private readonly char[] invalidChars;

    private readonly char[] wildcardChars;

    /// <summary>
    /// Starts as the session's current directory. In sink mode it tracks the directory that
    /// incoming records apply to, and D and E move it down and up.
    /// </summary>
    private string currentPath;

    /// <summary>
    /// File-name mask split off a source argument that holds a wildcard; null when there is none.
    /// </summary>
    private string pattern;

    private readonly byte[] buffer;

    /// <summary>
    /// Count of directory levels opened by D records. When it is zero, an E record ends the receive
    /// loop and a C record may be renamed to targetName.
    /// </summary>
    private int depth;

    private readonly IExtensionFilter commandLine;

    private bool preserveTimes;

    private bool targetIsDirectory;

    private bool recursive;

    /// <summary>
    /// Set by a T record and cleared once the times are applied to the next received file, so they
    /// affect one file only.
    /// </summary>
    private bool hasTimes;

    private DateTime modifiedTime;

    private DateTime accessedTime;

    /// <summary>
    /// True when the SSH_CLIENT environment value starts with "WinSCP"; it turns on a one-hour
    /// daylight-saving adjustment of timestamps in both directions.
    /// </summary>
    private bool isWinScp;

    /// <summary>
    /// Name that replaces the first top-level received file when the argument names a file path
    /// rather than an existing directory; stays null under -d.
    /// </summary>
    private string targetName;

    public ScpSink(IAuthRequest session, IExtensionFilter options)
        : base(session)
    {
        fileSystem = session.FileSystem;
        paths = fileSystem.GetPathSettings();
        currentPath = session.CurrentDirectory;
        buffer = new byte[8192];
        commandLine = options;
        // TryGetValue leaves value null when the variable is absent, and the null check below
        // covers that case.
        session.Environment.TryGetValue("SSH_CLIENT", out string value);
        if (value != null && value.StartsWith("WinSCP"))
        {
            isWinScp = true;
        }
        separatorChars = new char[2] { paths.DirectorySeparator, paths.AltDirectorySeparator };
        wildcardChars = new char[2] { '?', '*' };
        invalidChars = Array.FindAll(paths.GetInvalidChars(), c => Array.IndexOf(separatorChars, c) < 0);
    }

    protected override void Execute()
    {
        try
        {
            // -t means this side is the sink (it receives) and -f means it is the source (it
            // sends). -p, -d and -r only set flags that later steps read.
            bool isSink = commandLine.GetOptionValue("t") != null;
            bool isSource = commandLine.GetOptionValue("f") != null;
            preserveTimes = commandLine.GetOptionValue("p") != null;
            targetIsDirectory = commandLine.GetOptionValue("d") != null;
            recursive = commandLine.GetOptionValue("r") != null;
            // Exactly one of -t and -f must be present: both, or neither, ends with exit code 1
            // and a fatal (2) response.
            if (isSink == isSource)
            {
                SetExitCode(1);
                if (isSink)
                {
                    SendResponse(2, null, "Cannot act both as the source and the sink.");
                }
                else
                {
                    SendResponse(2, null, "Client mode is not currently supported.");
                }
            }
            else if (commandLine.Arguments.Count > 1)
            {
                SetExitCode(1);
                SendResponse(2, null, "More than one target or source specified.");
            }
            else if (commandLine.Arguments.Count == 0)
            {
                SetExitCode(1);
                SendResponse(2, null, "No target or source specified.");
            }
            else
            {
                string text = commandLine.Arguments[0];
                // The argument may hold separators, but any other character the file system
                // rejects fails the whole request before it touches the file system.
                if (text.IndexOfAny(invalidChars) >= 0)
                {
                    SetExitCode(1);
                    SendResponse(2, null, "Invalid path.");
                    return;
                }
                currentPath = paths.Combine(currentPath, text);
                if (isSink)
                {
                    // A bare name with no '/' names the target directory only if it already exists
                    // as one. Otherwise, its parent becomes the target. For example, "scp a.txt
                    // host:foo" stores the file as "foo" in the current directory when "foo" is not
                    // a directory.
                    if (text.IndexOf('/') < 0)
                    {
                        ItemInfo item = fileSystem.GetItemInfo(currentPath);
                        if (item == null || item.Type != ItemType.Directory)
                        {
                            currentPath = paths.Combine(currentPath, "..");
                            targetName = targetIsDirectory ? null : text;
                        }
                    }
                    // After resolution the target must be a directory. A missing one is created,
                    // and an existing file is refused.
                    ItemInfo target = fileSystem.GetItemInfo(currentPath);
                    if ((object)target == null)
                    {
                        try
                        {
                            fileSystem.CreateDirectory(currentPath);
                        }
                        catch (FileSystemException2 ex3)
                        {
                            SetExitCode(1);
                            SendResponse(2, currentPath, ex3.Message);
                            return;
                        }
                    }
                    else if (target.Type != ItemType.Directory)
                    {
                        SetExitCode(1);
                        SendResponse(2, null, "Target is a file.");
                        return;
                    }
                    ReceiveFiles();
                }
                else
                {
                    // A trailing "/." is kept on currentPath, because SendItem checks for it when
                    // it names the directory record it writes.
                    if (text.EndsWith("/.") || text.EndsWith("/./"))
                    {
                        currentPath += "/.";
                    }
                    int num = currentPath.LastIndexOfAny(wildcardChars);
                    if (num >= 0)
                    {
                        num = currentPath.LastIndexOf('/');
                        pattern = currentPath.Substring(num + 1);
                        currentPath = currentPath.Substring(0, num);
                        targetIsDirectory = true;
                    }
                    else
                    {
                        pattern = null;
                    }
                    SendFiles();
                }
            }
        }
        catch (Exception ex4)
        {
            // Any unexpected exception is reported and answered with a generic fatal message, so
            // the client still gets a response.
            ReportError(ex4);
            SetExitCode(1);
            SendResponse(2, null, "Internal server error.");
        }
    }

    private void ReceiveFiles()
    {
        // The opening zero byte tells the client it may start sending records.
        SendResponse(0, null, null);
        while (true)
        {
            // A null line ends the loop, as does any record for which ProcessCommand returns
            // false.
            string text3 = ReadLine();
            if (text3 == null)
            {
                break;
            }
            if (!ProcessCommand(text3))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Splits a D or C record of the form "Xmmmm length name". For "C0644 12 a.txt" the first space
    /// is at index 5 and the next at 8, giving {"0644", "12", "a.txt"}. A record shorter than six
    /// characters, or with no space at index 5, or with an empty length field, gets a fatal
    /// response and null.
    /// </summary>
    private string[] ParseCommand(string line)
    {
        if (line.Length < 6)
        {
            SendResponse(2, null, "Invalid command.");
            return null;
        }
        if (line[5] != ' ')
        {
            SendResponse(2, null, "Invalid command.");
            return null;
        }
        int num = line.IndexOf(' ', 6);
        if (num <= 6)
        {
            SendResponse(2, null, "Invalid length.");
            return null;
        }
        return new string[3]
        {
            line.Substring(1, 4),
            line.Substring(6, num - 6),
            line.Substring(num + 1)
        };
    }

    /// <summary>
    /// Handles one record. It returns false to end the receive loop, and true after success or
    /// after a warning (code 1) that lets the client go on. File-system errors become warnings that
    /// name the path being worked on, and text starts as currentPath so that a failure has a path
    /// to report.
    /// </summary>
    private bool ProcessCommand(string line)
    {
        if (line.Length == 0)
        {
            SendResponse(2, null, "Invalid line received.");
            return false;
        }
        string[] array;
        string text = currentPath;
        try
        {
            switch (line[0])
            {
                case 'T':
                    {
                        // A T record carries four space-separated fields. Only the first
                        // (modification seconds) and third (access seconds) are used.
                        array = line.Substring(1).Split(' ');
                        if (array.Length != 4)
                        {
                            SendResponse(2, null, "Invalid number of arguments.");
                            return false;
                        }
                        if (!DateTimeUnixConverter.TryParseUnixSeconds(array[0], out modifiedTime) || !DateTimeUnixConverter.TryParseUnixSeconds(array[2], out accessedTime))
                        {
                            SendResponse(2, null, "Invalid time.");
                            return false;
                        }
                        if (isWinScp)
                        {
                            // For WinSCP clients, each time that falls in local daylight saving
                            // time is moved forward an hour, which mirrors the hour SendFile takes
                            // off.
                            DateTime dateTime = modifiedTime.ToLocalTime();
                            if (dateTime.IsDaylightSavingTime())
                            {
                                modifiedTime = modifiedTime.AddHours(1.0);
                            }
                            dateTime = accessedTime.ToLocalTime();
                            if (dateTime.IsDaylightSavingTime())
                            {
                                accessedTime = accessedTime.AddHours(1.0);
                            }
                        }
                        hasTimes = true;
                        SendResponse(0, null, null);
                        return true;
                    }
                case 'D':
                    {
                        array = ParseCommand(line);
                        if (array == null)
                        {
                            return false;
                        }
                        string text2 = array[2];
                        // "." is accepted here, which makes the Combine below resolve to the
                        // current directory. ".." and names with separators are refused, so a D
                        // record can't leave currentPath.
                        if (!IsValidName(text2, allowDots: true))
                        {
                            SendResponse(1, text2, "Invalid directory name.");
                            return true;
                        }
                        text = paths.Combine(currentPath, text2);
                        // An existing directory is reused. An existing file with the same name is
                        // refused with a warning, and depth and path stay unchanged.
                        ItemInfo item = fileSystem.GetItemInfo(text);
                        if (item == null)
                        {
                            fileSystem.CreateDirectory(text);
                        }
                        else if (item.Type != ItemType.Directory)
                        {
                            SendResponse(1, text, "A file with an identical name already exists.");
                            return true;
                        }
                        currentPath = text;
                        depth++;
                        SendResponse(0, null, null);
                        return true;
                    }
                case 'E':
                    // The acknowledgement goes out before the depth check, so the closing E of the
                    // top level is answered as well.
                    SendResponse(0, null, null);
                    if (depth == 0)
                    {
                        return false;
                    }
                    if (depth > 0)
                    {
                        currentPath = paths.Combine(currentPath, "..");
                    }
                    depth--;
                    return true;
                case 'C':
                    {
                        array = ParseCommand(line);
                        if (array == null)
                        {
                            return false;
                        }
                        // The length must parse as a non-negative long; otherwise the session ends
                        // with a fatal response.
                        if (!long.TryParse(array[1], out long num) || num < 0)
                        {
                            SendResponse(2, null, "Invalid file length.");
                            return false;
                        }
                        // The top-level file takes targetName when one was resolved in Execute, so
                        // "scp a.txt host:foo" writes foo. Files inside received directories keep
                        // their sent names.
                        string text2 = (depth == 0 && targetName != null) ? targetName : array[2];
                        if (!IsValidName(text2, allowDots: false))
                        {
                            SendResponse(1, text2, "Invalid file name.");
                            return true;
                        }
                        text = paths.Combine(currentPath, text2);
                        ItemInfo existing = fileSystem.GetItemInfo(text);
                        if (existing != null && existing.Type != ItemType.File)
                        {
                            SendResponse(1, text, "Cannot create a file because a directory with an identical name already exists.");
                            return true;
                        }
                        // The result of ReceiveFile decides whether the loop continues.
                        return ReceiveFile(text, num);
                    }
                default:
                    SendResponse(1, null, "Unsupported SCP command.");
                    return true;
            }
        }
        catch (FileSystemException2 ex)
        {
            SendResponse(1, text, ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Creates the file, acknowledges, then copies exactly length bytes from the input in chunks of
    /// at most 8192 bytes. For example, 10000 bytes are read as 8192 and then 1808. It returns
    /// false if the stream ends early, or if the trailing byte after the data is not zero.
    /// </summary>
    private bool ReceiveFile(string path, long length)
    {
        FileHandle handle = fileSystem.OpenFile(path, FileOpenMode.Create, FileAccessOptions.Write);
        try
        {
            SendResponse(0, null, null);
            while (length > 0)
            {
                int num = (int)Math.Min(length, buffer.Length);
                int num2 = InputStream.Read(buffer, 0, num);
                if (num2 == 0)
                {
                    // Returning here leaves handle set, so the finally block closes it with false.
                    return false;
                }
                handle.Write(buffer, 0, num2);
                length -= num2;
            }
            // The handle is closed with true and cleared before the timestamps are set, so the
            // finally block does not close it again.
            handle.Close(true);
            handle = null;
            if (hasTimes)
            {
                fileSystem.SetItemInfo(path, new ItemInfo(null, null, null, null, null, modifiedTime, accessedTime));
                hasTimes = false;
            }
            if (InputStream.ReadByte() != 0)
            {
                SendResponse(2, null, "Zero byte expected.");
                return false;
            }
            SendResponse(0, null, null);
            return true;
        }
        catch (FileSystemException2 ex)
        {
            SendResponse(2, path, ex.Message);
            return false;
        }
        finally
        {
            // Runs only when the copy did not finish, or when Close(true) threw.
            handle?.Close(false);
        }
    }

    /// <summary>
    /// Waits for the client's opening zero byte, then checks the source. When -d is set but the
    /// source is not a directory, it falls back to sending one file without recursion; a directory
    /// without -r, -d or a wildcard is refused. An ScpException, raised when the client answers
    /// with a non-zero byte, ends the whole send.
    /// </summary>
    private void SendFiles()
    {
        try
        {
            ReadResponse();
            ItemInfo item;
            try
            {
                item = fileSystem.GetItemInfo(currentPath);
            }
            catch (FileSystemException2 ex)
            {
                SendResponse(2, currentPath, ex.Message);
                return;
            }
            if (item == null)
            {
                SendResponse(2, currentPath, "No such file or directory.");
                return;
            }
            if (targetIsDirectory)
            {
                if (item.Type != ItemType.Directory)
                {
                    targetIsDirectory = false;
                    recursive = false;
                }
            }
            else if (item.Type != ItemType.File && !recursive)
            {
                SendResponse(2, currentPath, "Not a regular file.");
                return;
            }
            SendItem(item, currentPath, pattern, pattern != null);
        }
        catch (ScpException ex2)
        {
            ReportError(ex2);
        }
    }

    /// <summary>
    /// Sends one item and returns false to stop the walk. Empty names, "." and ".." are skipped,
    /// files go to SendFile, and any other non-directory type is skipped. contentsOnly sends a
    /// directory's matching entries without wrapping them in D and E records.
    /// </summary>
    private bool SendItem(ItemInfo item, string path, string mask, bool contentsOnly)
    {
        try
        {
            if (item.Name.Length == 0)
            {
                return true;
            }
            if (item.Name[0] == '.')
            {
                if (item.Name.Length == 1)
                {
                    return true;
                }
                if (item.Name == "..")
                {
                    return true;
                }
            }
            ItemType type = item.Type;
            if (type == ItemType.File)
            {
                return SendFile(item, path);
            }
            if (type != ItemType.Directory)
            {
                return true;
            }
            if (!contentsOnly)
            {
                // A path ending in "/." is announced as "." rather than by the item's own name.
                // Directories are always announced with mode 0700 and length 0.
                string format = (path.EndsWith("/.") ? "." : item.Name);
                depth++;
                this.WriteLine("D0700 0 {0}", format);
                ReadResponse();
            }
            if (mask == null)
            {
                mask = "*";
            }
            // Without -r, a directory is announced with D and then immediately closed with E, and
            // none of its entries are sent. The exception is wildcard or contents-only sends,
            // where no D/E is written at all and the matching entries are still sent.
            if (recursive || contentsOnly)
            {
                // Only the top call gets the user's mask; each child is sent with a null mask,
                // which becomes "*", so whole subtrees follow.
                EntryEnumerator entries = fileSystem.EnumerateItems(path, mask);
                try
                {
                    while (true)
                    {
                        ItemInfo child = entries.NextItem();
                        if (child == null)
                        {
                            break;
                        }
                        // Entries flagged System or ReparsePoint are skipped. A false result from
                        // a child stops the walk at once.
                        if ((child.Flags & (ItemFlags.System | ItemFlags.ReparsePoint)) == 0 && !SendItem(child, paths.Combine(path, child.Name), null, contentsOnly: false))
                        {
                            return false;
                        }
                    }
                }
                finally
                {
                    entries.Close(true);
                }
            }
            if (!contentsOnly)
            {
                this.WriteLine("E");
                ReadResponse();
                depth--;
            }
            return true;
        }
        catch (FileSystemException2 ex)
        {
            SendResponse(2, path, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sends an optional T record (with -p) and then a C record with the item's recorded length and
    /// mode 0700, followed by the file data and a zero byte. If the file reads short, the rest of
    /// the announced length is padded with zero bytes, so the receiver still gets exactly the
    /// number of bytes promised.
    /// </summary>
    private bool SendFile(ItemInfo item, string path)
    {
        int num = default;
        try
        {
            if (preserveTimes)
            {
                modifiedTime = item.LastWriteTime;
                accessedTime = item.LastAccessTime;
                if (isWinScp)
                {
                    // For WinSCP clients, times that fall in local daylight saving time are sent
                    // an hour earlier, which is the reverse of the adjustment made on receipt.
                    if (modifiedTime.ToLocalTime().IsDaylightSavingTime())
                    {
                        modifiedTime = modifiedTime.AddHours(-1.0);
                    }
                    if (accessedTime.ToLocalTime().IsDaylightSavingTime())
                    {
                        accessedTime = accessedTime.AddHours(-1.0);
                    }
                }
                this.WriteLine("T{0} 0 {1} 0", DateTimeUnixConverter.ToUnixSeconds(modifiedTime), DateTimeUnixConverter.ToUnixSeconds(accessedTime));
                ReadResponse();
            }
            long num2 = item.Length;
            FileHandle handle = fileSystem.OpenFile(path, FileOpenMode.Open, FileAccessOptions.Read);
            bool flag = false;
            try
            {
                this.WriteLine("C0700 {0} {1}", num2, item.Name);
                ReadResponse();
                while (num2 > 0)
                {
                    ThrowIfShutdown();
                    num = (int)Math.Min(num2, buffer.Length);
                    num = handle.Read(buffer, 0, num);
                    if (num == 0)
                    {
                        break;
                    }
                    OutputStream.Write(buffer, 0, num);
                    num2 -= num;
                }
                // Set only when the copy loop finishes without an exception, so the handle is
                // closed with true only in that case.
                flag = true;
            }
            finally
            {
                handle.Close(flag);
            }
            // The buffer is zeroed so the padding below sends zeros and not leftover file data.
            Array.Clear(buffer, 0, buffer.Length);
            while (num2 > 0)
            {
                ThrowIfShutdown();
                num = (int)Math.Min(num2, buffer.Length);
                OutputStream.Write(buffer, 0, num);
                num2 -= num;
            }
            OutputStream.WriteByte(0);
            ReadResponse();
            return true;
        }
        catch (FileSystemException2 ex)
        {
            SendResponse(2, path, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads one acknowledgement byte. Any non-zero value is followed by a message line, and both
    /// go into a thrown ScpException.
    /// </summary>
    private void ReadResponse()
    {
        int num = InputStream.ReadByte();
        if (num != 0)
        {
            string text = ReadLine();
            throw new ScpException(StringFormatter.Format("Error {0} reported by the SCP sink ({1}).", num, text));
        }
    }

    /// <summary>
    /// Writes one status byte: 0 for success, 1 for a warning the peer may continue past, 2 for a
    /// fatal error. Non-zero codes add a line such as "scp: path: message", where the trailing
    /// periods are trimmed, so "Invalid path." goes out as "scp: Invalid path".
    /// </summary>
    private void SendResponse(byte code, string path, string message)
    {
        OutputStream.WriteByte(code);
        if (code != 0)
        {
            if (message == null)
            {
                message = "Internal error";
            }
            else
            {
                message = message.TrimEnd('.');
            }
            if (path != null)
            {
                this.WriteLine("scp: {0}: {1}", path, message);
            }
            else
            {
                this.WriteLine("scp: {0}", message);
            }
        }
    }

    /// <summary>
    /// Checks a single name sent by the client. Null, empty, ".." and any name with an invalid or
    /// separator character are refused; "." passes only when allowDots is true, which is the case
    /// for directories.
    /// </summary>
    private bool IsValidName(string name, bool allowDots)
    {
        if (name == null)
        {
            return false;
        }
        if (name.Length == 0)
        {
            return false;
        }
        if (name == ".")
        {
            if (allowDots)
            {
                return true;
            }
            return false;
        }
        if (name == "..")
        {
            return false;
        }
        if (name.IndexOfAny(invalidChars) >= 0)
        {
            return false;
        }
        if (name.IndexOfAny(separatorChars) >= 0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Raised by ReadResponse when the client rejects a record, and caught in SendFiles to end the
    /// transfer.
    /// </summary>
    private class ScpException : Exception
    {
        public ScpException(string message)
            : base(message)
        {
        }
    }
}

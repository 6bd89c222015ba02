/*
 * Runs the server end of an SCP transfer over an SSH session. It acts either as a sink (-t), which
 * reads T, D, C and E control records and writes files through the session client, or as a source
 * (-f), which walks files and directories and streams them out. OnProcess checks the options and
 * the single path argument, resolves the path against the session's current directory, then hands
 * off to ReceiveFiles or SendFiles. Both directions share currentPath, depth, the pending
 * timestamps and one 8192-byte buffer. Every reply goes out through SendStatus as a status byte,
 * and every record the source sends waits on ReadAcknowledgement.
 */
using System.Linq;

internal class CopyCommand : TerminalSessionBase
{
    private readonly ISessionClient client;
    private readonly PathFormat pathFormat;
    private readonly char[] separators;
    private readonly char[] invalidPathChars;
    private readonly char[] wildcards;
    /// <summary>
    /// Starts as the session's current directory and becomes the resolved target. While receiving,
    /// it follows the directory being written into as D and E records nest.
    /// </summary>
    private string currentPath;
    /// <summary>
    /// Wildcard pattern split off the last segment of a source path; null when the path has no
    /// wildcard.
    /// </summary>
    private string mask;
    /// <summary>
    /// Shared by both directions. SendFile zeroes it afterwards so it can be written out as
    /// padding.
    /// </summary>
    private readonly byte[] buffer;
    /// <summary>
    /// Number of D records entered and not yet closed by E. An E at depth 0 ends the receive loop.
    /// </summary>
    private int depth;
    private readonly CommandLineParser commandLine;
    private bool preserveTimes;
    private bool directoryMode;
    private bool recursive;
    /// <summary>
    /// Set by an accepted T record and cleared once the next received file has had those times
    /// applied.
    /// </summary>
    private bool hasTimes;
    private System.DateTime modifiedTime;
    private System.DateTime accessedTime;
    private bool isWinScp;
    /// <summary>
    /// When set, the top-level incoming file is stored under this name instead of the name in its C
    /// record.
    /// </summary>
    private string targetName;

    /// <summary>
    /// Accepts only a single path segment. It rejects null, empty, "..", and any name holding an
    /// invalid character or either separator. "." passes only when allowDot is true, so D records
    /// may name the current directory but C records may not.
    /// </summary>
    private bool
    IsValidName(string name,
                bool   allowDot)
    {
        if(name == null || name.Length == 0)
        {
            return false;
        }
        if(name == ".")
            return allowDot;
        if(name == "..")
            return false;
        if(name.IndexOfAny(invalidPathChars) >= 0)
            return false;
        if(name.IndexOfAny(separators) >= 0)
            return false;
        return true;
    }

    public CopyCommand(AuthenticationRequest request,
                       CommandLineParser     parser)
        : base(request)
    {
        client = request.Client;
        pathFormat = client.GetVolumeInfo();
        currentPath = request.CurrentDirectory;
        buffer = new byte[8192];
        commandLine = parser;
        // An SSH_CLIENT value starting with "WinSCP" turns on the one-hour daylight-saving shift
        // applied to timestamps in both directions.
        if(request.Environment.TryGetValue("SSH_CLIENT", out var clientName))
        {
            if(clientName != null && clientName.StartsWith("WinSCP"))
            {
                isWinScp = true;
            }
        }

        // Both the primary and the alternate separator count when IsValidName checks a name.
        separators = new[]{ pathFormat.DirectorySeparator, pathFormat.AltDirectorySeparator };
        wildcards = new[]{ '?', '*' };
        invalidPathChars = pathFormat.GetInvalidPathChars();
    }

    /// <summary>
    /// Options t and f choose sink or source; p, d and r turn on timestamp preservation, directory
    /// mode and recursion. Any failure before the transfer starts calls SetState(1) and sends a
    /// fatal status 2.
    /// </summary>
    protected override void
    OnProcess()
    {
        try
        {
            var sink = commandLine.GetOptionValue("t") != null;
            var source = commandLine.GetOptionValue("f") != null;
            preserveTimes = (commandLine.GetOptionValue("p") != null);
            directoryMode = (commandLine.GetOptionValue("d") != null);
            recursive = (commandLine.GetOptionValue("r") != null);

            // Giving neither -t nor -f, or both, is rejected because exactly one direction must be
            // chosen.
            if(sink == source)
            {
                SetState(1);
                if(!sink)
                {
                    SendStatus(2, null, "Client mode is not currently supported.");
                }
                else
                {
                    SendStatus(2, null, "Cannot act both as the source and the sink.");
                }
                return;
            }

            // filename
            if(commandLine.Arguments.Count > 1)
            {
                SetState(1);
                SendStatus(2, null, "More than one target or source specified.");
                return;
            }

            if(commandLine.Arguments.Count == 0)
            {
                SetState(1);
                SendStatus(2, null, "No target or source specified.");
                return;
            }

            var target = commandLine.Arguments[0];
            if(target.IndexOfAny(invalidPathChars) >= 0)
            {
                SetState(1);
                SendStatus(2, null, "Invalid path.");
                return;
            }

            // From here on currentPath holds the target resolved against the session directory.
            currentPath = pathFormat.Combine(currentPath, target);
            if(sink)
            {
                // A bare name that is not an existing directory means the client is copying one
                // file onto that name. The path steps back to the parent, and the argument is kept
                // as the file name unless -d was given. For example, "-t report.txt" writes the
                // incoming file into the current directory as report.txt, whatever name its C
                // record carries.
                if(target.IndexOf('/') < 0)
                {
                    var existing = client.GetItemInfo(currentPath);
                    if(existing == null || existing.ItemType != Rebex.IO.ItemType.Directory)
                    {
                        currentPath = pathFormat.Combine(currentPath, "..");
                        targetName = directoryMode ? null : target;
                    }
                }
                // The receiving directory is created if it is missing; if a file already sits at
                // that path, the transfer is refused.
                var targetInfo = client.GetItemInfo(currentPath);
                if(targetInfo == null)
                {
                    try
                    {
                        client.CreateDirectory(currentPath);
                    }
                    catch(FileSystemException2 ex)
                    {
                        SetState(1);
                        SendStatus(2, currentPath, ex.Message);
                        return;
                    }
                }
                else if(targetInfo.ItemType != Rebex.IO.ItemType.Directory)
                {
                    SetState(1);
                    SendStatus(2, null, "Target is a file.");
                    return;
                }
                ReceiveFiles();
                return;
            }

            // The trailing "/." is put back after combining so that SendEntry sees a path ending
            // in "/." and names the top directory "." in its D record.
            if(target.EndsWith("/.") || target.EndsWith("/./"))
            {
                currentPath += "/.";
            }
            var index = currentPath.LastIndexOfAny(wildcards);
            if(index >= 0)
            {
                index = currentPath.LastIndexOf('/');
                mask = currentPath.Substring(index + 1);
                currentPath = currentPath.Substring(0, index);
                directoryMode = true;
            }
            else
            {
                mask = null;
            }

            SendFiles();
        }
        catch(System.Exception ex)
        {
            ReportError(ex);
            SetState(1);
            SendStatus(2, null, "Internal server error.");
        }
    }

    /// <summary>
    /// The initial zero byte tells the source it may start. Control lines are then handled one at a
    /// time until input ends (ReadLine returns null) or ProcessLine asks to stop.
    /// </summary>
    private void
    ReceiveFiles()
    {
        SendStatus(0, null, null);

        for(;;)
        {
            var line = ReadLine();
            if(line == null)
            {
                return;
            }
            if(!ProcessLine(line))
            {
                break;
            }
        }
    }

    /// <summary>
    /// Splits a D or C record into mode, length and name. For example, "C0644 1200 a.txt" gives
    /// ["0644", "1200", "a.txt"]. The mode must be exactly four characters with a space at index 5,
    /// and the length field must not be empty; otherwise a fatal status is sent and null returned.
    /// </summary>
    private string[]
    ParseCommand(string line)
    {
        if(line.Length < 6)
        {
            SendStatus(2, null, "Invalid command.");
            return null;
        }
        if(line[5] != ' ')
        {
            SendStatus(2, null, "Invalid command.");
            return null;
        }

        var separator = line.IndexOf(' ', 6);
        if(separator <= 6)
        {
            SendStatus(2, null, "Invalid length.");
            return null;
        }

        return new[]{ line.Substring(1, 4), line.Substring(6, separator - 6), line.Substring(separator + 1) };
    }

    /// <summary>
    /// Returns true to keep reading and false to end the receive loop. Problems reported with
    /// status 1 return true so the rest of the transfer continues; status 2 errors and the final E
    /// return false. path follows the item being handled so the catch block can name it.
    /// </summary>
    private bool
    ProcessLine(string line)
    {
        var result = false;
        if(line.Length == 0)
        {
            SendStatus(2, null, "Invalid line received.");
            return false;
        }

        var command = line[0];
        var path  = currentPath;
        try
        {
            switch(command)
            {
                case 'T':
                {
                    // A T record looks like "T1700000000 0 1700000100 0". It must split into
                    // exactly four fields, and fields 0 and 2 are the modification and access
                    // times.
                    var times = line.Substring(1).Split(' ');
                    switch(times.Length)
                    {
                        default:
                            SendStatus(2, null, "Invalid number of arguments.");
                            result = false;
                            break;
                        case 4:
                            if(!UnixTime.TryParseUnixTime(times[0], out modifiedTime) ||
                               !UnixTime.TryParseUnixTime(times[2], out accessedTime))
                            {
                                SendStatus(2, null, "Invalid time.");
                                result = false;
                                break;
                            }

                            // Adds an hour when the local time falls in daylight saving. SendFile
                            // subtracts the same hour, so WinSCP times round-trip.
                            if(isWinScp)
                            {
                                if(modifiedTime.ToLocalTime().IsDaylightSavingTime()) modifiedTime = modifiedTime.AddHours(1f);
                                if(accessedTime.ToLocalTime().IsDaylightSavingTime()) accessedTime = accessedTime.AddHours(1f);
                            }
                            hasTimes = true;
                            SendStatus(0, null, null);
                            result = true;
                            break;
                    }

                    break;
                }
                case 'D':
                {
                    var parts = ParseCommand(line);
                    if(parts == null)
                    {
                        result = false;
                        break;
                    }

                    var directoryName = parts[2];
                    // An invalid directory name only skips that record with a warning; the loop
                    // goes on.
                    if(!IsValidName(directoryName, true))
                    {
                        SendStatus(1, directoryName, "Invalid directory name.");
                        result = true;
                        break;
                    }

                    // An existing directory is reused, and a missing one is created. Either way
                    // currentPath then descends into it and depth grows, which the matching E
                    // record undoes.
                    path = pathFormat.Combine(currentPath, directoryName);
                    var info  = client.GetItemInfo(path);
                    if(info == null)
                    {
                        client.CreateDirectory(path);
                    }
                    else if(info.ItemType != Rebex.IO.ItemType.Directory)
                    {
                        SendStatus(1, path, "A file with an identical name already exists.");
                        result = true;
                        break;
                    }

                    currentPath = path;
                    depth++;
                    SendStatus(0, null, null);
                    result = true;
                    break;
                }
                case 'C':
                {
                    var parts = ParseCommand(line);
                    if(parts == null)
                    {
                        result = false;
                        break;
                    }

                    long length;
                    // A missing or negative length is fatal, not a warning, so the loop stops.
                    if(!long.TryParse(parts[1], out length) || length < 0L)
                    {
                        SendStatus(2, null, "Invalid file length.");
                        result = false;
                        break;
                    }

                    // targetName replaces the sent name only at depth 0, so files inside received
                    // directories keep their own names.
                    var fileName = (depth == 0 && targetName != null) ? targetName : parts[2];
                    if(!IsValidName(fileName, false))
                    {
                        SendStatus(1, fileName, "Invalid file name.");
                        result = true;
                        break;
                    }

                    path = pathFormat.Combine(currentPath, fileName);
                    var info = client.GetItemInfo(path);
                    // An existing file is overwritten; an existing directory at that name is only
                    // a warning.
                    if(info != null)
                    {
                        if(info.ItemType != Rebex.IO.ItemType.File)
                        {
                            SendStatus(1, path, "Cannot create a file because a directory with an identical name already exists.");
                            result = true;
                            break;
                        }
                    }

                    result = ReceiveFile(path, length);
                    break;
                }
                // E is acknowledged first. At depth 0 it ends the transfer; deeper, it moves
                // currentPath to the parent and decrements depth.
                case 'E':
                    SendStatus(0, null, null);
                    if(depth == 0)
                    {
                        result = false;
                    }
                    else
                    {
                        if(depth > 0)
                        {
                            currentPath = pathFormat.Combine(currentPath, "..");
                        }
                        depth--;
                        result = true;
                    }
                    break;
                // An unknown record type is answered with a warning, and reading continues.
                default:
                    SendStatus(1, null, "Unsupported SCP command.");
                    result = true;
                    break;
            }
        }
        catch(FileSystemException2 ex)
        {
            SendStatus(1, path, ex.Message);
            result = true;
        }

        return result;
    }

    /// <summary>
    /// Opens or creates the file for writing, acknowledges the C record, then copies exactly length
    /// bytes from the input in chunks of at most 8192. For length 20000 the reads are 8192, 8192
    /// and 3616. If input ends early, it returns false.
    /// </summary>
    private bool
    ReceiveFile(string path, long length)
    {
        var handle  = client.OpenHandle(path, AccessMode.Write, OpenFlags.Create);
        try
        {
            SendStatus(0, null, null);
            int count;
            for(; length > 0; length -= count)
            {
                count = (int)System.Math.Min(length, buffer.Length);
                count = InputStream.Read(buffer, 0, count);
                if(count == 0)
                {
                    return false;
                }
                handle.Write3(buffer, 0, count);
            }

            // The handle is released as successful and nulled so that the finally block does not
            // release it a second time with false. Pending T times are applied only after the file
            // is closed.
            handle.ReleaseResources(true);
            handle = null;
            if(hasTimes)
            {
                client.SetItemInfo(path, new FileEntry2(null, null, null, null, null, modifiedTime, accessedTime));
                hasTimes = false;
            }
            // The source follows the file data with a single zero byte; anything else is fatal.
            if(InputStream.ReadByte() != 0)
            {
                SendStatus(2, null, "Zero byte expected.");
                return false;
            }
            SendStatus(0, null, null);
            return true;
        }
        catch(FileSystemException2 ex)
        {
            SendStatus(2, path, ex.Message);
            return false;
        }
        finally
        {
            handle?.ReleaseResources(false);
        }
    }

    /// <summary>
    /// Waits for the sink's opening zero byte before sending anything. In directory mode a path
    /// that is not a directory falls back to a single-file send with recursion off. Without -d,
    /// anything but a regular file is refused unless -r was given.
    /// </summary>
    private void
    SendFiles()
    {
        try
        {
            ReadAcknowledgement();
            FileEntry2 entry;
            try
            {
                entry = client.GetItemInfo(currentPath);
            }
            catch(FileSystemException2 ex)
            {
                SendStatus(2, currentPath, ex.Message);
                return;
            }
            if(entry == null)
            {
                SendStatus(2, currentPath, "No such file or directory.");
                return;
            }
            if(directoryMode)
            {
                if(entry.ItemType != Rebex.IO.ItemType.Directory)
                {
                    directoryMode = false;
                    recursive = false;
                }
            }
            else if(entry.ItemType != Rebex.IO.ItemType.File && !recursive)
            {
                SendStatus(2, currentPath, "Not a regular file.");
                return;
            }

            SendEntry(entry, currentPath, mask, mask != null);
        }
        catch(ScpException ex)
        {
            ReportError(ex);
        }
    }

    /// <summary>
    /// Sends one entry and, for directories, its children, recursing through SendEntry. Empty
    /// names, "." and ".." are skipped. Files go to SendFile, and types other than file or
    /// directory are ignored. A directory is wrapped in a D record and a closing E unless flatten
    /// is set, as for a wildcard top level, whose matches are sent directly. Returning false stops
    /// the whole walk.
    /// </summary>
    private bool
    SendEntry(FileEntry2 entry,
              string     path,
              string     pattern,
              bool       flatten)
    {
        try
        {
            if(entry.Name.Length == 0)
            {
                return true;
            }

            var c = entry.Name[0];
            if(c == '.')
            {
                if(entry.Name.Length == 1)
                {
                    return true;
                }
                if(entry.Name == "..")
                {
                    return true;
                }
            }
            var type = entry.ItemType;
            if(type == Rebex.IO.ItemType.File)
            {
                return SendFile(entry, path);
            }
            if(type != Rebex.IO.ItemType.Directory)
            {
                return true;
            }
            if(!flatten)
            {
                // D records always announce mode 0700 and length 0. A path ending in "/." is
                // announced as "." instead of by its own name.
                var value = (!path.EndsWith("/.")) ? entry.Name : ".";
                depth++;
                WriteLine("D0700 0 {0}", new object[]{ value });
                ReadAcknowledgement();
            }
            if(pattern == null)
            {
                pattern = "*";
            }

            // Without -r a directory only produces an empty D/E pair, while a flattened wildcard
            // top level still sends its matches.
            if(recursive || flatten)
            {
                // Children are listed with the mask, or "*" when none is set. Symbolic links and
                // special entries are skipped, and children never inherit the mask or the
                // flattening.
                var items  = client.EnumerateEntries(path, pattern);
                try
                {
                    while(true)
                    {
                        entry = items.GetNextItem();
                        if(entry == null)
                        {
                            break;
                        }
                        if((entry.Flags & (PermissionFlags2.SymbolicLink | PermissionFlags2.Special)) == 0 && !SendEntry(entry, pathFormat.Combine(path, entry.Name), null, false))
                        {
                            return false;
                        }
                    }
                }
                finally
                {
                    // The enumeration is released even when a child's send fails or throws.
                    items.ReleaseResources(true);
                }
            }
            if(!flatten)
            {
                WriteLine("E", System.Array.Empty<object>());
                ReadAcknowledgement();
                depth--;
            }

            return true;
        }
        catch(FileSystemException2 ex)
        {
            SendStatus(2, path, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sends one regular file. With -p it first sends a T record, taking the WinSCP daylight-saving
    /// hour back off the stored times.
    /// </summary>
    private bool
    SendFile(FileEntry2 entry,
             string     path)
    {
        try
        {
            if(preserveTimes)
            {
                modifiedTime = entry.LastWriteTime;
                accessedTime = entry.LastAccessTime;
                if(isWinScp)
                {
                    if(modifiedTime.ToLocalTime().IsDaylightSavingTime()) modifiedTime = modifiedTime.AddHours(-1f);
                    if(accessedTime.ToLocalTime().IsDaylightSavingTime()) accessedTime = accessedTime.AddHours(-1f);
                }

                // Sent as "T<mtime> 0 <atime> 0", with both times in Unix seconds.
                WriteLine("T{0} 0 {1} 0", new object[]{ UnixTime.ToUnixSeconds(modifiedTime), UnixTime.ToUnixSeconds(accessedTime) });
                ReadAcknowledgement();
            }

            var handle  = client.OpenHandle(path, AccessMode.Read, OpenFlags.Open);
            var success  = false;
            long remaining;
            try
            {
                // The announced length comes from the entry's recorded length, not from reading
                // the file. If the file yields fewer bytes, the rest is padded with zeros below so
                // the sink gets exactly the announced count.
                remaining = entry.Length;
                WriteLine("C0700 {0} {1}", new object[]{ remaining, entry.Name });
                ReadAcknowledgement();
                while(remaining > 0L)
                {
                    ThrowIfShutdown();
                    var count = (int)System.Math.Min(remaining, buffer.Length);
                    count = handle.Read2(buffer, 0, count);
                    if(count == 0)
                    {
                        break;
                    }
                    OutputStream.Write(buffer, 0, count);
                    remaining -= count;
                }
                success = true;
            }
            finally
            {
                // The handle is released with the success flag, so an exception during the copy
                // releases it with false.
                handle.ReleaseResources(success);
            }
            // The zeroed buffer is written out as padding for any bytes the file did not supply.
            System.Array.Clear(buffer, 0, buffer.Length);
            while(remaining > 0L)
            {
                ThrowIfShutdown();
                var padding = (int)System.Math.Min(remaining, buffer.Length);
                OutputStream.Write(buffer, 0, padding);
                remaining -= padding;
            }
            // The closing zero byte ends the file data; the sink then answers with its own status.
            OutputStream.WriteByte(0);
            ReadAcknowledgement();
            return true;
        }
        catch(FileSystemException2 ex)
        {
            SendStatus(2, path, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads the peer's one-byte status. Any nonzero value, including -1 at end of stream, reads
    /// the message line that follows and throws ScpException.
    /// </summary>
    private void
    ReadAcknowledgement()
    {
        var code = InputStream.ReadByte();
        if(code != 0)
        {
            var message = ReadLine();
            throw new CopyCommand.ScpException(StringFormatter.Format("Error {0} reported by the SCP sink ({1}).", new object[]{ code, message }));
        }
    }

    /// <summary>
    /// Writes the status byte; code 0 ends there. Any other code is followed by an "scp:" line,
    /// with the path if given and trailing periods trimmed. For example, (2, "/a", "Invalid path.")
    /// sends byte 2 and then "scp: /a: Invalid path".
    /// </summary>
    private void
    SendStatus(byte   code,
               string path,
               string message)
    {
        var status = new[]{ code };
        OutputStream.Write(status, 0, 1);
        if(code == 0)
        {
            return;
        }
        if(message == null)
        {
            message = "Internal error";
        }

        message = message.TrimEnd('.');
        if(path != null)
        {
            WriteLine("scp: {0}: {1}", new object[]{ path, message });
            return;
        }
        WriteLine("scp: {0}", new object[]{ message });
    }

    /// <summary>
    /// Carries error messages from the sink out of ReadAcknowledgement to the catch block in
    /// SendFiles.
    /// </summary>
    private class ScpException : System.Exception
    {
        public ScpException(string message) : base(message)
        {
        }
    }
}

/*
 * Checks whether the process runs with administrator rights and either refuses to go on or
 * restarts itself elevated. IsAdministrator is the single test. RequireAdministrator throws when
 * it fails, and RelaunchAsAdministrator returns early when it passes before starting an elevated
 * copy with the same arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

internal static class AdminElevation
{
    public static bool IsAdministrator
    {
        get
        {
            // Off Windows there is no token owner to check: a privileged process (root) counts
            // as an administrator.
            if (!OperatingSystem.IsWindows()) return Environment.IsPrivilegedProcess;

            SecurityIdentifier owner = WindowsIdentity.GetCurrent().Owner;
            if (owner == null) throw new InvalidOperationException();
            return owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
        }
    }

    public static void RequireAdministrator()
    {
        if (!IsAdministrator) throw new InvalidOperationException("This operation can be run only in admin mode.");
    }

    public static void RelaunchAsAdministrator(string extraArgument = "--wait-for-keypress")
    {
        if (IsAdministrator || DisposableScope.IsTracked(AccessLevel.None)) return;

        string fileName = Process.GetCurrentProcess().MainModule.FileName;
        IEnumerable<string> args = Environment.GetCommandLineArgs();

        // when not hosted by dotnet.exe, the first argument is the executable itself
        if (!fileName.EndsWith("dotnet.exe")) args = args.Skip(1);

        // Each argument is wrapped in quotes, so the arguments a and b c become "a" "b c". The
        // extra argument is appended unquoted.
        string arguments = string.Join(" ", args.Select(arg => "\"" + arg + "\""));
        if (!string.IsNullOrWhiteSpace(extraArgument)) arguments = arguments + " " + extraArgument;

        var startInfo = new ProcessStartInfo(fileName, arguments) { Verb = "runas", UseShellExecute = true };
        Process.Start(startInfo);
        // The non-elevated process exits with code 0 right after starting the elevated copy,
        // without waiting for it.
        Environment.Exit(0);
    }
}

/*
 * Checks whether the current Windows process runs with administrator rights and, when it does not,
 * starts a copy of the program elevated and ends the current one. IsAdministrator backs both
 * RequireAdministrator, which throws, and RelaunchElevated, which quotes the original arguments,
 * appends extra parameters and then exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;

static class AdminHelper
{

    public static bool IsAdministrator
    {
        get
        {
            // A null owner throws instead of being treated as non-admin.
            var v = WindowsIdentity.GetCurrent().Owner ?? throw new InvalidOperationException();


            return v.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
        }
    }

    public static void RequireAdministrator()
    {
        if (IsAdministrator == false) throw new InvalidOperationException("This operation can be run only in admin mode.");
    }

    public static void RelaunchElevated(string parameters = "--wait-for-keypress")
    {
        if (IsAdministrator || ScopeManager.IsActive(ConnectionState.Disconnected))
        {
            return;
        }

        var exeName = Process.GetCurrentProcess().MainModule.FileName;

        IEnumerable<string> args = Environment.GetCommandLineArgs();
        // Under dotnet.exe the first argument is the app path and must be passed on; otherwise it
        // is the exe itself and is dropped.
        if (exeName.EndsWith("dotnet.exe") == false) args = args.Skip(1);

        // Quoting keeps arguments with spaces intact: a and b c become "a" "b c".
        var invokeArgs = string.Join(" ", args.Select(x => $"\"{x}\""));
        if (string.IsNullOrWhiteSpace(parameters) == false) invokeArgs += " " + parameters;

        // The "runas" verb needs shell execute and triggers the elevation prompt.
        var startInfo = new ProcessStartInfo(exeName, invokeArgs)
        { Verb = "runas", UseShellExecute = true };

        ProcessStart(startInfo);
    }

    private static void ProcessStart(ProcessStartInfo startInfo)
    {
        Process.Start(startInfo);

        // The caller never gets control back.
        Environment.Exit(0);
    }
}

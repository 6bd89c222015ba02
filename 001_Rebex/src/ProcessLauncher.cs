using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Builds start information for the server's executables.
/// </summary>
internal class ProcessLauncher
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProcessLauncher"/> class.
    /// </summary>
    public ProcessLauncher()
    {
        // Under the dotnet host the main module is dotnet.exe itself, so the executables must be
        // launched as dll arguments to it.
        var filePath = Process.GetCurrentProcess().MainModule.FileName;

        // The comparison is case-insensitive; any other host path is treated as a self-contained
        // executable.
        if (filePath.ToLowerInvariant().EndsWith("dotnet.exe"))
        {
            this.HostPath = filePath;
            this.WorkerPath = filePath;
            this.HostLibraryPath = Path.Combine(ConfigPaths.AppDirectory, "pritemex.dll");
            this.WorkerLibraryPath = Path.Combine(ConfigPaths.AppDirectory, "buruwa.dll");
        }
        else
        {
            // The library paths stay null here, which makes BuildArguments pass the arguments
            // through unchanged.
            this.HostPath = Path.Combine(ConfigPaths.AppDirectory, "pritemex.exe");
            this.WorkerPath = Path.Combine(ConfigPaths.AppDirectory, "buruwa.exe");
        }
    }

    public string HostPath { get; }

    public string HostLibraryPath { get; }

    public string WorkerPath { get; }

    public string WorkerLibraryPath { get; }

    /// <summary>
    /// Quotes the assembly path so that a directory with spaces stays one argument; for example
    /// "C:\x y\pritemex.dll" followed by --help.
    /// </summary>
    public string BuildArguments(string filePath, string arguments)
    {
        return
            filePath is null ? arguments : "\"" + filePath + "\" " + arguments;
    }

    public ProcessStartInfo CreateHostStartInfo(string arguments, bool runElevated = false)
    {
        return this.CreateProcessStartInfo(this.HostPath, this.HostLibraryPath, arguments, runElevated);
    }

    public ProcessStartInfo CreateWorkerStartInfo(string arguments, bool runElevated = false)
    {
        return this.CreateProcessStartInfo(this.WorkerPath, this.WorkerLibraryPath, arguments, runElevated);
    }

    private ProcessStartInfo CreateProcessStartInfo(string filePath, string assemblyPath, string arguments, bool runElevated = false)
    {
        var startInfo = new ProcessStartInfo(filePath, this.BuildArguments(assemblyPath, arguments));

        if (runElevated)
        {
            // The runas verb only takes effect through shell execution, so UseShellExecute must be
            // true for elevation.
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
        }

        return startInfo;
    }
}

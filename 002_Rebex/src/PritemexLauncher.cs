/*
 * Chooses executable paths once, at construction, from how the current process was started, then
 * builds ProcessStartInfo objects from them. Both start-info methods go through CreateStartInfo,
 * which uses BuildArguments to prefix a DLL path only when one was set.
 */
using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Works out how to launch the pritemex and buruwa processes, either directly or through the dotnet
/// host.
/// </summary>
internal class PritemexLauncher
{
    private readonly string pritemexExe;

    private readonly string pritemexDll;

    private readonly string pritemexWaExe;

    private readonly string pritemexWaDll;

    public PritemexLauncher()
    {
        var currentProcessFile = Process.GetCurrentProcess().MainModule.FileName;
        // If the host is named dotnet.exe (in any case), both apps run as DLLs under that same
        // host. Otherwise standalone .exe files in the data directory are used, and both DLL
        // fields stay null.
        if (currentProcessFile.ToLowerInvariant().EndsWith("dotnet.exe"))
        {
            pritemexExe = currentProcessFile;
            pritemexWaExe = currentProcessFile;
            pritemexDll = Path.Combine(AppPaths.DataDirectory, "pritemex.dll");
            pritemexWaDll=Path.Combine(AppPaths.DataDirectory, "buruwa.dll");
            return;
        }
        pritemexExe = Path.Combine(AppPaths.DataDirectory, "pritemex.exe");
        pritemexWaExe = Path.Combine(AppPaths.DataDirectory, "buruwa.exe");
    }

    public string PritemexExe
    {
        get
        {
            return pritemexExe;
        }
    }

    public string PritemexDll
    {
        get
        {
            return pritemexDll;
        }
    }

    public string PritemexWaExe
    {
        get
        {
            return pritemexWaExe;
        }
    }

    public string PritemexWaDll
    {
        get
        {
            return pritemexWaDll;
        }
    }

    public string BuildArguments(string dll, string arguments)
    {
        // A null DLL leaves the arguments unchanged; otherwise the quoted path comes first. For
        // example, dll buruwa.dll with arguments start gives "buruwa.dll" start.
        return dll == null ? arguments : $"\"{dll}\" {arguments}";
    }

    public ProcessStartInfo GetPritemexStartInfo(string arguments, bool elevated = false)
    {
        return CreateStartInfo(PritemexExe, PritemexDll, arguments, elevated);
    }

    public ProcessStartInfo GetPritemexWaStartInfo(string arguments, bool elevated = false)
    {
        return CreateStartInfo(PritemexWaExe, PritemexWaDll, arguments, elevated);
    }

    private ProcessStartInfo CreateStartInfo(string fileName, string dll, string arguments, bool elevated = false)
    {
        if (!elevated)
        {
            return new ProcessStartInfo(fileName, BuildArguments(dll, arguments));
        }
        // The runas verb requests elevation and applies only when UseShellExecute is true.
        return new ProcessStartInfo()
        {
            FileName = fileName,
            Arguments = BuildArguments(dll, arguments),
            UseShellExecute = true,
            Verb = "runas"
        };
    }
}

// Part of the stand-in for the Windows service control manager (DasMulli.Win32.ServiceUtils and System.ServiceProcess):
// keeps installed service definitions as files and runs a started service as a process of this machine.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace DasMulli.Win32.ServiceUtils
{
    public static class ServiceRegistry
    {
        /// <summary>
        /// Folder of the service files; the environment variable WIN32_SERVICES_DIR moves it (tests).
        /// </summary>
        public static string Directory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("WIN32_SERVICES_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "win32-services");
                System.IO.Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string DefinitionPath(string name) => Path.Combine(Directory, name + ".service");

        private static string PidPath(string name) => Path.Combine(Directory, name + ".pid");

        public static string LogPath(string name) => Path.Combine(Directory, name + ".log");

        public static void Save(ServiceDefinition definition)
        {
            // The password and DelayedAutoStart are not saved, so a loaded definition has neither.
            // The Windows service manager keeps both.
            var lines = new[]
            {
                "ServiceName=" + definition.ServiceName,
                "BinaryPath=" + definition.BinaryPath,
                "DisplayName=" + definition.DisplayName,
                "Description=" + definition.Description,
                "UserName=" + definition.Credentials.UserName,
                "AutoStart=" + definition.AutoStart,
            };
            File.WriteAllLines(DefinitionPath(definition.ServiceName), lines);
        }

        public static ServiceDefinition Load(string name)
        {
            var path = DefinitionPath(name);
            if (!File.Exists(path))
                return null;
            var values = File.ReadAllLines(path)
                .Select(l => l.Split(new[] { '=' }, 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            string userName = values.TryGetValue("UserName", out var u) && u.Length > 0 ? u : null;
            return new ServiceDefinition(values["ServiceName"], values["BinaryPath"])
            {
                DisplayName = values.TryGetValue("DisplayName", out var dn) ? dn : null,
                Description = values.TryGetValue("Description", out var ds) ? ds : null,
                Credentials = userName == null ? Win32ServiceCredentials.LocalSystem : new Win32ServiceCredentials(userName, null),
                AutoStart = !values.TryGetValue("AutoStart", out var a) || bool.Parse(a),
            };
        }

        public static IEnumerable<string> Names()
            => System.IO.Directory.GetFiles(Directory, "*.service").Select(Path.GetFileNameWithoutExtension);

        public static void Delete(string name)
        {
            var path = DefinitionPath(name);
            if (!File.Exists(path))
                throw new Win32Exception(1060, "The specified service does not exist as an installed service.");
            // A running service is stopped and removed at once, where Windows only marks it for
            // deletion until it stops.
            Stop(name);
            File.Delete(path);
        }

        /// <summary>
        /// The process of a started service, or null when it is not running.
        /// </summary>
        public static Process GetProcess(string name)
        {
            var pidPath = PidPath(name);
            if (!File.Exists(pidPath) || !int.TryParse(File.ReadAllText(pidPath).Trim(), out int pid))
                return null;
            try
            {
                var process = Process.GetProcessById(pid);
                if (process.HasExited)
                    return null;
                return process;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static void Start(string name)
        {
            var definition = Load(name) ?? throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            if (GetProcess(name) != null)
                throw new InvalidOperationException("An instance of the service is already running.");

            // The binary path names a Windows executable; here the program's host has no .exe suffix.
            string commandLine = definition.BinaryPath;
            string exe = commandLine.StartsWith("\"") ? commandLine.Substring(1, commandLine.IndexOf('"', 1) - 1) : commandLine.Split(' ')[0];
            if (!File.Exists(exe) && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(exe.Substring(0, exe.Length - 4)))
                commandLine = commandLine.Replace(exe, exe.Substring(0, exe.Length - 4));

            var startInfo = new ProcessStartInfo("/bin/sh")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add("exec " + commandLine + " >> '" + LogPath(name) + "' 2>&1 < /dev/null");
            var process = Process.Start(startInfo);
            File.WriteAllText(PidPath(name), process.Id.ToString());
        }

        public static void Stop(string name)
        {
            var process = GetProcess(name);
            // On Windows the process is killed outright instead of being sent the stop request the
            // service manager would send.
            if (process != null)
            {
                // SIGTERM lets the service host stop the service as the service manager would.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    kill(process.Id, 15);
                else
                    process.Kill();
                if (!process.WaitForExit(10000))
                    process.Kill(true);
            }
            File.Delete(PidPath(name));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }
}

namespace Rebex
{
    /// <summary>
    /// Severity of a log entry, from the most detailed to none. A writer logs the entries at its
    /// level and above; the unnamed level 0 below Verbose carries raw packet dumps.
    /// </summary>
    public enum LogLevel
    {
        Verbose = 10,
        Debug = 20,
        Info = 30,
        Error = 40,
        Off = 1000,
    }
}

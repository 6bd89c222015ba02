/// <summary>
/// Holds process-wide static switches that any code can change at run time, since they are public
/// fields and not readonly. Six start enabled and three disabled.
/// </summary>
internal static class FeatureFlags3
{
    public static bool Enabled = true;

    public static bool AllowEarlyData = true;

    public static bool LegacyRenegotiation = false;

    public static bool StrictVersion = true;

    public static bool ResumeSession = true;

    public static bool SendHeartbeat = true;

    public static bool ForceCompression = false;

    public static bool DisableExtensions = false;

    public static bool EnableSni = true;
}

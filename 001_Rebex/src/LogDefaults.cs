/// <summary>
/// The log sinks the TLS classes fall back on when they are given none: both log nothing.
/// </summary>
internal static class LogDefaults
{
	public static ILogSink Default => EncryptionSettings.Default;

	public static ILogSink Null => EncryptionSettings.Default;
}

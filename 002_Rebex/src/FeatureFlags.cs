/// <summary>
/// Holds one process-wide flag, copied from ArgumentValidator.anv by the static constructor and not
/// reassigned afterward.
/// </summary>
internal class FeatureFlags
{
	private static bool enabled;

	static FeatureFlags() => Enabled = IsAsynchronousContinuationSupported();

	public static bool Enabled { get => enabled; private set => enabled = value; }

	private static bool IsAsynchronousContinuationSupported() => ArgumentValidator.anv switch
	{
		true => true,
		_ => false
	};
}

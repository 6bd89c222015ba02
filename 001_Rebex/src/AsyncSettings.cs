/// <summary>
/// Reads ArgumentValidator.gto once, in the static constructor, and exposes it as the read-only,
/// process-wide AsyncContinuations switch.
/// </summary>
internal class AsyncSettings
{
	private static bool asyncContinuations;

	public static bool AsyncContinuations
	{
		get
		{
			return asyncContinuations;
		}
		private set
		{
			asyncContinuations = value;
		}
	}

	static AsyncSettings()
	{
		AsyncContinuations = IsEnabled();
	}

	private static bool IsEnabled()
	{
		if (ArgumentValidator.gto)
		{
			return true;
		}
		return false;
	}
}

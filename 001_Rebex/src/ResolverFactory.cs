/// <summary>
/// Picks, once per type T in the static constructor, DirectResolver when AsyncContinuations is on
/// and CheckedResolver otherwise.
/// </summary>
internal class ResolverFactory<T> : AsyncSettings
{
	private static ICompletionSink<T> resolver;

	public static ICompletionSink<T> Resolver
	{
		get
		{
			return resolver;
		}
		private set
		{
			resolver = value;
		}
	}

	static ResolverFactory()
	{
		Resolver = ((!AsyncSettings.AsyncContinuations) ? CheckedResolver<T>.Instance : DirectResolver<T>.Instance);
	}
}

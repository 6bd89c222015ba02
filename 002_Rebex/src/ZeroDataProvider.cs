using System.Threading.Tasks;

/// <summary>
/// Job that always reports zero available data.
/// </summary>
internal class ZeroDataProvider : ILayerProvider
{
	private const string LabelText = "ZeroDataAvailableProvider";

	/// <summary>
	/// Shared instance.
	/// </summary>
	public static ZeroDataProvider Instance => _instance;

	/// <summary>
	/// The job does no work of its own. The result task comes straight from CompletedTasks.
	/// </summary>
	public Task<int> GetLayerInfoAsync() => CompletedTasks.Zero;

	public string Label => LabelText;

	public ZeroDataProvider()
	{
	}

	private static readonly ZeroDataProvider _instance = new ZeroDataProvider();
}

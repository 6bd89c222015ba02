/// <summary>
/// Holds exchange results with thread-safe access.
/// </summary>
internal class SynchronizedState
{
	private readonly object @lock;
	private readonly ExchangeOwner owner;
	private readonly KeyExchangeState options;
	private bool finished;
	private object[] results;

	/// <summary>
	/// Gets value that tells whether the exchange has finished.
	/// </summary>
	public bool IsFinished { get { lock (@lock) return finished; } }
	/// <summary>
	/// Gets the result objects.
	/// </summary>
	public object[] Results => results;
	/// <summary>
	/// Gets the owner.
	/// </summary>
	public ExchangeOwner Owner => owner;
	/// <summary>
	/// Gets the options.
	/// </summary>
	public KeyExchangeState Options => options;

	public SynchronizedState(ExchangeOwner owner, KeyExchangeState options)
	{
		@lock = new object();
		this.owner = owner;
		this.options = options;
	}

	/// <summary>
	/// Stores the result and marks the exchange as finished.
	/// </summary>
	/// <param name="result"></param>
	public void ApplyResult(ExchangeResult result)
	{
		// Results and the finished flag are written under one lock, so a caller seeing IsFinished
		// true after ApplyResult gets the stored results.
		lock (@lock)
		{
			this.results = result.caz;
			this.finished = true;
		}
	}

	/// <summary>
	/// Marks the exchange as finished.
	/// </summary>
	public void MarkFinished()
	{
		lock (@lock)
		{
			this.finished = true;
		}
	}
}

using System;
using System.Threading.Tasks;


/// <summary>
/// This is an infrastructure class. It implements the common behaviour of a
/// channel to be constructed lazily.
/// 
/// Instead of the channel itself you pass a function that will create the
/// channel this class should be wrapping. The function is invoked on first use.
/// </summary>
internal class DeferredChannel : ChannelBase, IChannelReader, IChannelLifetime, IDisposable, IAsyncDisposable, IAsyncDisposableChannel
{
	/// <summary>
	/// Flags value; only DisposeOnClose is read, in HasToCleanupChannel.
	/// </summary>
	private readonly ChannelOptions options;
	private readonly Lazy<ChannelBase> lazy;

	/// <summary>
	/// Initializes a new instance of the <see cref="DeferredChannel"/> class
	/// with the default options.
	/// </summary>
	/// <param name="createChannelFunc">A function that does not expect any parameter, but returns the channel to be wrapped.</param>
	/// <exception cref="ArgumentNullException"><c>createChannelFunc</c> is <c>null</c></exception>
	public DeferredChannel(Func<ChannelBase> createChannelFunc) : this(createChannelFunc, ChannelOptions.Default2)
	{
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="DeferredChannel"/> class.
	/// </summary>
	/// <param name="createChannelFunc">A function that does not expect any parameter, but returns the channel to be wrapped.</param>
	/// <param name="options">The given channel options.</param>
	/// <exception cref="ArgumentNullException"><c>createChannelFunc</c> is <c>null</c></exception>
	public DeferredChannel(Func<ChannelBase> createChannelFunc, ChannelOptions options)
	{
		if (null == createChannelFunc)
		{
			throw new ArgumentNullException(nameof(createChannelFunc));
		}

		// Lazy's default mode is thread-safe, so concurrent first use runs createChannelFunc only
		// once. A factory exception is cached and rethrown on each later access.
		this.lazy = new Lazy<ChannelBase>(createChannelFunc);
		this.options = options;
	}

	public bool IsChannelCreated {
		get => lazy.IsValueCreated;
	}

	/// <summary>
	/// Disposes the inner channel if it has been created or if the options
	/// require it to be disposed; otherwise it simply returns.
	/// </summary>
	public void Dispose()
	{
		// With DisposeOnClose set, disposing an unused wrapper still creates the inner channel
		// just to dispose it.
		if ((IsChannelCreated || HasToCleanupChannel()) is false) return;
		lazy.Value.Dispose();
	}

	/// <summary>
	/// Calls <b>DisposeAsync()</b> on the inner channel if it has been created
	/// or if the options require it to be disposed, and returns its task.
	/// 
	/// <br/>Otherwise, it returns a completed task.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		if ((IsChannelCreated || HasToCleanupChannel()) is false) return default;
		return lazy.Value.DisposeAsync();
	}
	
	public Task<int> ReadAsync(ArraySegment<byte> data)
	{
		// The first read or write creates the inner channel.
		return lazy.Value.ReadAsync(data);
	}

	public Task<int> WriteAsync(ArraySegment<byte> data)
	{
		return lazy.Value.WriteAsync(data);
	}

	public Task ShutdownAsync()
	{
		// Closing never creates the inner channel, unlike Dispose when DisposeOnClose is set.
		if (IsChannelCreated is false) return Task.CompletedTask;
		return lazy.Value.ShutdownAsync();
	}

	/// <summary>
	/// Forces creation up front, so factory failures surface here rather than on the first read or
	/// write.
	/// </summary>
	public void EnsureCreated() => _ = lazy.Value;

	private bool HasToCleanupChannel() => (options & ChannelOptions.DisposeOnClose) != 0;
}

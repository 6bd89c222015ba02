using System;
using System.Threading;

/// <summary>
/// The context an asynchronous archive operation was started in: its events are raised through the
/// synchronization context of the starting thread, or straight on the worker when there is none.
/// </summary>
internal class OperationContext
{
	private readonly SynchronizationContext context;

	private OperationContext(SynchronizationContext context)
	{
		this.context = context;
	}

	public static OperationContext Create()
	{
		return new OperationContext(SynchronizationContext.Current);
	}

	/// <summary>
	/// Runs the action in the context and waits for it.
	/// </summary>
	public void Send<T>(Action<T> action, T argument)
	{
		if (context == null)
			action(argument);
		else
			context.Send(delegate { action(argument); }, null);
	}

	/// <summary>
	/// Runs the action in the context without waiting for it.
	/// </summary>
	public void Post<T>(Action<T> action, T argument)
	{
		if (context == null)
			action(argument);
		else
			context.Post(delegate { action(argument); }, null);
	}

	/// <summary>
	/// Raises an operation's completed event: on the calling thread when direct, else in the context.
	/// </summary>
	public void RaiseCompleted<T>(bool direct, Action<T> handler, T arguments)
	{
		if (direct)
			handler(arguments);
		else
			Post(handler, arguments);
	}
}

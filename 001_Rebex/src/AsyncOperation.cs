using System;
using System.Threading;

/// <summary>
/// An archive operation run on a worker thread, as an IAsyncResult: the callback runs the
/// operation (its kind and arguments) on the target, and End waits for it and gives its result or
/// error.
/// </summary>
internal class AsyncOperation : IAsyncResult
{
	public delegate object AsyncOperationCallback(object target, Enum kind, object[] arguments);

	private readonly bool synchronous;
	private readonly AsyncOperationCallback operation;
	private readonly object target;
	private readonly Enum kind;
	private readonly AsyncCallback callback;
	private readonly object state;
	private readonly object[] arguments;
	private readonly ManualResetEvent done = new ManualResetEvent(false);
	private readonly SynchronizationContext context;
	private volatile bool completed;
	private object result;
	private Exception error;

	/// <summary>
	/// With synchronous set, the callback runs on the worker thread as soon as the operation ends;
	/// otherwise it is posted to the synchronization context of the starting thread.
	/// </summary>
	public AsyncOperation(bool synchronous, AsyncOperationCallback operation, object target, Enum kind, object owner, AsyncCallback callback, object state, object[] arguments)
	{
		this.synchronous = synchronous;
		this.operation = operation;
		this.target = target;
		this.kind = kind;
		this.callback = callback;
		this.state = state;
		this.arguments = arguments;
		this.context = SynchronizationContext.Current;
	}

	public Enum Kind
	{
		get { return kind; }
	}

	public object Result
	{
		get { return result; }
	}

	public Exception Error
	{
		get { return error; }
	}

	public object AsyncState
	{
		get { return state; }
	}

	public WaitHandle AsyncWaitHandle
	{
		get { return done; }
	}

	public bool CompletedSynchronously
	{
		get { return false; }
	}

	public bool IsCompleted
	{
		get { return completed; }
	}

	public void Start()
	{
		ThreadPool.QueueUserWorkItem(delegate { Run(); });
	}

	private void Run()
	{
		try
		{
			result = operation(target, kind, arguments);
		}
		catch (Exception ex)
		{
			error = ex;
		}
		completed = true;
		done.Set();
		if (callback == null)
			return;
		if (synchronous || context == null)
			callback(this);
		else
			context.Post(delegate { callback(this); }, null);
	}

	/// <summary>
	/// Waits for the operation that the result stands for, which must be one of the kinds given.
	/// </summary>
	public static AsyncOperation End(IAsyncResult asyncResult, object target, string methodName, Enum[] kinds)
	{
		if (asyncResult == null)
			throw new ArgumentNullException("asyncResult");
		AsyncOperation operation = asyncResult as AsyncOperation;
		if (operation == null || operation.target != target || Array.IndexOf(kinds, operation.kind) < 0)
			throw new ArgumentException(methodName == null ? "Invalid asynchronous result." : "Invalid asynchronous result for " + methodName + ".", "asyncResult");
		operation.done.WaitOne();
		return operation;
	}
}

/*
 * Wraps a Func<Task> as an IAsyncStep. RunAsync awaits the function and completes the result
 * source with -1 on success or with the thrown exception on failure, so callers observe the
 * outcome through Completion rather than through the returned task.
 */
using System;
using System.Threading.Tasks;

/// <summary>
/// Step which runs a task-returning function and reports its outcome through a result source.
/// </summary>
internal class TaskFuncAdapter : IAsyncStep, IVisitable
{
	private ResultSource<int> completion;
	private Func<Task> doWorkFunction;

	public TaskFuncAdapter(
		Func<Task> doWorkFunction,
		ResultSource<int> completion)
	{
		if (doWorkFunction == null)
			throw new ArgumentNullException("func");

		this.doWorkFunction = doWorkFunction;
		this.Completion = completion;
	}

	/// <summary>
	/// Without a given source a new ResultSource is created and exposed through Completion.
	/// </summary>
	public TaskFuncAdapter(Func<Task> doWorkFunction)
		: this(doWorkFunction, new ResultSource<int>())
	{
	}

	private Func<Task> WorkFunction
	{
		get { return this.doWorkFunction; }
		set { this.doWorkFunction = value; }
	}

	public StepRole Role
	{
		get { return StepRole.Function; }
	}

	public ResultSource<int> Completion
	{
		get { return completion; }
		private set { completion = value; }
	}

	public async Task RunAsync()
	{
		try
		{
			// ConfigureAwait(false) avoids resuming on the captured context; exceptions are
			// caught, so RunAsync itself completes normally.
			await WorkFunction().ConfigureAwait(false);

			this.Completion.TrySetResult(-1);
		}
		catch (Exception ex)
		{
			Completion.TrySetException(ex);
		}
	}

	public void Reset()
	{
	}

	public CallOptions GetStatus()
	{
		return CompletionStatus.Pending;
	}

	public virtual Task AcceptVisitor(IVisitor visitor)
	{
		return visitor.AcceptVisitor((IAsyncStep)this);
	}

	/// <summary>
	/// Lets a lambda or method group returning Task be passed wherever a TaskFuncAdapter is
	/// expected.
	/// </summary>
	public static implicit operator TaskFuncAdapter(Func<Task> func)
	{
		if (func == null)
			throw new ArgumentNullException(nameof(func));

		return new TaskFuncAdapter(func);
	}
}

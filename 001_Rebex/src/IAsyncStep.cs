using System.Threading.Tasks;

/// <summary>
/// A step the TLS channel runs in order with its other work (a send, a receive, a function):
/// RunAsync does it and reports the outcome through Completion.
/// </summary>
internal interface IAsyncStep
{
	StepRole Role { get; }

	ResultSource<int> Completion { get; }

	Task RunAsync();

	void Reset();

	CallOptions GetStatus();
}

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// A request the data flow serves: its kind and id, the task that reports its result, its
/// cancellation, the errors recorded on it and the count of flow items that still work on it.
/// </summary>
internal interface DataRequestBase
{
	DataRequestKind RequestType { get; }

	long Id { get; }

	Task<int> Completion { get; }

	CancellationToken CancellationToken { get; }

	bool HasData { get; }

	/// <summary>The most flow items that worked on the request at once (the handshake messages its data held).</summary>
	int ResultCode { get; }

	void SetError(Exception exception);

	int AddRefs(int count);

	/// <summary>Hands the finished request on (for pooled requests: back to their pool).</summary>
	void Dispatch();

	DataRequestKind Kind => RequestType;

	int Limit => ResultCode;

	Task<int> Result => Completion;

	void OnComplete() => Dispatch();
}

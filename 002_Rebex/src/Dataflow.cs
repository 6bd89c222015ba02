/*
 * Declares a small dataflow contract. ChannelSource consumes items with an IFlowContext, and
 * FlowBlock both consumes items and forwards to subscribed targets. ChannelCloser gives each block
 * children, a label, begin, end and fail calls, and a Completion task. IFlowContext carries a
 * code, a message, a log, an AsyncState2 and a concurrent item bag. AsyncState2 tracks a result
 * task, a buffer, a token, attempts, retries, a timeout and recorded errors.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

internal enum GuaranteeMode : int
{
	Phase0 = 0,
	Phase1 = 1,
	Phase2 = 2,
	Phase3 = 3,
}

internal enum ExecutionMode : int
{
	Status0 = 0,
	Status1 = 1,
	Status2 = 2,
}

internal enum MessageDirection : int
{
	Policy0 = 0,
	Policy1 = 1,
	Policy2 = 2,
	Policy3 = 3,
}

internal interface IFlowContext
{
	int Code { get; }

	string Message { get; }

	ILogWriter2 Kind { get; }

	AsyncState2 Status { get; }

	bool IsFaulted { get; }

	ConcurrentDictionary<object, object> Items { get; }

	IEnumerable<ValueDescriptor> Children { get; }

	void Attach(ValueDescriptor descriptor);

	void Attach(ChannelCloser closer, object value);

	string Describe();

	bool IsCompleted { get; }

	bool IsCanceled { get; }

	void Reset();

	void Initialize(int code, string message, AsyncState2 status, bool isFaulted, ILogWriter2 log, int depth, ItemList<DataflowNode> nodes);

	int GetDepth();

	int GetCount();
}

/// <summary>
/// T is contravariant, so a ChannelSource&lt;object&gt; can stand where a
/// ChannelSource&lt;string&gt; is expected.
/// </summary>
internal interface ChannelSource<in T> : ChannelCloser
{
	Task Process(T item, IFlowContext context);

	void Handle(T item, IFlowContext context);

	bool Accept(T item, IFlowContext context);
}

/// <summary>
/// TInput is contravariant and TOutput covariant. Subscribe may take a ChannelSource&lt;TOutput&gt;
/// because ChannelSource is itself contravariant, which puts TOutput in an output-safe position.
/// </summary>
internal interface FlowBlock<in TInput, out TOutput> : ChannelSource<TInput>, ChannelCloser
{
	void Subscribe(ChannelSource<TOutput> target);
}

internal interface ChannelCloser
{
	IEnumerable<ChannelCloser> Children { get; }

	string Label { get; set; }

	void Begin();

	void End();

	void Fail(Exception error);

	Task Completion { get; }
}

internal interface AsyncState2
{
	Task<int> Result { get; }

	DataBuffer<byte> Buffer { get; }

	long Length { get; }

	CancellationToken Token { get; }

	bool IsEnabled { get; }

	int Attempts { get; }

	int Retries { get; }

	MessageDirection State { get; }

	TimeSpan Timeout { get; }

	IEnumerable<Exception> Errors { get; }

	Optional<Exception> Exceptions { get; }

	void Record(Either<Exception, int> outcome);

	void Record(Exception error);

	void Record(int count);

	void Clear();

	void Fail(Exception error);

	bool Recover();

	int Advance(int count);

	int GetCount();

	void Flush();
}

internal enum WorkItemKind : int
{
	Kind0 = 0,
	Kind1 = 1,
	Kind2 = 2,
	Kind3 = 3,
	Kind4 = 4,
	Kind5 = 5,
}

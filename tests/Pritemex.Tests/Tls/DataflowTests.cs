using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Pritemex.Tests.Tls
{
	/// <summary>
	/// The data flow under the TLS channel (request contexts, nodes, step results).
	/// </summary>
	public class DataflowTests
	{
		// A request's context is pooled and counts the nodes that hold it: only the release of the
		// last reference dispatches the request and hands the context back to its pool, cleared.
		[Fact]
		public void ConnectionGoesBackToItsPoolWhenTheLastReferenceIsReleased()
		{
			var pool = new DelegatePool<DataFlowConnection>(5, DataFlowConnection.CreateForPool);
			DataFlowConnection connection = pool.Rent();
			var request = new DataRequest(DataRequestKind.Write, Segment<byte>.Empty, 1, 7, new CancellationTokenSource());
			connection.Initialize(1, "TLS 1.3", request, false, LogDefaults.Null, 2, pool);
			CallOptions options = connection;

			options.GetDepth();
			Assert.Same(request, options.Request);

			options.GetDepth();
			Assert.Null(options.Request);
			Assert.Same(connection, pool.Rent());
		}

		// A sink node takes only what its filter accepts, runs its action on the items in the order
		// they came, and completes once the queued items are done.
		[Fact]
		public async Task ActionNodeRunsFilteredItemsInOrderAndCompletesAfterThem()
		{
			var seen = new List<int>();
			var node = new AsyncActionNode<int>(async (item, options) => { await Task.Yield(); seen.Add(item); }, Defaults2.Standard, (item, options) => item % 2 == 0);

			Assert.False(node.Offer(1, CompletionStatus.Pending));
			Assert.True(node.Offer(2, CompletionStatus.Pending));
			foreach (int item in new[] { 2, 4, 6 })
				await node.SendAsync(item, CompletionStatus.Pending);
			node.CompleteNode();

			await node.InnerCompletion.WaitAsync(TimeSpan.FromSeconds(10));
			Assert.Equal(new[] { 2, 4, 6 }, seen);
		}

		// An action that has already failed when it returns faults the node.
		[Fact]
		public async Task ActionNodeFaultsWhenItsActionHasAlreadyFailed()
		{
			var node = new AsyncActionNode<int>((item, options) => Task.FromException(new InvalidOperationException("failed")), Defaults2.Standard, DefaultFilters.FilterDefaults<int>.AcceptAll);

			await node.SendAsync(1, CompletionStatus.Pending);
			node.CompleteNode();

			await Assert.ThrowsAsync<InvalidOperationException>(() => node.InnerCompletion.WaitAsync(TimeSpan.FromSeconds(10)));
		}

		// While its latch is held, a surrogate node answers completion with its own action and does
		// not pass it to the node it wraps.
		[Fact]
		public async Task SurrogateRunsItsOwnCompletionWhileTheLatchIsHeld()
		{
			var inner = new AsyncActionNode<int>((item, options) => Task.CompletedTask, Defaults2.Standard, DefaultFilters.FilterDefaults<int>.AcceptAll);
			var latch = new AtomicLatch();
			latch.TryAcquire();
			int surrogateRuns = 0;
			var node = DataFlowNodes.CreateSurrogate<int>(inner, () => { surrogateRuns++; return Task.CompletedTask; }, e => Task.CompletedTask, latch);

			node.OnCompleted();

			await node.Completion.WaitAsync(TimeSpan.FromSeconds(10));
			Assert.Equal(1, surrogateRuns);
			Assert.False(inner.InnerCompletion.IsCompleted);
		}

		// A processor passes an error on as it is, without running its handler, and makes its
		// output of every value; the linked node gets both, in order.
		[Fact]
		public async Task ProcessorPassesErrorsOnAndTransformsValues()
		{
			int calls = 0;
			var processor = new DataflowProcessor<int, int, Unit>((item, state) =>
			{
				calls++;
				return Task.FromResult(OutputBuilder.CreateSingle<AsyncResult<int>, Unit>(state, DeferredExtensions.Success(item.Value * 2)));
			});
			var received = new List<AsyncResult<int>>();
			var sink = new AsyncActionNode<AsyncResult<int>>((item, options) => { received.Add(item); return Task.CompletedTask; }, Defaults2.Sink, DefaultFilters.FilterDefaults<AsyncResult<int>>.AcceptAll);
			processor.LinkTo(sink);

			await processor.SendAsync(ErrorFactory.IllegalParameter("bad"), CompletionStatus.Pending);
			await processor.SendAsync(21, CompletionStatus.Pending);
			processor.CompleteNode();
			await sink.InnerCompletion.WaitAsync(TimeSpan.FromSeconds(10));

			Assert.Equal(1, calls);
			Assert.Equal(2, received.Count);
			Assert.Equal(AlertDescription3.IllegalParameter, received[0].Error.Alert.GetValue().Description);
			Assert.Equal(42, received[1].Value);
		}

		// The handshake steps are chained in query syntax: the first error ends the chain, is the
		// result, and no later step runs.
		[Fact]
		public void FirstErrorEndsAChainOfSteps()
		{
			int laterSteps = 0;
			Func<int, AsyncResult<int>> later = value => { laterSteps++; return value; };

			AsyncResult<int> result =
				from a in DeferredExtensions.FromResult(1)
				from b in DeferredExtensions.Fail<int>(ErrorFactory.IllegalParameter("step 2"))
				from c in later(a)
				select a + b + c;

			Assert.True(result.IsFailure);
			Assert.Equal(AlertDescription3.IllegalParameter, result.Error.Alert.GetValue().Description);
			Assert.Equal(0, laterSteps);
			Assert.Equal(6, (from a in DeferredExtensions.FromResult(1) from b in later(2) let c = 3 select a + b + c).Value);
		}

		// Application data that arrives for a pending read with a buffer is copied into that
		// buffer, and the read completes with the number of bytes copied.
		[Fact]
		public async Task ApplicationDataFillsThePendingReadsBuffer()
		{
			Func<object, CallOptions, Task> none = (item, options) => Task.CompletedTask;
			var channel = new TlsDataFlowChannel(new ChannelConfiguration(1,
				new AsyncActionNode<AsyncResult<BufferedFlight>>(none, Defaults2.Standard, DefaultFilters.FilterDefaults<AsyncResult<BufferedFlight>>.AcceptAll),
				new AsyncActionNode<AsyncResult<SendRequest>>(none, Defaults2.Standard, DefaultFilters.FilterDefaults<AsyncResult<SendRequest>>.AcceptAll),
				new AsyncActionNode<object>(none, Defaults2.Standard, DefaultFilters.FilterDefaults<object>.AcceptAll),
				() => Task.CompletedTask, request => CompletionStatus.Pending, null,
				new ChannelSettings(AlertLevel.Client, TimeoutOptions.Infinite, Segment<ProtocolVersion>.Empty, new ResourceSet()), LogDefaults.Null));
			channel.StartNodes();

			var buffer = new byte[8];
			var read = new ResultSource<int>();
			var flight = new BufferedFlight((Segment<byte>)buffer, 1, 5000, Optional<ChannelStateBase>.None, read, CancellationToken.None, new CancellationTokenSource(), 0, false);
			flight.AddRecord(new DeserializeRecordResult(ProtectionKind.PayloadOnly, Segment<byte>.Empty, (Segment<byte>)new byte[] { 1, 2, 3 }, Segment<byte>.Empty, ContentType.ApplicationData, true, Optional<FragmentInfo>.None, 0));
			await channel.AcceptVisitor((IFlight)flight);

			Assert.Equal(3, await read.Task.WaitAsync(TimeSpan.FromSeconds(10)));
			Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 0, 0, 0 }, buffer);

			// A handshake record (such as a ticket) leaves a read with a buffer waiting for data.
			read = new ResultSource<int>();
			flight = new BufferedFlight((Segment<byte>)buffer, 1, 5000, Optional<ChannelStateBase>.None, read, CancellationToken.None, new CancellationTokenSource(), 0, false);
			flight.AddRecord(new DeserializeRecordResult(ProtectionKind.Parsed, (Segment<byte>)new byte[9], (Segment<byte>)new byte[4], Segment<byte>.Empty, ContentType.Handshake, true, Optional<FragmentInfo>.None, 0));
			await channel.AcceptVisitor((IFlight)flight);
			Assert.False(read.Task.IsCompleted);
		}
	}
}

/*
 * Keeps a PSK session store bounded. Each ticket the base service stores is also appended to a
 * thread-safe list. Once that list grows past maxItems plus tolerance, a background sweeper drops
 * expired and early-data tickets. It then takes entries off the front of the list until at most
 * maxItems remain, removing each one from the base Sessions dictionary as well. An atomic flag
 * keeps a second sweeper from starting while one runs. Dispose cancels the sweeper, waits for it
 * and clears the list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Rebex.Utils.Functional;

internal class BoundedSessionCache
	: DelegatingPskService
{
	private readonly int _maxItems;
	private readonly int _maxItemsTolerance;
	/// <summary>
	/// This is the sweep threshold. For example, maxItems 100 and tolerance 20 start a sweep when
	/// the 121st ticket is stored, and the sweep trims the list back to 100.
	/// </summary>
	private readonly int totalMaxItems;
	private readonly ThreadSafeList<PskSessionTicket> _sessions;
	private Task _janitorTask;
	/// <summary>
	/// StartSweeper acquires this flag and the sweeper's finally block releases it, so a cancelled
	/// or failed sweep still lets the next one start.
	/// </summary>
	private readonly AtomicFlag _isJanitorRunning;
	private readonly CancellationTokenSource _janitorCancellationToken;

	private static readonly Func<object, Unit> SweeperFunc = act =>
		{
			var state = (BoundedSessionCache) act;
			try
			{
				var pool = state._sessions;
				var sessionsById = state.Sessions;
				CancellationToken token = state._janitorCancellationToken.Token;
				token.ThrowIfCancellationRequested();

				// Each removal looks up the dictionary with a Guid built from the ticket's backing
				// array.
				EnumerableExtensions.ForEach(
					sessionsById.Values.Where(row => row.IsExpired || row.EarlyDataEnabled),
					row =>
					{
						PskSessionTicket removed;
						sessionsById.TryRemove(new Guid(row.NewSessionTicket.Ticket.Array), out removed);
						pool.Remove(row);
					});

				// Cancellation is checked on every pass, so Dispose can stop a long trim between
				// removals.
				while (pool.Count > state._maxItems)
				{
					token.ThrowIfCancellationRequested();

					var oldest = pool.TakeFirst().GetValue();
					PskSessionTicket dropped;
					sessionsById.TryRemove(new Guid(oldest.NewSessionTicket.Ticket.Array), out dropped);
				}
			}
			catch (OperationCanceledException)
			{
				// ignore
			}
			catch (Exception)
			{
				// unexpected exception
			}
			finally
			{
				// reset flag
				state._isJanitorRunning.TryRelease();
			}

			return Unit.Default;
		};

	public BoundedSessionCache(CacheOwner p_context, int p_maxItems, int p_maxItemsTolerance)
		: base(p_context)
	{
		if (p_maxItems <= 0)
			throw new ArgumentOutOfRangeException("maxItems");
		if (p_maxItemsTolerance < 0)
			throw new ArgumentOutOfRangeException("maxItemsTolerance");

		_maxItems = p_maxItems;
		_maxItemsTolerance = p_maxItemsTolerance;
		totalMaxItems = _maxItems + _maxItemsTolerance;
		_sessions = new ThreadSafeList<PskSessionTicket>();
		// The task starts out completed so that Dispose can wait on it even when no sweep has ever
		// run.
		_janitorTask = CompletedTasks.Completed;
		_janitorCancellationToken = new CancellationTokenSource();
		_isJanitorRunning = new AtomicFlag();
	}

	public override PskSessionTicket StoreSession(ServerSessionData p_sessionData, HandshakeStateBase p_state)
	{
		var session = base.StoreSession(p_sessionData, p_state);

		_sessions.Add(session);

		if (_sessions.Count > totalMaxItems)
			StartSweeper();

		return session;
	}

	public override Optional<PskSessionTicket> RemoveSession(DataBuffer<byte> p_sessionId)
	{
		var session = base.RemoveSession(p_sessionId);

		if (session.HasValue)
			_sessions.Remove(session.GetValue());

		return session;
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);

		// Cancelling before waiting makes a running sweeper exit at its next check, and the list
		// is cleared only after the sweeper has stopped.
		_janitorCancellationToken.Cancel();

		FuncUtils.WithTaskExceptionGuard(new Func<Task>(GetSweeperTask)).Wait();

		_sessions.Clear();
	}

	private void StartSweeper()
	{
		if (!_isJanitorRunning.TryAcquire())
			return;

		_janitorTask = CompletedTasks.StartNew<Unit>(SweeperFunc, this);
	}

	private Task GetSweeperTask()
	{
		return _janitorTask;
	}
}

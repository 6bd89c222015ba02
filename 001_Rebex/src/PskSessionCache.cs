using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Utils.Functional;

/// <summary>
/// Decorator of <see cref="IPskServiceCore"/> which manages the size of the session ticket cache.
/// </summary>
internal class PskSessionCache : ServerPskServiceWrapper
{
    private readonly int maxItems;
    private readonly int maxItemsTolerance;

    // The task that cleans the session ticket cache. Stored in a field in order to avoid erroneous concurrent execution.
    private readonly ExceptionHolder<SessionTicket> serverPskSessionTicketList;
    private Task taskClean;

    // Synchronization object. Prevents simultaneous execution of the clean task.
    private readonly AtomicLatch cleanTaskLock;

    // Cancellation token to cancel the clean task if this instance is disposed.
    private readonly CancellationTokenSource taskCancellationTokenSource;
    private readonly int sessionTicketCountMaximumTolerance;

    /// <summary>
    /// Creates an instance of the PskSessionCache class.
    /// </summary>
    /// <param name="maxItems">Specifies the maximum number of stored sessions.</param>
    /// <param name="maxItemsTolerance">
    /// Specifies how many sessions above <paramref name="maxItems"/> may be stored before a cleanup starts.
    /// If the number of sessions exceeds the maximal tolerance limit, the oldest entries are deleted to make
    /// room for new ones.
    /// </param>
    /// <param name="pskService">The <see cref="IPskServiceCore"/> implementation to decorate.</param>
    public PskSessionCache(
        IPskServiceCore pskService,
        int maxItems,
        int maxItemsTolerance)
        : base(pskService)
    {
        if (maxItems <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxItems));
        if (maxItemsTolerance < 0)
            throw new ArgumentOutOfRangeException(nameof(maxItemsTolerance));

        this.maxItems = maxItems;
        this.maxItemsTolerance = maxItemsTolerance;
        serverPskSessionTicketList = new ExceptionHolder<SessionTicket>();
        taskClean = CompletedTasks.Completed;
        cleanTaskLock = new AtomicLatch();
        taskCancellationTokenSource = new CancellationTokenSource();
        // Cleanup starts only once the list holds more than maxItems plus the tolerance; for
        // example 100 and 20 give a trigger at 121 tickets.
        sessionTicketCountMaximumTolerance = this.maxItems + this.maxItemsTolerance;
    }

    /// <inheritdoc/>
    public override SessionTicket StoreSession(
        SessionId originalSessionData,
        ChannelStateBase keySchedule)
    {
        var sessionTicket = base.StoreSession(originalSessionData, keySchedule);
        // Tickets are tracked in store order, so the first entry in the list is the oldest one and
        // is evicted first.
        serverPskSessionTicketList.Add(sessionTicket);

        // The check runs after the add, so the ticket that crosses the limit is counted, and
        // StartCleanTask may be called on every store past it.
        if (serverPskSessionTicketList.Count > sessionTicketCountMaximumTolerance)
            StartCleanTask();

        return sessionTicket;
    }

    /// <inheritdoc/>
    public override Optional<SessionTicket> FindSession(Segment<byte> identity)
    {
        var result = base.FindSession(identity);

        // A found ticket leaves the eviction list, while the dictionary entry is left in place; a
        // later cleanup removes it once it is in use or expired.
        if (result.HasValue)
            serverPskSessionTicketList.Remove(result.GetValue());

        return result;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // Cancelling first lets a running cleanup stop at its next token check instead of trimming
        // the whole list.
        taskCancellationTokenSource.Cancel();

        // Wait for the oldest entries cleanup task to finish.
        FuncUtils.WithTaskExceptionGuard(new Func<Task>(GetCleanTask)).Wait();

        // The list is cleared only after the cleanup task has finished, so the two never run over
        // it at the same time.
        serverPskSessionTicketList.Clear();
    }

    private void StartCleanTask()
    {
        // Only one cleanup runs at a time; a store that loses the latch returns at once and relies
        // on the running task.
        if (!cleanTaskLock.TryAcquire())
            return;

        taskClean = CompletedTasks.Run<Unit>(CleanFunc, this);
    }

    private static Unit Clean(object state)
    {
        var psm = (PskSessionCache) state;

        try
        {
            var sessionTicketList = psm.serverPskSessionTicketList;
            var serverPskSessionTicketDictionary = psm.Sessions;

            var cancellationToken = psm.taskCancellationTokenSource.Token;

            cancellationToken.ThrowIfCancellationRequested();

            // Expired and used tickets go first, which can bring the count under maxItems without
            // evicting any valid ticket.
            EnumerableExtensions.ForEach(
                serverPskSessionTicketDictionary.Values.Where(m => m.IsExpired || m.IsInUse),
                m =>
                {
                    // The dictionary key is a Guid built from the ticket bytes, so this relies on
                    // a ticket array being exactly 16 bytes.
                    serverPskSessionTicketDictionary.TryRemove(new Guid(m.NewSessionTicket.Ticket.Array), out _);
                    sessionTicketList.Remove(m);
                });

            // The list is trimmed to maxItems and not to the tolerance limit, which leaves room
            // for maxItemsTolerance new tickets before the next cleanup.
            while (sessionTicketList.Count > psm.maxItems)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // GetValue assumes the list is not empty; the loop condition only guarantees that
                // if nothing else removes entries at the same time.
                var sessionTicket = sessionTicketList.TryTakeFirst().GetValue();

                var guid = new Guid(sessionTicket.NewSessionTicket.Ticket.Array);
                serverPskSessionTicketDictionary.TryRemove(guid, out _);
            }
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        catch (Exception)
        {
            // ignore
        }
        finally
        {
            // The latch is released on every path, including cancellation and errors, so a later
            // store can start a new cleanup.
            psm.cleanTaskLock.TryRelease();
        }

        return Unit.Default;
    }

    /// <summary>
    /// A cached static delegate with the instance passed as state means no closure is allocated per
    /// cleanup.
    /// </summary>
    private static readonly Func<object, Unit> CleanFunc = Clean;

    private Task GetCleanTask() => taskClean;
}

/*
 * Tracks one asynchronous data operation: its direction, buffer, connection id, id, cancellation
 * source and token, timeout, and a TaskCompleter whose task is exposed as Completion. The Complete
 * overloads and Reset settle that task through ResultSource. Faults go into an exception list
 * created on the first fault. A pending counter, starting at 1, moves with Acquire, AddPending and
 * ReleaseOne and keeps its highest value in PeakCount, all with Interlocked operations. Initialize
 * fills every field and can be called on an instance built by the protected constructor.
 * ResetState, Finish and the OnReset and OnFinish hooks give subclasses reuse points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


internal class DataRequest : AsyncState2
{
    
    private ThreadSafeList<Exception> exceptions;
    
    private int peakCount;
    
    private int pendingCount;
    
    private int connectionId;
    
    private TaskCompleter<int> resultSource;
    
    private CancellationTokenSource cancellationSource;
    
    private TimeSpan timeout;
    
    private MessageDirection state;
    
    private CancellationToken cancellationToken;
    
    private long id;
    
    private Task<int> completion;
    
    private DataBuffer<byte> buffer;
    
    /// <summary>
    /// Uses a fresh TaskCompleter, no cancellation token and a timeout of -1 ms, meaning infinite.
    /// </summary>
    public DataRequest(MessageDirection direction, DataBuffer<byte> buffer, int connectionId, long id, CancellationTokenSource dataFlowCts)
        : 
            this(direction, buffer, new TaskCompleter<int>(), connectionId, id, CancellationToken.None, dataFlowCts, -1)
    {
    }
    
    public DataRequest(MessageDirection direction, DataBuffer<byte> buffer, TaskCompleter<int> resultSource, int connectionId, long id, CancellationToken cancellationToken, CancellationTokenSource dataFlowCts, int timeoutInMs = -1)
    {
        this.Initialize(direction, buffer, resultSource, connectionId, id, cancellationToken, dataFlowCts, timeoutInMs);
    }
    
    /// <summary>
    /// Leaves every field unset except State; Initialize must run before Completion, Buffer or
    /// ToString are used.
    /// </summary>
    protected DataRequest() : 
            base()
    {
        this.State = MessageDirection.None;
    }
    
    public int ConnectionId
    {
        get
        {
            return this.connectionId;
        }
        
        private set
        {
            this.connectionId = value;
        }
    }
    
    public TaskCompleter<int> ResultSource
    {
        get
        {
            return this.resultSource;
        }
        
        private set
        {
            this.resultSource = value;
        }
    }
    
    public CancellationTokenSource CancellationSource
    {
        get
        {
            return this.cancellationSource;
        }
        
        private set
        {
            this.cancellationSource = value;
        }
    }
    
    public virtual void Complete(Either<Exception, int> outcome)
    {
        // An Either holding an exception faults the task; one holding an int completes it with
        // that value.
        outcome.Match<bool>(this.TrySetFault, this.TrySetValue);
    }
    
    public virtual void Complete(Exception exception)
    {
        this.ResultSource.TrySetException(exception);
    }
    
    public void Complete(int result)
    {
        this.ResultSource.TrySetResult(result);
    }
    
    /// <summary>
    /// Reset settles the task as canceled through ResultSource.TrySetCanceled.
    /// </summary>
    public virtual void Reset()
    {
        this.ResultSource.TrySetCanceled();
    }
    
    public virtual void RecordFault(Exception exception)
    {
        if ((exception == null))
        {
            throw new System.ArgumentNullException("exception");
        }
        // Installs the list only while the field is still null, so threads racing on their first
        // fault all add to the same list. A losing thread's newly built list is simply discarded.
        Interlocked.CompareExchange(ref this.exceptions, new ThreadSafeList<Exception>(), null);
        this.exceptions.Add(exception);
    }
    
    public virtual bool HasFault()
    {
        return (this.GetExceptions() != null);
    }
    
    public virtual Optional<Exception> FirstException
    {
        get
        {
            return (Optional<Exception>)this.Exceptions.FirstOrDefault();
        }
    }
    
    /// <summary>
    /// count may be negative to lower the pending number; the peak is only ever raised.
    /// </summary>
    public int AddPending(int count)
    {
        int current = Interlocked.Add(ref this.pendingCount, count);
        this.UpdatePeak(current);
        return current;
    }
    
    public int ReleaseOne()
    {
        return Interlocked.Decrement(ref this.pendingCount);
    }
    
    public TimeSpan Timeout
    {
        get
        {
            return this.timeout;
        }
        
        private set
        {
            this.timeout = value;
        }
    }
    
    /// <summary>
    /// Returns an array copy, so callers can enumerate it while other threads keep recording
    /// faults.
    /// </summary>
    public IEnumerable<Exception> Exceptions
    {
        get
        {
            ThreadSafeList<Exception> recorded = this.GetExceptions();
            if ((recorded == null))
            {
                return System.Linq.Enumerable.Empty<Exception>();
            }
            return recorded.ToArray();
        }
    }
    
    public int PeakCount
    {
        get
        {
            // A compare-exchange of -1 against -1 writes only when the value is already -1, so it
            // never changes the counter. It serves as an atomic read.
            return Interlocked.CompareExchange(ref this.peakCount, -1, -1);
        }
    }
    
    public MessageDirection State
    {
        get
        {
            return this.state;
        }
        
        private set
        {
            this.state = value;
        }
    }
    
    public CancellationToken CancellationToken
    {
        get
        {
            return this.cancellationToken;
        }
        
        private set
        {
            this.cancellationToken = value;
        }
    }
    
    public long Id
    {
        get
        {
            return this.id;
        }
        
        private set
        {
            this.id = value;
        }
    }
    
    public virtual Task<int> Completion
    {
        get
        {
            return this.completion;
        }
        
        private set
        {
            this.completion = value;
        }
    }
    
    public DataBuffer<byte> Buffer
    {
        get
        {
            return this.buffer;
        }
        
        private set
        {
            this.buffer = value;
        }
    }
    
    public bool IsBufferEmpty
    {
        get
        {
            return this.Buffer.IsEmpty;
        }
    }
    
    public int PendingCount
    {
        get
        {
            return Interlocked.CompareExchange(ref this.pendingCount, -1, -1);
        }
    }
    
    public int Acquire()
    {
        int current = Interlocked.Increment(ref this.pendingCount);
        this.UpdatePeak(current);
        return current;
    }
    
    public override string ToString()
    {
        return StringFormatter.Format("DataRequest - Id: {0}, Type: {1}, ConnectionId: {2}, Task.IsCompleted: {3}", new object[] { this.Id, TlsValueHelpers.GetMessageDirectionName(this.State), this.ConnectionId, this.Completion.IsCompleted });
    }
    
    public void Finish()
    {
        this.OnFinish();
    }
    
    public void ResetState()
    {
        this.State = MessageDirection.None;
        this.OnReset();
    }
    
    /// <summary>
    /// timeoutInMs of -1 becomes the -1 ms TimeSpan used for an infinite timeout; anything below -1
    /// is rejected. A null resultSource is replaced by a new TaskCompleter, and Completion is taken
    /// from whichever completer ends up stored.
    /// </summary>
    public void Initialize(MessageDirection direction, DataBuffer<byte> buffer, TaskCompleter<int> resultSource, int connectionId, long id, CancellationToken cancellationToken, CancellationTokenSource dataFlowCts, int timeoutInMs)
    {
        if ((dataFlowCts == null))
        {
            throw new System.ArgumentNullException("dataFlowCts");
        }
        if ((timeoutInMs < -1))
        {
            throw new System.ArgumentOutOfRangeException("timeoutInMs");
        }
        this.State = direction;
        this.Buffer = buffer;
        TaskCompleter<int> source = resultSource;
        if ((source == null))
        {
            source = new TaskCompleter<int>();
        }
        this.ResultSource = source;
        this.Id = id;
        this.CancellationSource = dataFlowCts;
        this.Timeout = System.TimeSpan.FromMilliseconds(timeoutInMs);
        this.ConnectionId = connectionId;
        this.CancellationToken = cancellationToken;
        // Each initialization starts the counter at 1 and the peak at the same value, discarding
        // counts from an earlier use of the instance.
        this.pendingCount = 1;
        this.peakCount = this.pendingCount;
        this.Completion = this.ResultSource.Task;
    }
    
    protected virtual void OnReset()
    {
    }
    
    protected virtual void OnFinish()
    {
    }
    
    private ThreadSafeList<Exception> GetExceptions()
    {
        // With NoExceptions as both value and comparand, the field changes only when it already
        // holds NoExceptions, so this is an atomic read. It returns null until RecordFault has
        // run.
        return Interlocked.CompareExchange(ref this.exceptions, NoExceptions, NoExceptions);
    }
    
    /// <summary>
    /// Compare-and-swap loop that raises the peak. Example: peak 3 and value 5 try to swap in 5. If
    /// another thread set 4 in between, the loop retries from 4. If another thread set 6, the loop
    /// stops because 6 &gt; 5.
    /// </summary>
    private void UpdatePeak(int value)
    {
        int current = this.PeakCount;
        while ((current <= value))
        {
            int previous = Interlocked.CompareExchange(ref this.peakCount, value, current);
            if ((previous == current))
            {
                return;
            }
            current = previous;
        }
    }
    
    private static readonly ThreadSafeList<Exception> NoExceptions = new ThreadSafeList<Exception>();

    private bool TrySetFault(Exception exception)
    {
        return this.ResultSource.TrySetException(exception);
    }
    
    private bool TrySetValue(int result)
    {
        return this.ResultSource.TrySetResult(result);
    }
}

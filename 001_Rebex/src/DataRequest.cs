using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Carries one transfer request through the data flow: its result source, a reference count with
/// its peak, recorded errors, and the cancellation and timeout it was created with.
/// </summary>
internal class DataRequest : DataRequestBase
{
    /// <summary>
    /// Shared sentinel that GetExceptions passes to CompareExchange as both value and comparand, so
    /// the read never replaces the field.
    /// </summary>
    private static readonly ExceptionHolder<Exception> noExceptions = new ExceptionHolder<Exception>();

    /// <summary>
    /// Null until the first SetError, so requests that never fail allocate no holder.
    /// </summary>
    private ExceptionHolder<Exception> exceptions;

    /// <summary>
    /// Highest reference count reached so far; only ever raised, never lowered by Release.
    /// </summary>
    private int resultCode;

    private int refCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataRequest"/> class.
    /// </summary>
    /// <param name="requestType">Type of the request.</param>
    /// <param name="data">The raw data.</param>
    /// <param name="connectionId">The connection identifier.</param>
    /// <param name="id">The identifier.</param>
    /// <param name="dataFlowCts">The data flow cancellation token source.</param>
    public DataRequest(DataRequestKind requestType, Segment<byte> data, int connectionId, long id, CancellationTokenSource dataFlowCts)
        : this(requestType, data, new ResultSource<int>(), connectionId, id, CancellationToken.None, dataFlowCts, -1)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataRequest"/> class.
    /// </summary>
    /// <param name="requestType">Type of the request.</param>
    /// <param name="data">The raw data.</param>
    /// <param name="buffer">The result source.</param>
    /// <param name="connectionId">The connection identifier.</param>
    /// <param name="id">The identifier.</param>
    /// <param name="cancellationToken">The external cancellation token.</param>
    /// <param name="dataFlowCts">The data flow cancellation token source.</param>
    /// <param name="timeoutInMs">The timeout in milliseconds.</param>
    public DataRequest(DataRequestKind requestType, Segment<byte> data, ResultSource<int> buffer, int connectionId, long id, CancellationToken cancellationToken, CancellationTokenSource dataFlowCts, int timeoutInMs = -1)
    {
        Initialize(requestType, data, buffer, connectionId, id, cancellationToken, dataFlowCts, timeoutInMs);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DataRequest"/> class.
    /// </summary>
    protected DataRequest()
    {
        RequestType = DataRequestKind.Unknown;
    }

    /// <summary>
    /// Gets the connection identifier.
    /// </summary>
    public int ConnectionId { get; private set; }

    /// <summary>
    /// Gets the result source.
    /// </summary>
    public ResultSource<int> Buffer { get; private set; }

    /// <summary>
    /// Gets the data flow cancellation token source.
    /// </summary>
    public CancellationTokenSource CancellationSource { get; private set; }

    /// <summary>
    /// Passes the failure or the value to the result source.
    /// </summary>
    /// <param name="result">The result.</param>
    public virtual void HandleFailure(ErrorRouter<Exception, int> result)
    {
        // Exactly one of the two callbacks runs, depending on whether the router holds an
        // exception or a value.
        result.Match<bool>(SetBufferException, SetBufferResult);
    }

    /// <summary>
    /// Fails the result with the specified exception.
    /// </summary>
    /// <param name="exception">The exception.</param>
    public virtual void SetException(Exception exception)
    {
        // TrySet is used so a result source that is already completed is left unchanged instead of
        // throwing.
        Buffer.TrySetException(exception);
    }

    /// <summary>
    /// Sets the result value.
    /// </summary>
    /// <param name="value">The value.</param>
    public void PushValue(int value)
    {
        Buffer.TrySetResult(value);
    }

    /// <summary>
    /// Cancels the result.
    /// </summary>
    public virtual void Complete()
    {
        // Completing here means cancelling the result, not setting a value; callers awaiting
        // Completion see a cancelled task.
        Buffer.TrySetCanceled();
    }

    /// <summary>
    /// Records an exception.
    /// </summary>
    /// <param name="exception">The exception.</param>
    public virtual void SetError(Exception exception)
    {
        if (exception == null)
        {
            throw new ArgumentNullException(nameof(exception));
        }

        // Creates the holder only if none exists yet; when two threads race, the loser's new
        // holder is discarded and both add to the winner's.
        Interlocked.CompareExchange(ref exceptions, new ExceptionHolder<Exception>(), null);
        exceptions.Add(exception);
    }

    /// <summary>
    /// Determines whether any exception was recorded.
    /// </summary>
    public virtual bool HasException()
    {
        // True once any SetError has run, because the holder field stays non-null after it is
        // first created.
        return GetExceptions() != null;
    }

    /// <summary>
    /// Gets the first recorded exception.
    /// </summary>
    public virtual Optional<Exception> FirstException => (Optional<Exception>)Exceptions.FirstOrDefault();

    /// <summary>
    /// Adds the specified number of references.
    /// </summary>
    /// <param name="count">The count.</param>
    /// <returns>The new reference count.</returns>
    public int AddRefs(int count)
    {
        // A negative count lowers the reference count; the peak is still only raised, so
        // ResultCode keeps the earlier maximum.
        int value = Interlocked.Add(ref refCount, count);
        UpdateResultCode(value);
        return value;
    }

    /// <summary>
    /// Releases one reference.
    /// </summary>
    /// <returns>The new reference count.</returns>
    public int Release()
    {
        // Does not touch the peak, so ResultCode keeps the highest count even after the count
        // drops back.
        return Interlocked.Decrement(ref refCount);
    }

    /// <summary>
    /// Gets the timeout.
    /// </summary>
    public TimeSpan Timeout { get; private set; }

    /// <summary>
    /// Gets the recorded exceptions.
    /// </summary>
    public IEnumerable<Exception> Exceptions
    {
        get
        {
            ExceptionHolder<Exception> holder = GetExceptions();
            if (holder == null)
            {
                return Enumerable.Empty<Exception>();
            }

            // Returns a snapshot array so callers can enumerate while other threads keep adding
            // errors.
            return holder.ToArray();
        }
    }

    /// <summary>
    /// Gets the highest reference count reached.
    /// </summary>
    public int ResultCode => Interlocked.CompareExchange(ref resultCode, -1, -1);

    /// <summary>
    /// Gets the type of the request.
    /// </summary>
    public DataRequestKind RequestType { get; private set; }

    /// <summary>
    /// Gets the external cancellation token.
    /// </summary>
    public CancellationToken CancellationToken { get; private set; }

    /// <summary>
    /// Gets the identifier.
    /// </summary>
    public long Id { get; private set; }

    /// <summary>
    /// Gets the result task.
    /// </summary>
    public virtual Task<int> Completion { get; private set; }

    /// <summary>
    /// Gets the raw data.
    /// </summary>
    public Segment<byte> Data { get; private set; }

    /// <summary>
    /// Gets a value indicating whether this instance has raw data.
    /// </summary>
    public bool HasData => Data.HasData;

    /// <summary>
    /// Gets the reference count.
    /// </summary>
    public int RefCount => Interlocked.CompareExchange(ref refCount, -1, -1);

    /// <summary>
    /// Adds one reference.
    /// </summary>
    /// <returns>The new reference count.</returns>
    public int Retain()
    {
        int value = Interlocked.Increment(ref refCount);
        UpdateResultCode(value);
        return value;
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    public override string ToString() => StringFormatter.FormatString("DataRequest - Id: {0}, Type: {1}, ConnectionId: {2}, Task.IsCompleted: {3}",
            Id, TlsHelpers.GetTransferDirectionName(RequestType), ConnectionId, Completion.IsCompleted);

    /// <summary>
    /// Dispatches this instance.
    /// </summary>
    public void Dispatch() => OnDispatch();

    /// <summary>
    /// Resets this instance.
    /// </summary>
    public void Reset()
    {
        RequestType = DataRequestKind.Unknown;
        OnReset();
    }

    /// <summary>
    /// Sets the data.
    /// </summary>
    /// <param name="requestType">Type of the request.</param>
    /// <param name="data">The raw data.</param>
    /// <param name="buffer">The result source.</param>
    /// <param name="connectionId">The connection identifier.</param>
    /// <param name="id">The identifier.</param>
    /// <param name="cancellationToken">The external cancellation token.</param>
    /// <param name="dataFlowCts">The data flow cancellation token source.</param>
    /// <param name="timeoutInMs">The timeout in milliseconds.</param>
    public void Initialize(DataRequestKind requestType, Segment<byte> data, ResultSource<int> buffer, int connectionId, long id, CancellationToken cancellationToken, CancellationTokenSource dataFlowCts, int timeoutInMs)
    {
        if (dataFlowCts == null)
        {
            throw new ArgumentNullException(nameof(dataFlowCts));
        }
        if (timeoutInMs < -1)
        {
            throw new ArgumentOutOfRangeException(nameof(timeoutInMs));
        }

        RequestType = requestType;
        Data = data;
        // A null buffer gets a fresh result source, so Buffer and Completion are never null after
        // this call.
        Buffer = buffer ?? new ResultSource<int>();
        ConnectionId = connectionId;
        Id = id;
        CancellationToken = cancellationToken;
        // Completion is bound to this buffer's task; replacing Buffer later would not update it.
        Completion = Buffer.Task;
        // Every initialized request starts owning one reference, and the peak starts at that same
        // value.
        refCount = 1;
        resultCode = refCount;
        CancellationSource = dataFlowCts;
        // -1 is the only negative value allowed through the check above and yields a TimeSpan of
        // -1 ms, the usual infinite marker.
        Timeout = TimeSpan.FromMilliseconds(timeoutInMs);
    }

    /// <summary>
    /// Called when the request is recycled.
    /// </summary>
    protected virtual void OnReset()
    {
    }

    /// <summary>
    /// Called when the request is dispatched.
    /// </summary>
    protected virtual void OnDispatch()
    {
    }

    private ExceptionHolder<Exception> GetExceptions()
    {
        // Atomic read of the exception holder; returns null when no error was recorded.
        return Interlocked.CompareExchange(ref exceptions, noExceptions, noExceptions);
    }

    /// <summary>
    /// Raises resultCode to value with a compare-and-swap loop; stops when another thread has
    /// already stored something higher. Example: peak 3, value 5 stores 5; peak 7, value 5 leaves
    /// 7.
    /// </summary>
    private void UpdateResultCode(int value)
    {
        int current = ResultCode;
        while (current <= value)
        {
            int previous = Interlocked.CompareExchange(ref resultCode, value, current);
            if (previous == current)
            {
                return;
            }

            // Another thread changed the peak in between; retry against its value.
            current = previous;
        }
    }

    private bool SetBufferException(Exception exception) => Buffer.TrySetException(exception);

    private bool SetBufferResult(int value) => Buffer.TrySetResult(value);
}

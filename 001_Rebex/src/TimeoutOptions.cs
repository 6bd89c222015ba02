using System;

/// <summary>
/// Connect, send and receive timeouts; the Ms properties turn zero, negative or over-large values
/// into -1.
/// </summary>
internal class TimeoutOptions
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TimeoutOptions"/> class.
    /// </summary>
    /// <param name="connectTimeout">The connect timeout.</param>
    /// <param name="sendTimeout">The send timeout.</param>
    /// <param name="receiveTimeout">The receive timeout.</param>
    public TimeoutOptions(TimeSpan connectTimeout, TimeSpan sendTimeout, TimeSpan receiveTimeout)
    {
        ConnectTimeout = connectTimeout;
        SendTimeout = sendTimeout;
        ReceiveTimeout = receiveTimeout;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeoutOptions" /> class with an infinite receive timeout.
    /// </summary>
    /// <param name="connectTimeout">The connect timeout.</param>
    /// <param name="sendTimeout">The send timeout.</param>
    public TimeoutOptions(TimeSpan connectTimeout, TimeSpan sendTimeout)
        : this(connectTimeout, sendTimeout, NullDataTimeout())
    {
        // Repeats what the chained constructor already set; the receive timeout stays -1 ms.
        ConnectTimeout = connectTimeout;
        SendTimeout = sendTimeout;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeoutOptions"/> class.
    /// </summary>
    /// <param name="connectTimeout">The connect timeout in milliseconds.</param>
    /// <param name="sendTimeout">The send timeout in milliseconds.</param>
    /// <param name="receiveTimeout">The receive timeout in milliseconds.</param>
    public TimeoutOptions(int connectTimeout, int sendTimeout, int receiveTimeout)
        : this(TimeSpan.FromMilliseconds(connectTimeout), TimeSpan.FromMilliseconds(sendTimeout), TimeSpan.FromMilliseconds(receiveTimeout))
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeoutOptions"/> class with an infinite receive timeout.
    /// </summary>
    /// <param name="connectTimeout">The connect timeout in milliseconds.</param>
    /// <param name="sendTimeout">The send timeout in milliseconds.</param>
    public TimeoutOptions(int connectTimeout, int sendTimeout)
        : this(connectTimeout, sendTimeout, -1)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeoutOptions"/> class.
    /// </summary>
    /// <param name="timeout">The timeout.</param>
    public TimeoutOptions(TimeSpan timeout)
        : this(timeout, timeout, timeout)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="TimeoutOptions"/> class.
    /// </summary>
    /// <param name="timeout">The timeout in milliseconds.</param>
    public TimeoutOptions(int timeout)
        : this(timeout, timeout, timeout)
    {
    }

    /// <summary>
    /// Gets the connect timeout.
    /// </summary>
    public virtual TimeSpan ConnectTimeout { get; private set; }

    /// <summary>
    /// Gets the send timeout.
    /// </summary>
    public virtual TimeSpan SendTimeout { get; private set; }

    /// <summary>
    /// Gets the receive timeout.
    /// </summary>
    public virtual TimeSpan ReceiveTimeout { get; private set; }

    /// <summary>
    /// Gets the connect timeout in milliseconds.
    /// </summary>
    public virtual int ConnectTimeoutMs => GetTimeoutMilliseconds(ConnectTimeout);

    /// <summary>
    /// Gets the send timeout in milliseconds.
    /// </summary>
    public virtual int SendTimeoutMs => GetTimeoutMilliseconds(SendTimeout);

    /// <summary>
    /// Gets the receive timeout in milliseconds.
    /// </summary>
    public virtual int ReceiveTimeoutMs => GetTimeoutMilliseconds(ReceiveTimeout);

    /// <summary>
    /// Copies and overwrites timeouts with provided values. Any value that is null will be copied from this instance.
    /// </summary>
    /// <param name="connectTimeoutInMs">The connect timeout in ms.</param>
    /// <param name="sendTimeoutInMs">The send timeout in ms.</param>
    /// <param name="receiveTimeoutInMs">The receive timeout in ms.</param>
    /// <returns></returns>
    public TimeoutOptions WithOverrides(int? connectTimeoutInMs = null, int? sendTimeoutInMs = null, int? receiveTimeoutInMs = null)
    {
        // Null keeps this instance's value in milliseconds, already normalized, so a zero timeout
        // copies over as -1.
        int connectTimeout = connectTimeoutInMs != null ? connectTimeoutInMs.GetValueOrDefault() : ConnectTimeoutMs;
        int sendTimeout = sendTimeoutInMs != null ? sendTimeoutInMs.GetValueOrDefault() : SendTimeoutMs;
        int receiveTimeout = receiveTimeoutInMs != null ? receiveTimeoutInMs.GetValueOrDefault() : ReceiveTimeoutMs;

        return new TimeoutOptions(connectTimeout, sendTimeout, receiveTimeout);
    }

    /// <summary>
    /// Gets the timeout milliseconds, or -1 when the timeout is not positive or too large.
    /// </summary>
    /// <param name="timeout">The timeout.</param>
    /// <returns></returns>
    private int GetTimeoutMilliseconds(TimeSpan timeout)
    {
        double milliseconds = timeout.TotalMilliseconds;
        // Zero maps to -1 too, so a zero timeout reads the same as infinite. Example: 0 ms and 3e9
        // ms both give -1; 1500.7 ms gives 1500 through truncation.
        if (milliseconds <= 0 || timeout.TotalMilliseconds > int.MaxValue)
        {
            return -1;
        }

        return (int)timeout.TotalMilliseconds;
    }

    private static TimeSpan NullDataTimeout()
    {
        return TimeSpan.FromMilliseconds(-1);
    }

    /// <summary>
    /// Represents infinite timeouts.
    /// </summary>
    public static TimeoutOptions Infinite = new TimeoutOptions(-1);
}

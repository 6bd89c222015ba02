using System;

/// <summary>
/// Timeout settings whose values can be overridden after construction.
/// Overridden values take precedence over the values given to the constructor.
/// </summary>
internal class DelegatingTimeouts : TimeoutSettings
{
    /// <summary>
    /// Settings applied after construction, or null if nothing was applied yet.
    /// </summary>
    private TimeoutSettings overrides;

    public DelegatingTimeouts(TimeSpan readTimeout,
        TimeSpan writeTimeout,
        TimeSpan connectTimeout) : base(readTimeout, writeTimeout, connectTimeout)
    {
    }

    public DelegatingTimeouts(TimeSpan readTimeout, TimeSpan writeTimeout) : base(readTimeout, writeTimeout)
    {
    }

    public DelegatingTimeouts(int readTimeoutMs,
        int writeTimeoutMs,
        int connectTimeoutMs) : base(readTimeoutMs, writeTimeoutMs, connectTimeoutMs)
    {
    }

    public DelegatingTimeouts(int readTimeoutMs, int writeTimeoutMs) : base(readTimeoutMs, writeTimeoutMs)
    {
    }

    public DelegatingTimeouts(TimeSpan timeout) : base(timeout)
    {
    }

    public DelegatingTimeouts(int timeoutMs) : base(timeoutMs)
    {
    }

    /// <summary>
    /// Gets the read timeout.
    /// </summary>
    public override TimeSpan ReadTimeout
    {
        get
        {
            // A non-null overrides object wins for every property, so a partial override never
            // mixes with the constructor values per field.
            if (overrides != null) return overrides.ReadTimeout;
            return base.ReadTimeout;
        }
    }

    /// <summary>
    /// Gets the write timeout.
    /// </summary>
    public override TimeSpan WriteTimeout
    {
        get
        {
            if (overrides != null) return overrides.WriteTimeout;
            return base.WriteTimeout;
        }
    }

    /// <summary>
    /// Gets the connect timeout.
    /// </summary>
    public override TimeSpan ConnectTimeout
    {
        get
        {
            if (overrides != null) return overrides.ConnectTimeout;
            return base.ConnectTimeout;
        }
    }

    /// <summary>
    /// Gets the read timeout in milliseconds.
    /// </summary>
    public override int ReadTimeoutMs
    {
        get
        {
            if (overrides != null) return overrides.ReadTimeoutMs;
            return base.ReadTimeoutMs;
        }
    }

    /// <summary>
    /// Gets the read timeout in milliseconds, or -1 (infinite) if it is not positive.
    /// </summary>
    public int ReceiveTimeoutOrInfinite
    {
        get
        {
            // Zero or negative is reported as -1. For example, 0 becomes -1 and 30000 stays 30000.
            if (overrides != null) return PositiveOrInfinite(overrides.ReadTimeoutMs);
            return PositiveOrInfinite(base.ReadTimeoutMs);
        }
    }

    /// <summary>
    /// Gets the write timeout in milliseconds.
    /// </summary>
    public override int WriteTimeoutMs
    {
        get
        {
            if (overrides != null) return overrides.WriteTimeoutMs;
            return base.WriteTimeoutMs;
        }
    }

    /// <summary>
    /// Gets the write timeout in milliseconds, or -1 (infinite) if it is not positive.
    /// </summary>
    public int ConnectTimeoutOrInfinite
    {
        get
        {
            // This reads the write timeout, not the connect timeout, in both branches.
            if (overrides != null) return PositiveOrInfinite(overrides.WriteTimeoutMs);
            return PositiveOrInfinite(base.WriteTimeoutMs);
        }
    }

    /// <summary>
    /// Gets the connect timeout in milliseconds.
    /// </summary>
    public override int ConnectTimeoutMs
    {
        get
        {
            if (overrides != null) return overrides.ConnectTimeoutMs;
            return base.ConnectTimeoutMs;
        }
    }

    /// <summary>
    /// Overrides the read and write timeouts.
    /// </summary>
    /// <param name="milliseconds">
    /// Timeout in milliseconds; zero or -1 means infinite.
    /// </param>
    public void ApplyBothTimeouts(int milliseconds)
    {
        // Every Apply method replaces the whole overrides object, so after the first call all
        // getters, connect timeout included, read from overrides and never from the constructor
        // values again.
        int fixedMilliseconds = FixTimeout(milliseconds);
        // The first override is derived from this instance, so unchanged slots start from the
        // constructor values; later ones build on the previous overrides. Null marks a slot this
        // call does not change.
        overrides = (overrides == null ? WithTimeouts(fixedMilliseconds, fixedMilliseconds, null) : overrides.WithTimeouts(fixedMilliseconds, fixedMilliseconds, null));
    }
    /// <summary>
    /// Overrides the read timeout.
    /// </summary>
    /// <param name="milliseconds">
    /// Timeout in milliseconds; zero or -1 means infinite.
    /// </param>
    public void ApplyPrimaryTimeout(int milliseconds)
    {
        int fixedMilliseconds = FixTimeout(milliseconds);
        overrides = (overrides == null ? WithTimeouts(fixedMilliseconds, null, null) : overrides.WithTimeouts(fixedMilliseconds, null, null));
    }
    /// <summary>
    /// Overrides the write timeout.
    /// </summary>
    /// <param name="milliseconds">
    /// Timeout in milliseconds; zero or -1 means infinite.
    /// </param>
    public void ApplySecondaryTimeout(int milliseconds)
    {
        int fixedMilliseconds = FixTimeout(milliseconds);
        overrides = (overrides == null ? WithTimeouts(null, fixedMilliseconds, null) : overrides.WithTimeouts(null, fixedMilliseconds, null));
    }

    /// <summary>
    /// Normalizes a timeout: non-positive values become -1 (infinite),
    /// values below one second are raised to one second.
    /// </summary>
    /// <param name="milliseconds">
    /// Timeout in milliseconds.
    /// </param>
    private static int FixTimeout(int milliseconds)
    {
        int fixedMilliseconds = milliseconds;
        // -1 is the infinite marker. It is also the lowest value accepted.
        const int maxMilliseconds = -1;

        // Only -1 is accepted below zero. For example, -5 throws, 0 becomes -1 (infinite), 250
        // becomes 1000, and 5000 is kept as is.
        if (milliseconds < maxMilliseconds)
            throw ArgumentHelper.OutOfRange("value", milliseconds, "Timeout is out of range of valid values.");
        else if (milliseconds <= 0)
            fixedMilliseconds = maxMilliseconds;
        else if (milliseconds < 1000)
            fixedMilliseconds = 1000;

        return fixedMilliseconds;
    }

    /// <summary>
    /// Returns the given value if it is positive, otherwise -1 (infinite).
    /// </summary>
    /// <param name="milliseconds">
    /// Timeout in milliseconds.
    /// </param>
    public static int PositiveOrInfinite(int milliseconds)
    {
        // Zero counts as infinite here, the same as negative values.
        if (milliseconds > 0)
            return milliseconds;
        else
            return -1;
    }
}

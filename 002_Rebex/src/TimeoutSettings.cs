/*
 * Holds read, write and connect timeouts as TimeSpans, built from TimeSpans or from int
 * milliseconds; -1 ms stands for infinite. Overloads that omit the connect timeout set it to -1
 * ms. The *Ms properties convert back to int milliseconds, reporting -1 for any non-positive span
 * or any span beyond int.MaxValue milliseconds. WithTimeouts builds a new instance from those int
 * values with optional overrides. Infinite is one shared instance with all three timeouts at -1
 * ms.
 */
using System;


internal class TimeoutSettings
{
    
    private TimeSpan readTimeout;
    
    private TimeSpan writeTimeout;
    
    private TimeSpan connectTimeout;
    
    public static TimeoutSettings Infinite = new TimeoutSettings(-1);
    
    public TimeoutSettings(TimeSpan readTimeout, TimeSpan writeTimeout, TimeSpan connectTimeout)
    {
        this.ReadTimeout = readTimeout;
        this.WriteTimeout = writeTimeout;
        this.ConnectTimeout = connectTimeout;
    }
    
    public TimeoutSettings(TimeSpan readTimeout, TimeSpan writeTimeout)
        : 
            this(readTimeout, writeTimeout, InfiniteTimeSpan())
    {
        this.ReadTimeout = readTimeout;
        this.WriteTimeout = writeTimeout;
    }
    
    /// <summary>
    /// Values other than -1 below zero, such as -5, are stored as negative spans, but the *Ms
    /// properties still report them as -1.
    /// </summary>
    public TimeoutSettings(int readTimeoutMs, int writeTimeoutMs, int connectTimeoutMs)
        : 
            this(System.TimeSpan.FromMilliseconds(readTimeoutMs), System.TimeSpan.FromMilliseconds(writeTimeoutMs), System.TimeSpan.FromMilliseconds(connectTimeoutMs))
    {
    }
    
    public TimeoutSettings(int readTimeoutMs, int writeTimeoutMs)
        : 
            this(readTimeoutMs, writeTimeoutMs, -1)
    {
    }
    
    public TimeoutSettings(TimeSpan timeout)
        : 
            this(timeout, timeout, timeout)
    {
    }
    
    public TimeoutSettings(int timeoutMs)
        : 
            this(timeoutMs, timeoutMs, timeoutMs)
    {
    }
    
    private static TimeSpan InfiniteTimeSpan()
    {
        return System.TimeSpan.FromMilliseconds(-1);
    }
    
    public virtual TimeSpan ReadTimeout
    {
        get
        {
            return readTimeout;
        }
        
        private set
        {
            readTimeout = value;
        }
    }
    
    public virtual TimeSpan WriteTimeout
    {
        get
        {
            return writeTimeout;
        }
        
        private set
        {
            writeTimeout = value;
        }
    }
    
    public virtual TimeSpan ConnectTimeout
    {
        get
        {
            return connectTimeout;
        }
        
        private set
        {
            connectTimeout = value;
        }
    }
    
    public virtual int ReadTimeoutMs
    {
        get
        {
            return ToMilliseconds(this.ReadTimeout);
        }
    }
    
    public virtual int WriteTimeoutMs
    {
        get
        {
            return ToMilliseconds(this.WriteTimeout);
        }
    }
    
    public virtual int ConnectTimeoutMs
    {
        get
        {
            return ToMilliseconds(this.ConnectTimeout);
        }
    }
    
    /// <summary>
    /// Fractions are dropped by the cast. Example: 1.7 ms gives 1, 0 gives -1, and 30 days
    /// (2,592,000,000 ms, above int.MaxValue of 2,147,483,647) gives -1.
    /// </summary>
    private int ToMilliseconds(TimeSpan value)
    {
        if (((value.TotalMilliseconds <= 0) 
                    || (value.TotalMilliseconds > (double)int.MaxValue)))
        {
            return -1;
        }
        return ((int)(value.TotalMilliseconds));
    }
    
    /// <summary>
    /// Values not overridden pass through the *Ms conversion, so a zero timeout comes back as -1 in
    /// the copy. Example: read 0, write 500, connect 1000 with writeTimeoutMs 200 yields -1, 200,
    /// 1000.
    /// </summary>
    public TimeoutSettings WithTimeouts(int? readTimeoutMs = null, int? writeTimeoutMs = null, int? connectTimeoutMs = null)
    {
        return new TimeoutSettings((readTimeoutMs??this.ReadTimeoutMs), (writeTimeoutMs??this.WriteTimeoutMs), (connectTimeoutMs??this.ConnectTimeoutMs));
    }
}

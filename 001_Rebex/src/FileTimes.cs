/*
 * Holds the creation, last-access and last-write times of a file as UTC values. Each instance is
 * fixed once built: the private setters are only used inside the class, and the With methods build
 * a new instance instead of changing this one. The constructor fills any omitted time with the
 * current UTC time and converts every value with ToUtc. Equality and hashing use all three times,
 * and Default, whose times are all MinValue, marks times that were never set.
 */
using System;

internal class FileTimes : IEquatable<FileTimes>
{
    private static FileTimes defaultTimes;

    private DateTime createTime;

    private DateTime lastAccessTime;

    private DateTime lastWriteTime;

    static FileTimes()
    {
        // MinValue has Unspecified kind, so ToUtc only relabels it as UTC and its ticks stay at
        // zero.
        Default = new FileTimes(DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
    }

    public FileTimes(DateTime? createTime = default(DateTime?), DateTime? lastAccessTime = default(DateTime?),
        DateTime? lastWriteTime = default(DateTime?))
    {
        // Each omitted argument reads DateTime.UtcNow on its own, so the three times of one new
        // instance can differ by a few ticks.
        CreateTime = ToUtc(createTime ?? DateTime.UtcNow);
        LastAccessTime = ToUtc(lastAccessTime ?? DateTime.UtcNow);
        LastWriteTime = ToUtc(lastWriteTime ?? DateTime.UtcNow);
    }

    private DateTime ToUtc(DateTime time)
    {
        switch (time.Kind)
        {
            case DateTimeKind.Unspecified:
                // Unspecified times are read as UTC without shifting, keeping all ticks:
                // 10:00:05.750 becomes 10:00:05.750 UTC.
                return DateTime.SpecifyKind(time, DateTimeKind.Utc);


            case DateTimeKind.Local:
                // A local time is shifted by the machine's UTC offset, so a time at UTC+2 moves
                // back two hours.
                return time.ToUniversalTime();


            // Times that are already UTC are returned unchanged.
            default:
                return time;
        }
    }

    public static FileTimes Default
    {
        get { return defaultTimes; }
        private set { defaultTimes = value; }
    }

    public DateTime CreateTime
    {
        get { return createTime; }
        private set { createTime = value; }
    }

    public DateTime LastAccessTime
    {
        get { return lastAccessTime; }
        private set { lastAccessTime = value; }
    }

    public DateTime LastWriteTime
    {
        get { return lastWriteTime; }
        private set { lastWriteTime = value; }
    }

    public bool Equals(FileTimes other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        // DateTime.Equals compares ticks only and ignores Kind; ToUtc has already brought every
        // stored value to UTC.
        if (!CreateTime.Equals(other.CreateTime)) return false;
        if (!LastAccessTime.Equals(other.LastAccessTime)) return false;
        if (!LastWriteTime.Equals(other.LastWriteTime)) return false;
        return true;
    }

    /// <summary>
    /// The constructor runs again, so the new time is converted to UTC like the others.
    /// </summary>
    public FileTimes WithCreateTime(DateTime time)
        => new FileTimes(time, LastAccessTime, LastWriteTime);

    public FileTimes WithLastAccessTime(DateTime time)
        => new FileTimes(CreateTime, time, LastWriteTime);

    public FileTimes WithLastWriteTime(DateTime time)
        => new FileTimes(CreateTime, LastAccessTime, time);

    /// <summary>
    /// A null argument also counts as default.
    /// </summary>
    public static bool IsDefault(FileTimes times)
        => times == null || Equals(times, Default);

    /// <summary>
    /// The static object.Equals handles null on either side before it calls the Equals(object)
    /// override.
    /// </summary>
    public static bool operator ==(FileTimes left, FileTimes right)
        => Equals(left, right);

    public static bool operator !=(FileTimes left, FileTimes right)
        => !Equals(left, right);

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        if (ReferenceEquals(this, obj)) return true;
        // The exact type check means an instance of a subclass never equals a base instance.
        return obj.GetType() == GetType() && Equals((FileTimes)obj);
    }

    public override int GetHashCode()
    {
        // Multiplying by 397 before each XOR means the same three times in a different order give
        // a different hash.
        return (CreateTime.GetHashCode() * 397 ^ LastAccessTime.GetHashCode()) * 397 ^ LastWriteTime.GetHashCode();
    }

    public override string ToString()
        => StringFormatter.Format("CreateTime: {0}, LastAccessTime: {1}, LastWriteTime: {2}", new object[] { CreateTime, LastAccessTime, LastWriteTime });
}

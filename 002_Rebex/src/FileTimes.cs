/*
 * Represents one file's creation, last-access and last-write times as an immutable value, with
 * every time stored in UTC. The constructor passes each time through AttachUniversal, and uses the
 * current UTC time for any argument left null. The With* methods copy the other two times into a
 * new instance instead of changing this one. Equality and hashing compare all three times. Default
 * holds DateTime.MinValue three times, and IsDefault also counts null as the default.
 */
using System;

internal class FileTimes : IEquatable<FileTimes>
{
    static FileTimes()
    {
        // DateTime.MinValue has the Unspecified kind, so AttachUniversal re-tags it as UTC and
        // keeps its ticks unchanged.
        Default = new FileTimes(DateTime.MinValue, DateTime.MinValue, DateTime.MinValue);
    }

    /// <summary>
    /// Each omitted argument reads DateTime.UtcNow separately, so the three times can differ by a
    /// few ticks. Two default-constructed instances therefore need not be equal.
    /// </summary>
    public FileTimes(DateTime? createTime = null, DateTime? lastAccessTime = null, DateTime? lastWriteTime = null)
    {
        CreateTime = AttachUniversal(createTime ?? DateTime.UtcNow);
        LastAccessTime = AttachUniversal(lastAccessTime ?? DateTime.UtcNow);
        LastWriteTime = AttachUniversal(lastWriteTime ?? DateTime.UtcNow);
    }

    private DateTime AttachUniversal(DateTime target)
    {
        switch (target.Kind)
        {
            case DateTimeKind.Unspecified:
                // Unspecified values are taken as already UTC, with no offset applied; all ticks
                // are kept, so 10:00:00.750 is stored as 10:00:00.750.
                return DateTime.SpecifyKind(target, DateTimeKind.Utc);

            case DateTimeKind.Local:
                // Conversion uses the machine's time zone, so 12:00 local time at UTC+2 is stored
                // as 10:00 UTC.
                return target.ToUniversalTime();

            default:
                // Values already marked Utc are returned unchanged.
                return target;
        }
    }

    public static FileTimes Default { get; private set; }

    public DateTime CreateTime { get; private set; }

    public DateTime LastAccessTime { get; private set; }

    public DateTime LastWriteTime { get; private set; }

    #region Equality & Hash

    public bool Equals(FileTimes other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;

        // DateTime.Equals compares ticks only and ignores Kind; after construction all three
        // values are UTC anyway.
        return CreateTime.Equals(other.CreateTime)
            && LastAccessTime.Equals(other.LastAccessTime)
            && LastWriteTime.Equals(other.LastWriteTime);
    }

    /// <summary>
    /// The kept times are already UTC, so passing them back through the constructor leaves them
    /// unchanged; only the new value is normalized.
    /// </summary>
    public FileTimes WithCreateTime(DateTime value) => new FileTimes(createTime: value, lastAccessTime: LastAccessTime, lastWriteTime: LastWriteTime);

    public FileTimes WithLastAccessTime(DateTime value) => new FileTimes(createTime: CreateTime, lastAccessTime: value, lastWriteTime: LastWriteTime);

    public FileTimes WithLastWriteTime(DateTime value) => new FileTimes(createTime: CreateTime, lastAccessTime: LastAccessTime, lastWriteTime: value);

    /// <summary>
    /// A non-null value is compared with Default through object.Equals, which reaches the
    /// overridden Equals.
    /// </summary>
    public static bool IsDefault(FileTimes value) => value == null || Equals(value, Default);

    /// <summary>
    /// The static object.Equals handles null and same-reference cases before calling the virtual
    /// Equals, so using == inside Equals does not recurse.
    /// </summary>
    public static bool operator ==(FileTimes left, FileTimes right) => Equals(left, right);

    public static bool operator !=(FileTimes left, FileTimes right) => !Equals(left, right);

    public override bool Equals(object obj)
    {
        if (obj == null) return false;

        if (ReferenceEquals(this, obj)) return true;
        // The exact-type check means a subclass instance never equals a base instance, even when
        // all three times match.
        return obj.GetType() == GetType() && Equals((FileTimes)obj);
    }

    /// <summary>
    /// Multiplying by 397 and XOR-ing mixes the three hashes; overflow wraps unless checked
    /// arithmetic is turned on.
    /// </summary>
    public override int GetHashCode() => ((CreateTime.GetHashCode() * 397) ^ LastAccessTime.GetHashCode()) * 397 ^ LastWriteTime.GetHashCode();

    #endregion

    public override string ToString() => StringFormatter.Format("CreateTime: {0}, LastAccessTime: {1}, LastWriteTime: {2}", new object[] { CreateTime, LastAccessTime, LastWriteTime });
}

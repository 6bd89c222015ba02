using System;
using System.Globalization;

/// <summary>
/// Converts between DateTime and Unix time (seconds since 1970-01-01 UTC plus nanoseconds).
/// Local times are converted to UTC first; results are UTC.
/// </summary>
internal static class DateTimeUnixConverter
{
	private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	// 9999-12-31 23:59:59 UTC, the last second a DateTime can hold.
	private const long MaxSeconds = 253402300799L;

	private static DateTime ToUtc(DateTime time)
	{
		return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
	}

	/// <summary>
	/// Whole seconds, rounded down, so times before 1970 give negative values.
	/// </summary>
	public static long ToUnixSeconds(DateTime time)
	{
		long ticks = ToUtc(time).Ticks - Epoch.Ticks;
		long seconds = ticks / TimeSpan.TicksPerSecond;
		if (ticks < 0 && ticks % TimeSpan.TicksPerSecond != 0)
			seconds--;
		return seconds;
	}

	/// <summary>
	/// The part of the time below one second, in nanoseconds (0 to 999999900).
	/// </summary>
	public static int GetFractionalNanoseconds(DateTime time)
	{
		long ticks = ToUtc(time).Ticks % TimeSpan.TicksPerSecond;
		return (int)(ticks * 100);
	}

	/// <summary>
	/// Seconds outside the range of DateTime are clamped to its first or last second.
	/// </summary>
	public static DateTime FromUnixSeconds(long seconds, int nanoseconds)
	{
		if (seconds > MaxSeconds)
			return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
		if (seconds < -62135596800L)
			return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
		return Epoch.AddTicks(seconds * TimeSpan.TicksPerSecond + nanoseconds / 100);
	}

	/// <summary>
	/// Parses a decimal count of seconds, as sent in an SCP time record.
	/// </summary>
	public static bool TryParseUnixSeconds(string text, out DateTime time)
	{
		long seconds;
		if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out seconds))
		{
			time = default(DateTime);
			return false;
		}
		time = FromUnixSeconds(seconds, 0);
		return true;
	}
}

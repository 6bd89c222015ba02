/*
 * Converts between UTC DateTime values and Unix seconds using the 62135596800-second offset to the
 * epoch, clamping negative or too-large values.
 */
using System;

internal static class UnixTime {
  public static bool TryParseUnixTime(string text, out DateTime result) {
    if (!uint.TryParse(text, out var seconds)) {
      // A failed parse still sets result to the Unix epoch.
      result = new DateTime(62135596800L, DateTimeKind.Utc);
      return false;
    }
    result = FromUnixSeconds(seconds, 0);
    return true;
  }

  public static long ToUnixSeconds(DateTime time) {
    long ticks = time.Ticks;
    if (ticks < 0) {
      return 0L;
    }
    ticks /= 10000000;
    ticks -= 62135596800L;
    if (ticks < 0) {
      return 0L;
    }
    return ticks;
  }

  public static DateTime FromUnixSeconds(long seconds, int nanoseconds) {
    seconds = Math.Max(seconds, 0L);
    seconds = Math.Min(seconds, 32503680000L);
    return new DateTime((seconds + 62135596800L) * 10000000 + nanoseconds / 100, DateTimeKind.Utc);
  }

  public static int GetNanoseconds(DateTime time) {
    // Sub-second part in nanoseconds, at the 100 ns tick resolution.
    return (int)(time.Ticks % 10000000) * 100;
  }
}

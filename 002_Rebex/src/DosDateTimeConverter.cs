/*
 * Converts between DateTime and the packed 32-bit DOS format. The bits hold the year minus 1980 (7
 * bits), month (4), day (5), hour (5), minute (6) and seconds divided by two (5).
 */
using System;

internal static class DosDateTimeConverter
{
    public static uint ToDosTime(DateTime time)
    {
        // Clamping keeps the year offset within 0–127, the range that fits in seven bits.
        if (time < MinDosDate)
            time = MinDosDate;
        else if (time > MaxDosDate)
            time = MaxDosDate;

        // Odd seconds lose one second. For example, 12:00:31 stores 15 and reads back as 12:00:30.
        return (uint)((time.Year - 1980) << 25 | time.Month << 21 | time.Day << 16 | time.Hour << 11 | time.Minute << 5 | time.Second >> 1);
    }

    public static bool TryFromDosTime(uint value, out DateTime time)
    {
        int year = (int)(value >> 25) + 1980;
        int month = (int)(value >> 21) & 15;
        int day = (int)(value >> 16) & 31;
        int hour = (int)(value >> 11) & 31;
        int minute = (int)(value >> 5) & 63;
        int second = ((int)value & 31) << 1;

        // Bad fields return false instead of making the DateTime constructor throw. For example,
        // the value 0 decodes to month 0. Short-circuiting means DaysInMonth only ever sees a
        // valid month.
        if (month < 1 || month > 12
            || day < 1 || day > DateTime.DaysInMonth(year, month)
            || hour > 23 || minute > 59 || second > 59)
        {
            time = DateTime.MinValue;
            return false;
        }

        time = new DateTime(year, month, day, hour, minute, second);
        return true;
    }

    public static readonly DateTime MinDosDate = new DateTime(1980, 1, 1, 0, 0, 0, 0);
    public static readonly DateTime MaxDosDate = new DateTime(2107, 12, 31, 23, 59, 58, 0);
}

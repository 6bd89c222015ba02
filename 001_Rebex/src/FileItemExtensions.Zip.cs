using System;

internal static class DosTime
{
	public static readonly DateTime MinDosDate = new DateTime(1980, 1, 1, 0, 0, 0, 0);
	public static readonly DateTime MaxDosDate = new DateTime(2107, 12, 31, 23, 59, 58, 0);

	/// <summary>
	/// Packs a date into the 32-bit DOS layout, clamping it first to the range that layout can
	/// hold. Odd seconds are dropped, so 10:15:37 is stored as 10:15:36.
	/// </summary>
	public static uint ToDosTimestamp(DateTime date)
	{
		// use 1980-01-01 minimum
		if (date < MinDosDate)
		{
			date = MinDosDate;
		}

		// use 2107-12-31 maximum
		if (date > MaxDosDate)
		{
			date = MaxDosDate;
		}

		return (uint)(
			((date.Year - 1980) << 25) | // seven bits for the year
			(date.Month << 21) | // four bits for the month
			(date.Day << 16) | // five bits for the day
			(date.Hour << 11) | // five bits for the hour
			(date.Minute << 5) | // six bits for the minute
			(date.Second >> 1) // five bits for the double seconds
			);
	}

	/// <summary>
	/// Returns false instead of throwing for a month, day, hour, minute or second that is out of
	/// range, such as an all-zero month or 30 February.
	/// </summary>
	public static bool TryFromDosTimestamp(uint dateTime, out DateTime value)
	{
		int year = (int)((dateTime >> 25) + 1980);
		int month = (int)((dateTime >> 21) & 0xF);
		int day = (int)((dateTime >> 16) & 0x1F);
		int hour = (int)((dateTime >> 11) & 0x1F);
		int minute = (int)((dateTime >> 5) & 0x3F);
		// Seconds are kept in units of two; shifting left by one and masking with 0x3E gives an
		// even value from 0 to 62.
		int second = (int)((dateTime << 1) & 0x3E);
		if (month < 1 || month > 12 ||
			day < 1 || day > DateTime.DaysInMonth(year, month) ||
			hour > 23 ||
			minute > 59 ||
			second > 59)
		{
			value = DateTime.MinValue;
			return false;
		}
		value = new DateTime(year, month, day, hour, minute, second);
		return true;
	}
}

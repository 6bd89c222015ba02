using System;

internal static partial class ArgumentValidator
{
	/// <summary>
	/// Called first by the archive components' constructors; this build has nothing to prepare there.
	/// </summary>
	internal static void Enter()
	{
	}

	/// <summary>
	/// Positive when the first time is later than the second, zero when equal, negative when earlier;
	/// null when either is missing.
	/// </summary>
	internal static int? CompareDates(DateTime? first, DateTime? second, LogSeverity severity)
	{
		if (!first.HasValue || !second.HasValue)
			return null;
		return first.Value.CompareTo(second.Value);
	}

	/// <summary>
	/// Positive when the second time is later than the first (the mirror of CompareDates).
	/// </summary>
	internal static int? CompareTimes(DateTime? first, DateTime? second, LogSeverity severity)
	{
		return CompareDates(second, first, severity);
	}
}

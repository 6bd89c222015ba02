using System;

/// <summary>
/// The filters a data flow node is built with when its caller gives none.
/// </summary>
internal static class DefaultFilters
{
	internal static class FilterDefaults<T>
	{
		/// <summary>Takes every item.</summary>
		public static readonly Func<T, CallOptions, bool> AcceptAll = (item, options) => true;
	}
}

/*
 * Turns DecompressionMethods flags into a comma-separated encoding list, so GZip|Deflate gives
 * "gzip, deflate" and no matching flag gives an empty string.
 */
using System;
using System.Linq;
using System.Net;

internal static class CompressionExtensions
{
	private static readonly (DecompressionMethods Method, String Name)[] _list = new[] {
		(DecompressionMethods.GZip, "gzip"),
		(DecompressionMethods.Deflate, "deflate"),
	};

	public static String ToEncodingList(this DecompressionMethods method)
	{
		return String.Join(", ", _list.Where(l => method.HasFlag(l.Method)).Select(l => l.Name).ToArray());
	}
}

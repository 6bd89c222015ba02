internal static class Defaults
{
	public static readonly byte[] EmptyBytes = new byte[0];
}

internal static class Defaults
{
	public static readonly byte[] EmptyBytes = new byte[0];

	/// <summary>
	/// The records a connection sends under one set of keys before it updates them (the limit
	/// of RecordCounter2): no limit, as a RecordCounter2 made without one.
	/// </summary>
	public const ulong HandshakeFlags = ulong.MaxValue;
}

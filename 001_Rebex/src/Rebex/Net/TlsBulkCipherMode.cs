namespace Rebex.Net
{
	/// <summary>The mode of the bulk encryption algorithm of a TLS cipher.</summary>
	public enum TlsBulkCipherMode
	{
		None = 0,
		GCM = 1,
	}
}

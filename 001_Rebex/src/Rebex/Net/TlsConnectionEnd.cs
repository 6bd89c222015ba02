namespace Rebex.Net
{
	/// <summary>The side of a TLS connection.</summary>
	public enum TlsConnectionEnd
	{
		None = 0,
		Client = 1,
		Server = 2,
	}
}

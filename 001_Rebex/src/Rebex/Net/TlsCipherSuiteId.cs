namespace Rebex.Net
{
	/// <summary>The TLS 1.2 cipher suite of a TLS cipher (NULL when the suite is a TLS 1.3 one).</summary>
	public enum TlsCipherSuiteId
	{
		NULL = 0,
	}
}
